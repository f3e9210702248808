using UnityEngine;

namespace ValvaRel;

public static class Materials
{
    private const string UnlitShader = "Universal Render Pipeline/Unlit";

    // A see-through material that lighting does not touch, on the texture and drawn in the given queue; null where
    // the game has no such shader.
    public static Material Unlit(Texture2D texture, int renderQueue)
    {
        Shader shader = Shader.Find(UnlitShader);
        if (shader == null) return null;
        Material material = new Material(shader) { name = "ValneLioUnlit", mainTexture = texture, renderQueue = renderQueue };
        if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
        if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        return material;
    }
}
