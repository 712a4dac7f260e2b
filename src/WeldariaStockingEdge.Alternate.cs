/*
 * Swaps the textures of the two stocking edge materials on a Weldaria_MoonlightWhispers prefab for
 * corrected atlases built from embedded resources. Apply finds MoonlightWhispers_Body_19 and _20,
 * reads one shared patch, and asks Correct for a texture unless one is already held in stocking or
 * skin. Correct loads a PNG atlas and overwrites the RGB of each pixel the patch lists, setting
 * alpha to 255 on the _20 backing layer, then compresses the atlas. The held textures are reused
 * by every later prefab, so the first prefab's _MainTex decides their name and sampling.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZenreVex
{
    public static class WeldariaStockingEdge
    {
        /// <summary>
        /// Each of these slots that the material has gets the same replacement, so a shader that
        /// reads a base or shade map other than _MainTex still shows the corrected atlas.
        /// </summary>
        static readonly string[] Properties = { "_MainTex", "_BaseMap", "_BaseColorMap", "_1st_ShadeMap", "_2nd_ShadeMap" };
        static Texture2D stocking, skin;

        static byte[] Resource(string name)
        {
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("ZenreVex." + name))
            {
                if (stream == null) throw new InvalidOperationException("Missing stocking correction: " + name);
                using (var memory = new MemoryStream()) { stream.CopyTo(memory); return memory.ToArray(); }
            }
        }

        static Texture2D Correct(string resource, byte[] patch, Texture original, bool backing)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
            if (!texture.LoadImage(Resource(resource), false)) throw new InvalidOperationException("Invalid stocking source atlas");
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(patch)))
                {
                    if (new string(reader.ReadChars(4)) != "RSE1") throw new InvalidOperationException("Invalid stocking patch header");
                    int width = reader.ReadInt32(), height = reader.ReadInt32(), count = reader.ReadInt32();
                    // The patch is a 16-byte header (four magic chars, width, height, count)
                    // followed by count records, each a 4-byte pixel index and 3 RGB bytes, which
                    // gives 16 + count * 7. For example, 1000 records need 7016 bytes.
                    if (width != texture.width || height != texture.height || width != 2048 || height != 2048 ||
                        count < 1 || count > 100000 || patch.Length != 16 + count * 7)
                        throw new InvalidOperationException("Invalid stocking patch dimensions");
                    var pixels = texture.GetPixels32();
                    for (int i = 0; i < count; i++)
                    {
                        int p = reader.ReadInt32();
                        if (p < 0 || p >= pixels.Length) throw new InvalidOperationException("Stocking patch index out of bounds");
                        var c = pixels[p];
                        c.r = reader.ReadByte(); c.g = reader.ReadByte(); c.b = reader.ReadByte();
                        if (backing) c.a = 255;
                        pixels[p] = c;
                    }
                    texture.SetPixels32(pixels); texture.Apply(true, false);
                }
                texture.name = original.name + "_SkinEdgeCorrected";
                texture.filterMode = original.filterMode; texture.wrapMode = original.wrapMode; texture.anisoLevel = original.anisoLevel;
                // Compress runs after the mip chain is built. Apply(false, true) then uploads
                // without remaking mips and frees the CPU copy, so the texture is no longer
                // readable.
                texture.Compress(true); texture.Apply(false, true);
                return texture;
            }
            catch { UnityEngine.Object.Destroy(texture); throw; }
        }

        public static void Apply(GameObject prefab)
        {
            if (!prefab || !prefab.name.StartsWith("Weldaria_MoonlightWhispers", StringComparison.Ordinal)) return;
            var materials = prefab.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials)
                .Where(m => m && (m.name == "MoonlightWhispers_Body_19" || m.name == "MoonlightWhispers_Body_20")).Distinct().ToArray();
            // Distinct folds a material shared by several renderers into one entry. Any count
            // other than two aborts before a texture is built.
            if (materials.Length != 2) throw new InvalidOperationException("Expected the two black stocking edge layers");
            var patch = Resource("MoonlightStockingEdge.patch");
            foreach (var material in materials)
            {
                bool backing = material.name.EndsWith("_20", StringComparison.Ordinal);
                var source = material.GetTexture("_MainTex");
                var replacement = backing ? skin : stocking;
                if (!replacement) replacement = Correct(backing ? "MoonlightStockingSkinSource.png" : "MoonlightStockingSource.png", patch, source, backing);
                if (backing) skin = replacement; else stocking = replacement;
                foreach (var property in Properties) if (material.HasProperty(property)) material.SetTexture(property, replacement);
            }
        }
    }
}
