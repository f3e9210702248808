using UnityEngine;

namespace ValvaRel.Zombies
{
    /// <summary>A part worn by a character, as attachments.txt names it, with its mesh and the material made for it.</summary>
    public class NpcAttachment
    {
        public string name;
        public string slot;
        public string bone;
        public Vector3 position;
        public Quaternion rotation;
        public float scale;
        public Mesh mesh;
        public Texture2D texture;
        public Material material;
    }
}
