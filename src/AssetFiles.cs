using System.IO;
using System.Text;
using UnityEngine;

namespace ValvaRel;

// The characters' files, each in a folder of its own shipped beside the mod's assembly.
public static class AssetFiles
{
    public static string Folder(string name)
    {
        return Path.Combine(Path.GetDirectoryName(typeof(AssetFiles).Assembly.Location), name);
    }

    public static bool Exists(string path) => File.Exists(path);

    public static Stream OpenRead(string path) => File.OpenRead(path);

    public static string[] ReadAllLines(string path) => File.ReadAllLines(path);

    // A PNG as a texture, kept between levels; null when there is no such file.
    public static Texture2D ReadTexture(string path, bool linear)
    {
        if (!File.Exists(path)) return null;
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
        {
            name = Path.GetFileNameWithoutExtension(path),
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        return ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false) ? texture : null;
    }

    // A RIFF WAVE file of 16-bit PCM as a clip; null when there is no such file.
    public static AudioClip ReadWav(string path, string name)
    {
        if (!File.Exists(path)) return null;
        using BinaryReader reader = new BinaryReader(File.OpenRead(path));
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF") throw new InvalidDataException(path + " is not a WAVE file");
        reader.ReadBytes(8);
        int channels = 0, rate = 0;
        // Chunks follow one another, each named and sized, padded to an even length.
        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            string chunk = Encoding.ASCII.GetString(reader.ReadBytes(4));
            int size = reader.ReadInt32();
            long next = reader.BaseStream.Position + size + (size & 1);
            if (chunk == "fmt ")
            {
                int format = reader.ReadInt16();
                channels = reader.ReadInt16();
                rate = reader.ReadInt32();
                reader.ReadBytes(6);
                if (format != 1 || reader.ReadInt16() != 16) throw new InvalidDataException(path + " is not 16-bit PCM");
            }
            else if (chunk == "data" && channels > 0)
            {
                float[] samples = new float[size / 2];
                for (int i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
                AudioClip clip = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
                clip.SetData(samples, 0);
                return clip;
            }
            reader.BaseStream.Position = next;
        }
        throw new InvalidDataException(path + " holds no sound");
    }

    // A part's mesh: vertex count, corner count, then per vertex position, normal and uv, then the corners. Null when
    // there is no such file.
    public static Mesh ReadMesh(string path, string name)
    {
        if (!File.Exists(path)) return null;
        using BinaryReader reader = new BinaryReader(File.OpenRead(path));
        int vertexCount = reader.ReadInt32();
        int cornerCount = reader.ReadInt32();
        Vector3[] vertices = new Vector3[vertexCount];
        Vector3[] normals = new Vector3[vertexCount];
        Vector2[] uvs = new Vector2[vertexCount];
        for (int i = 0; i < vertexCount; i++)
        {
            vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        }
        int[] corners = new int[cornerCount];
        for (int i = 0; i < cornerCount; i++) corners[i] = reader.ReadInt32();

        Mesh mesh = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.SetTriangles(corners, 0);
        mesh.RecalculateBounds();
        return mesh;
    }
}
