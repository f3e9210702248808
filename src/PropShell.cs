using UnityEngine;

namespace ValvaRel;

// What the mod makes is dressed in the level's own materials, so it is lit the way the level is.
public static class PropShell
{
    private static Material template;

    // A material of the level's renderers, looked for again once the one found is gone with its level.
    public static Material LevelTemplate()
    {
        if (template != null) return template;
        foreach (MeshRenderer renderer in Object.FindObjectsOfType<MeshRenderer>())
        {
            if (renderer.sharedMaterial != null) return template = renderer.sharedMaterial;
        }
        return null;
    }

    // A copy of the template in the tint and on the texture, with no shine; null without a template.
    public static Material MakeMatte(Material template, Color tint, Texture2D texture)
    {
        if (template == null) return null;
        Material matte = new Material(template) { name = "ValneLioMatte", color = tint, mainTexture = texture };
        foreach (string shine in new[] { "_Metallic", "_Smoothness", "_Glossiness" })
        {
            if (matte.HasProperty(shine)) matte.SetFloat(shine, 0f);
        }
        return matte;
    }

    // The spawned placeholder prop is not wanted once it has said where to spawn.
    public static void Discard(GameObject prop)
    {
        if (prop != null) Object.Destroy(prop);
    }
}
