using System.Collections.Generic;
using UnityEngine;

namespace TurtleMod
{
    /// <summary>
    /// Puts HDRP/Lit materials on the model.
    ///
    /// Every material that isn't already an HDRP or Shader Graph one is
    /// replaced by an HDRP/Lit material carrying over its colour and base
    /// texture.
    /// </summary>
    internal static class MaterialFixer
    {
        public static void Fix(GameObject model)
        {
            var hdrp = Shader.Find("HDRP/Lit");
            if (hdrp == null)
            {
                Plugin.Log.LogWarning(
                    "HDRP/Lit shader not found; leaving materials alone.");
                return;
            }

            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials hands back a copy of the array, so edits only take effect when
                // it is assigned back below.
                var originals = renderer.sharedMaterials;
                bool changed  = false;

                for (int i = 0; i < originals.Length; i++)
                {
                    Material m = originals[i];
                    if (m == null) continue;

                    // Already a lit material? Leave it.
                    string sname = m.shader != null ? m.shader.name : "";
                    // A null shader gives an empty name, so that material is replaced.
                    if (sname.StartsWith("HDRP/") || sname.StartsWith("Shader Graphs/"))
                        continue;

                    // Colour: taken from the material's colour property, or
                    // from the fallback table by material name when it has none.
                    Color col = Color.white;
                    Texture tex = null;
                    // The suffix is stripped so the lookup matches the table keys and the new
                    // material carries the plain name.
                    string materialName = m.name.Replace(" (Instance)", "");

                    if (m.HasProperty("_BaseColor"))
                        col = m.GetColor("_BaseColor");
                    else if (m.HasProperty("_Color"))
                        col = m.GetColor("_Color");
                    else if (Fallback.TryGetValue(materialName, out var fb))
                        col = fb.gamma;

                    if (m.HasProperty("_BaseColorMap"))
                        tex = m.GetTexture("_BaseColorMap");
                    else if (m.HasProperty("_MainTex"))
                        tex = m.GetTexture("_MainTex");

                    var nm = new Material(hdrp) { name = materialName };
                    nm.SetColor("_BaseColor", col);
                    if (tex != null) nm.SetTexture("_BaseColorMap", tex);
                    nm.SetFloat("_Smoothness", 0.25f);

                    originals[i] = nm;
                    changed = true;
                }

                // Renderers with nothing replaced keep their original array untouched.
                if (changed) renderer.sharedMaterials = originals;
            }
        }

        /// <summary>
        /// Colours for materials that have no colour property of their own.
        /// </summary>
        private static readonly Dictionary<string, Color> Fallback =
            new Dictionary<string, Color>
        {
            { "Material.003", new Color(0.800f, 0.022f, 0.000f) }, // red
            { "Material.001", new Color(0.068f, 0.799f, 0.000f) }, // green
            { "Material",     new Color(0.800f, 0.800f, 0.800f) }, // grey
            { "Material.002", new Color(0.144f, 0.084f, 0.012f) }, // dark brown
            { "Material.004", new Color(0.020f, 0.020f, 0.020f) }, // near black
        };
    }
}
