// Stand-in for the Unity engine's meshes, materials, textures, renderers, particles and audio (a plain
// stand-in of the engine, see README): holders of what is set on them. Nothing is drawn or heard: a
// particle system counts the particles emitted, an audio source keeps the clip it last played, a texture
// read from a PNG takes its size.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box }
    public enum ParticleSystemRenderMode { Billboard, Stretch, Mesh }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        private readonly List<int[]> submeshes = new List<int[]>();
        /// <summary>
        /// Reads hand out the stored array itself, so editing an element edits the mesh; Unity
        /// copies the array on each read and on each write.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count < value) submeshes.Add(new int[0]);
                if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value);
            }
        }

        /// <summary>
        /// An index at or past subMeshCount grows the count here, and the triangles are not checked
        /// against the vertices; in Unity either case logs an error and sets nothing.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            submeshes[submesh] = triangles;
        }

        /// <summary>
        /// Empty, unlike Unity, which recomputes the bounds from the vertices and the tangents from
        /// the mesh data.
        /// </summary>
        public void RecalculateBounds() { }
        public void RecalculateTangents() { }
    }

    public class Shader : Object
    {
        private static readonly List<Shader> loaded = new List<Shader>();
        internal readonly HashSet<string> properties;

        // A shader the game has, with the properties its materials take.
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
            loaded.Add(this);
        }

        /// <summary>
        /// Finds the first shader constructed with that name, or null; in Unity shaders cannot be
        /// constructed, and Find searches the ones the game was built with.
        /// </summary>
        public static Shader Find(string name) => loaded.Find(s => s.name == name);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public int renderQueue = 2000;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture2D mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string property) => shader != null && shader.properties.Contains(property);
        public void SetFloat(string property, float value) { values[property] = value; }
        public void SetColor(string property, Color value) { values[property] = value; }
        public void SetTexture(string property, Texture2D value) { values[property] = value; }
        /// <summary>
        /// A property never set gives 0, white or null here whatever the shader is, where Unity
        /// gives the shader's default value for it.
        /// </summary>
        public float GetFloat(string property) => values.TryGetValue(property, out object v) ? (float)v : 0f;
        public Color GetColor(string property) => values.TryGetValue(property, out object v) ? (Color)v : Color.white;
        public Texture2D GetTexture(string property) => values.TryGetValue(property, out object v) ? (Texture2D)v : null;
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture2D : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            this.width = width;
            this.height = height;
        }

        public void SetPixel(int x, int y, Color c) { }
        public void Apply() { }
    }

    public static class ImageConversion
    {
        // Takes a PNG's size from its header; anything that is not a PNG is refused.
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            // Unity also decodes JPG and replaces the pixels. Here only the size is read,
            // big-endian: bytes 16 to 19 of 0, 0, 1, 0 give a width of 256.
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data.Length < 24) return false;
            for (int i = 0; i < 8; i++)
                if (data[i] != signature[i]) return false;
            texture.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            texture.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class AudioClip : Object
    {
        public int samples, channels, frequency;
        private float[] data = new float[0];

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] values, int offsetSamples)
        {
            System.Array.Copy(values, 0, data, offsetSamples * channels, System.Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f, pitch = 1f;
        public AudioClip lastPlayed;

        public void PlayOneShot(AudioClip clip, float volumeScale) { lastPlayed = clip; }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            // Replaces every slot with this one material, where Unity sets only the first slot and
            // keeps the others.
            set => materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        public Transform rootBone;
        public bool updateWhenOffscreen;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
    }

    public class AnimationCurve
    {
        public readonly (float time, float value)[] keys;

        public AnimationCurve(params (float time, float value)[] keys) { this.keys = keys; }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve((timeStart, valueStart), (timeEnd, valueEnd));
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { colorKeys = colors; alphaKeys = alphas; }
    }

    public class ParticleSystem : Component
    {
        // Particles emitted since the system was made; nothing is simulated.
        public int particleCount;
        /// <summary>
        /// The modules here are shared objects, so ps.main.loop = false compiles and sticks. Unity
        /// returns each module as a struct from a property, so a field can only be set through a
        /// variable holding it.
        /// </summary>
        public readonly MainModule main = new MainModule();
        // Like the engine's, the shape module is a copy that writes through to its system.
        public ShapeModule shape => new ShapeModule(this);
        private ParticleSystemShapeType shapeType;
        private float shapeRadius = 1f;
        public readonly EmissionModule emission = new EmissionModule();
        public readonly SizeOverLifetimeModule sizeOverLifetime = new SizeOverLifetimeModule();
        public readonly ColorOverLifetimeModule colorOverLifetime = new ColorOverLifetimeModule();

        internal override void Attach(GameObject g)
        {
            base.Attach(g);
            if (g.GetComponent<ParticleSystemRenderer>() == null) g.AddComponent<ParticleSystemRenderer>();
        }

        public void Play() { }
        public void Stop() { }
        public void Emit(int count) { particleCount += count; }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = multiplier; this.curve = curve; }
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
        }

        public class MainModule
        {
            public bool loop = true, playOnAwake = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startLifetime, startSpeed, startSize, startRotation, gravityModifier;
            public MinMaxGradient startColor;
            public int maxParticles = 1000;
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem system;

            internal ShapeModule(ParticleSystem system) { this.system = system; }

            public ParticleSystemShapeType shapeType { get => system.shapeType; set => system.shapeType = value; }
            public float radius { get => system.shapeRadius; set => system.shapeRadius = value; }
        }

        public class EmissionModule
        {
            public MinMaxCurve rateOverTime;
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color;
        }
    }
}
