/*
 * Reads one skinned character from an asset folder: a binary skin file with bones, vertices and
 * per-material triangles, a binary animation file for the same skeleton, per-material texture
 * files, numbered sound files and an optional text list of attached parts. Load does the reading
 * once and remembers whether it worked, so later calls return at once without touching the files.
 * Materials and attachment materials are built only when first asked for, from the level's
 * template material, and stay cached until ForgetMaterials clears them. Materials and Sound depend
 * on data that only a successful Load fills in.
 */
using System.Collections.Generic;
using System.Globalization;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Zombies
{
    /// <summary>
    /// One character read from exported files: the skinned mesh, its materials and its animations.
    /// Also supplies the character's sounds, picked up at random when needed.
    /// </summary>
    public class NpcModel
    {
        /// <summary>
        /// One entry per bone. It shares its index with boneParents, bindPositions and
        /// bindRotations, and ReadSkin fills all four together.
        /// </summary>
        public string[] boneNames;
        /// <summary>
        /// The index of each bone's parent, or a negative value for a root. The bind-pose pass in
        /// ReadSkin reads world[boneParents[i]] while computing world[i], so a parent must come
        /// before its children.
        /// </summary>
        public int[] boneParents;
        /// <summary>
        /// The bone's bind position relative to its parent.
        /// </summary>
        public Vector3[] bindPositions;
        /// <summary>
        /// The bone's bind rotation relative to its parent, read in x, y, z, w order.
        /// </summary>
        public Quaternion[] bindRotations;
        /// <summary>
        /// The skinned mesh, with one submesh per entry of materialNames. It is null until the skin
        /// file has been read.
        /// </summary>
        public Mesh mesh;

        private readonly string folderName;
        private readonly string fileName;
        private readonly Color tint;
        /// <summary>
        /// Each entry gives a sound kind, a file prefix and how many numbered files to try for that
        /// kind.
        /// </summary>
        private readonly (string kind, string prefix, int count)[] soundSets;
        /// <summary>
        /// The material names in submesh order. The four texture arrays are sized and indexed to
        /// match this array.
        /// </summary>
        private string[] materialNames;
        private Texture2D[] textures;
        private Texture2D[] shineMaps;
        private Texture2D[] glowMaps;
        private Texture2D[] normalMaps;
        private Material[] materials;
        /// <summary>
        /// At most one of loaded and failed becomes true. Load checks both before reading anything.
        /// </summary>
        private bool loaded;
        private bool failed;

        /// <summary>
        /// Keyed by sequence name. A later sequence with the same name replaces the earlier one.
        /// </summary>
        public readonly Dictionary<string, ZombieSequence> sequences = new Dictionary<string, ZombieSequence>();

        /// <summary>Parts attached to the body: swords, axes and so on.</summary>
        public readonly List<NpcAttachment> attachments = new List<NpcAttachment>();

        /// <summary>
        /// Keyed by sound kind. A kind can map to an empty array when none of its files produced a
        /// clip.
        /// </summary>
        private readonly Dictionary<string, AudioClip[]> sounds = new Dictionary<string, AudioClip[]>();

        public NpcModel(string folderName, string fileName, Color tint, params (string kind, string prefix, int count)[] soundSets)
        {
            this.folderName = folderName;
            this.fileName = fileName;
            this.tint = tint;
            this.soundSets = soundSets;
        }

        public string FolderName
        {
            get { return folderName; }
        }

        public int BoneCount
        {
            // Returns zero until the skin file has been read.
            get { return boneNames == null ? 0 : boneNames.Length; }
        }

        public bool Load()
        {
            if (loaded)
            {
                return true;
            }
            // A failed read is not tried again, so this instance keeps returning false.
            if (failed)
            {
                return false;
            }
            try
            {
                string folder = AssetFiles.Folder(folderName);
                // ReadSkin must run first. It sets the bone count that ReadAnimations checks and
                // the materialNames used in the loop below.
                ReadSkin(System.IO.Path.Combine(folder, fileName + ".skin"));
                ReadAnimations(System.IO.Path.Combine(folder, fileName + ".anim"));

                textures = new Texture2D[materialNames.Length];
                shineMaps = new Texture2D[materialNames.Length];
                glowMaps = new Texture2D[materialNames.Length];
                normalMaps = new Texture2D[materialNames.Length];
                bool anyNormalMap = false;
                for (int i = 0; i < materialNames.Length; i++)
                {
                    // Each material name can have up to four files: the plain name, then the _mas,
                    // _e and _n suffixes. A null result simply leaves that slot empty.
                    textures[i] = AssetFiles.ReadTexture(System.IO.Path.Combine(folder, materialNames[i] + ".png"), false);
                    shineMaps[i] = AssetFiles.ReadTexture(System.IO.Path.Combine(folder, materialNames[i] + "_mas.png"), true);
                    glowMaps[i] = AssetFiles.ReadTexture(System.IO.Path.Combine(folder, materialNames[i] + "_e.png"), false);
                    normalMaps[i] = AssetFiles.ReadTexture(System.IO.Path.Combine(folder, materialNames[i] + "_n.png"), true);
                    anyNormalMap = anyNormalMap || normalMaps[i] != null;
                }
                // Tangents are recalculated only when at least one normal map was found. Unity
                // derives them from the mesh's normals and UVs.
                if (anyNormalMap)
                {
                    mesh.RecalculateTangents();
                }
                foreach ((string kind, string prefix, int count) set in soundSets)
                {
                    LoadSounds(folder, set.kind, set.prefix, set.count);
                }
                ReadAttachments(folder);
                loaded = true;
                MelonLogger.Msg("Character loaded (" + folderName + "): " + BoneCount + " bones, " + sequences.Count + " animations");
                return true;
            }
            catch (System.Exception e)
            {
                // An exception in any step marks the model as failed. Fields that were assigned
                // before the exception, such as mesh or sequences, keep what was set.
                failed = true;
                MelonLogger.Error("Character files could not be read (" + folderName + "): " + e);
                return false;
            }
        }

        /// <summary>
        /// Drops the materials so that the next Materials() call sets them up again.
        /// </summary>
        public void ForgetMaterials()
        {
            materials = null;
            foreach (NpcAttachment attachment in attachments)
            {
                // Clearing this makes MaterialFor build the material again on its next call.
                attachment.material = null;
            }
        }

        /// <summary>The material for a part worn by the character, set up from the level's own material the first time it is wanted.</summary>
        public Material MaterialFor(NpcAttachment attachment)
        {
            if (attachment.material == null)
            {
                // Built once per attachment with a white tint, not the character's tint.
                attachment.material = PropShell.MakeMatte(PropShell.LevelTemplate(), Color.white, attachment.texture);
            }
            return attachment.material;
        }

        // One entry of attachments.txt per part, pipe-separated:
        // name | slot | bone to follow | position (x,y,z) | rotation (x,y,z,w) | scale | texture file
        private void ReadAttachments(string folder)
        {
            string path = System.IO.Path.Combine(folder, "attachments.txt");
            // The file is optional. Without it, attachments stays empty.
            if (!AssetFiles.Exists(path))
            {
                return;
            }
            CultureInfo culture = CultureInfo.InvariantCulture;
            foreach (string line in AssetFiles.ReadAllLines(path))
            {
                string[] t = line.Split('|');
                // Lines with fewer than seven fields, blank lines among them, are skipped without
                // a warning. Fields after the seventh are ignored.
                if (t.Length < 7)
                {
                    continue;
                }
                try
                {
                    // A null mesh skips the line silently. Only exceptions reach the warning
                    // below.
                    Mesh part = AssetFiles.ReadMesh(System.IO.Path.Combine(folder, t[0] + ".mesh"), "ValneLio_" + t[0]);
                    if (part == null)
                    {
                        continue;
                    }
                    // Position takes three comma-separated numbers and rotation takes four. Too
                    // few numbers throw IndexOutOfRangeException and bad text throws
                    // FormatException. Both are caught below, so only this part is dropped. The
                    // invariant culture makes "0.5" parse the same under any system locale.
                    string[] p = t[3].Split(',');
                    string[] r = t[4].Split(',');
                    attachments.Add(new NpcAttachment
                    {
                        name = t[0],
                        slot = t[1],
                        bone = t[2],
                        position = new Vector3(float.Parse(p[0], culture), float.Parse(p[1], culture), float.Parse(p[2], culture)),
                        rotation = new Quaternion(float.Parse(r[0], culture), float.Parse(r[1], culture), float.Parse(r[2], culture), float.Parse(r[3], culture)),
                        scale = float.Parse(t[5], culture),
                        mesh = part,
                        texture = t[6].Length > 0 ? AssetFiles.ReadTexture(System.IO.Path.Combine(folder, t[6]), false) : null,
                    });
                }
                catch (System.Exception e)
                {
                    MelonLogger.Warning("Could not read attachment '" + t[0] + "': " + e.Message);
                }
            }
        }

        /// <summary>
        /// The materials, one per material slot. Set up when needed, since this needs the level's materials, and
        /// remembered so that the character is always built from the same set.
        /// </summary>
        public Material[] Materials()
        {
            // The cache also requires a non-null first slot. If slot 0 came back null, the next
            // call rebuilds every slot.
            if (materials != null && materials.Length > 0 && materials[0] != null)
            {
                return materials;
            }
            Material template = PropShell.LevelTemplate();
            materials = new Material[materialNames.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                // The character's tint is applied to every slot. A null result is kept in the
                // array, and the optional maps below are skipped for it.
                Material m = PropShell.MakeMatte(template, tint, textures[i]);
                materials[i] = m;
                if (m == null)
                {
                    continue;
                }
                // Each optional map is applied only if the shader has the matching property. The
                // keyword then switches on the shader's handling of that map.
                if (shineMaps[i] != null && m.HasProperty("_MetallicGlossMap"))
                {
                    m.SetTexture("_MetallicGlossMap", shineMaps[i]);
                    m.EnableKeyword("_METALLICSPECGLOSSMAP");
                }
                if (normalMaps[i] != null && m.HasProperty("_BumpMap"))
                {
                    m.SetTexture("_BumpMap", normalMaps[i]);
                    m.EnableKeyword("_NORMALMAP");
                }
                if (glowMaps[i] != null && m.HasProperty("_EmissionMap"))
                {
                    m.SetTexture("_EmissionMap", glowMaps[i]);
                    if (m.HasProperty("_EmissionColor"))
                    {
                        // White emission lets the glow map show at its own colours.
                        m.SetColor("_EmissionColor", Color.white);
                    }
                    if (m.HasProperty("_Emission"))
                    {
                        m.SetFloat("_Emission", 1f);
                    }
                    m.EnableKeyword("_EMISSION");
                }
            }
            return materials;
        }

        /// <summary>A random clip of the given kind, or nothing if there is none.</summary>
        public AudioClip Sound(string kind)
        {
            // An unknown kind and a kind whose files produced no clip both return null.
            if (!sounds.TryGetValue(kind, out AudioClip[] group) || group.Length == 0)
            {
                return null;
            }
            // With integers, Random.Range excludes its maximum. A group of 3 gives index 0, 1 or
            // 2.
            return group[UnityEngine.Random.Range(0, group.Length)];
        }

        // ---- reading the files ----

        private void LoadSounds(string folder, string kind, string prefix, int count)
        {
            List<AudioClip> group = new List<AudioClip>();
            // Files are numbered from 1. A prefix "growl" with count 3 tries growl1.wav,
            // growl2.wav and growl3.wav. Null results are dropped, so the array can be shorter
            // than count, or empty.
            for (int i = 1; i <= count; i++)
            {
                AudioClip clip = AssetFiles.ReadWav(System.IO.Path.Combine(folder, prefix + i + ".wav"), prefix + i);
                if (clip != null)
                {
                    group.Add(clip);
                }
            }
            // If the same kind is listed twice, the later set replaces the earlier one.
            sounds[kind] = group.ToArray();
        }

        private static string ReadName(System.IO.BinaryReader reader)
        {
            // Names are length-prefixed with a single byte, so a name holds at most 255 ASCII
            // bytes.
            int size = reader.ReadByte();
            return System.Text.Encoding.ASCII.GetString(reader.ReadBytes(size));
        }

        private void ReadSkin(string path)
        {
            using (System.IO.BinaryReader reader = new System.IO.BinaryReader(AssetFiles.OpenRead(path)))
            {
                // The file starts with three int32 counts. Bone records, vertex records and
                // per-material triangle lists follow in that order.
                int boneCount = reader.ReadInt32();
                int vertexCount = reader.ReadInt32();
                int materialCount = reader.ReadInt32();

                boneNames = new string[boneCount];
                boneParents = new int[boneCount];
                bindPositions = new Vector3[boneCount];
                bindRotations = new Quaternion[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    // Each bone record is a name, an int32 parent, three floats of position and
                    // four floats of rotation.
                    boneNames[i] = ReadName(reader);
                    boneParents[i] = reader.ReadInt32();
                    bindPositions[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    bindRotations[i] = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }

                Vector3[] vertices = new Vector3[vertexCount];
                Vector3[] normals = new Vector3[vertexCount];
                Vector2[] uvs = new Vector2[vertexCount];
                BoneWeight[] boneWeights = new BoneWeight[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    // Each vertex record is 64 bytes: eight floats of position, normal and UV,
                    // four int32 bone indices and four float weights.
                    vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    BoneWeight weights = new BoneWeight();
                    weights.boneIndex0 = reader.ReadInt32();
                    weights.boneIndex1 = reader.ReadInt32();
                    weights.boneIndex2 = reader.ReadInt32();
                    weights.boneIndex3 = reader.ReadInt32();
                    weights.weight0 = reader.ReadSingle();
                    weights.weight1 = reader.ReadSingle();
                    weights.weight2 = reader.ReadSingle();
                    weights.weight3 = reader.ReadSingle();
                    boneWeights[i] = weights;
                }

                mesh = new Mesh();
                mesh.name = "ValneLioCharacter_" + folderName;
                mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.uv = uvs;
                // subMeshCount is set before SetTriangles, so that every material index from 0 up
                // to materialCount minus 1 is a valid submesh.
                mesh.subMeshCount = materialCount;
                materialNames = new string[materialCount];
                for (int m = 0; m < materialCount; m++)
                {
                    materialNames[m] = ReadName(reader);
                    // Each corner is a vertex index, three per triangle. A count of 9, for
                    // example, is read as 9 int32 values making 3 triangles.
                    int corners = reader.ReadInt32();
                    int[] triangles = new int[corners];
                    for (int i = 0; i < corners; i++)
                    {
                        triangles[i] = reader.ReadInt32();
                    }
                    mesh.SetTriangles(triangles, m);
                }
                mesh.boneWeights = boneWeights;

                // World matrices are built parent-first, and each bind pose is the inverse of its
                // bone's world matrix. Take a root at (0,1,0) and a child at local (0,0.5,0), both
                // with identity rotation: the child's world position is (0,1.5,0), and its bind
                // pose moves points by (0,-1.5,0).
                Matrix4x4[] world = new Matrix4x4[boneCount];
                Matrix4x4[] pose = new Matrix4x4[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    Matrix4x4 local = Matrix4x4.TRS(bindPositions[i], bindRotations[i], Vector3.one);
                    world[i] = boneParents[i] < 0 ? local : world[boneParents[i]] * local;
                    pose[i] = world[i].inverse;
                }
                mesh.bindposes = pose;
                // Bounds are computed from the vertices as read, in the bind pose.
                mesh.RecalculateBounds();
            }
        }

        private void ReadAnimations(string path)
        {
            using (System.IO.BinaryReader reader = new System.IO.BinaryReader(AssetFiles.OpenRead(path)))
            {
                int boneCount = reader.ReadInt32();
                int sequenceCount = reader.ReadInt32();
                // A mismatch throws, and Load catches it and marks the model as failed.
                if (boneCount != BoneCount)
                {
                    throw new System.IO.InvalidDataException("animations are for a different skeleton");
                }
                for (int s = 0; s < sequenceCount; s++)
                {
                    ZombieSequence sequence = new ZombieSequence();
                    sequence.name = ReadName(reader);
                    sequence.fps = reader.ReadSingle();
                    sequence.frames = reader.ReadInt32();
                    // Any nonzero int32 counts as looping.
                    sequence.loop = reader.ReadInt32() != 0;
                    sequence.speed = reader.ReadSingle();
                    int events = reader.ReadInt32();
                    sequence.eventCycles = new float[events];
                    sequence.eventNames = new string[events];
                    for (int e = 0; e < events; e++)
                    {
                        // Each event is a float position followed by a name.
                        sequence.eventCycles[e] = reader.ReadSingle();
                        sequence.eventNames[e] = ReadName(reader);
                    }
                    // Keys form one flat run of frames times bones. For example, 30 frames of a
                    // 20-bone skeleton read 600 position and rotation pairs.
                    int keys = sequence.frames * boneCount;
                    sequence.positions = new Vector3[keys];
                    sequence.rotations = new Quaternion[keys];
                    for (int i = 0; i < keys; i++)
                    {
                        sequence.positions[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        sequence.rotations[i] = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    }
                    sequences[sequence.name] = sequence;
                }
            }
        }
    }
}
