/*
 * Apply acts only on prefabs whose name starts with Weldaria_MoonlightWhispers and needs exactly
 * the Body_19 and Body_20 materials. Each of them gets a corrected texture in every base or shade
 * map slot it has. Correct builds that texture from an embedded PNG and the shared patch, both
 * read from the assembly by Resource. The two results stay in static fields for the rest of the
 * process, so later prefabs reuse them without reading resources. The first prefab's _MainTex
 * supplies their name, filtering, wrap and anisotropy.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZenreVex
{
    // Replaces the atlas of the two black stocking edge layers with copies whose edge pixels
    // are corrected from an embedded patch; on the backing layer the patched pixels are made opaque.
    public static class WeldariaStockingEdge
    {
        static readonly string[] Properties =
            { "_MainTex", "_BaseMap", "_BaseColorMap", "_1st_ShadeMap", "_2nd_ShadeMap" };
        /// <summary>
        /// Holds the corrected atlas for Body_19; skin holds the one for Body_20. Both are only
        /// ever assigned here, never cleared.
        /// </summary>
        static Texture2D stocking;
        static Texture2D skin;

        static byte[] Resource(string name)
        {
            // Manifest resource names carry the "ZenreVex." prefix.
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("ZenreVex." + name))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Missing stocking correction: " + name);
                }
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }

        static Texture2D Correct(string resource, byte[] patch, Texture original, bool backing)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
            // Passing false for markNonReadable keeps the pixels on the CPU, which GetPixels32
            // below needs. LoadImage also resizes the 2x2 texture to the PNG's size.
            if (!texture.LoadImage(Resource(resource), false))
            {
                throw new InvalidOperationException("Invalid stocking source atlas");
            }
            try
            {
                using (var data = new BinaryReader(new MemoryStream(patch)))
                {
                    if (new string(data.ReadChars(4)) != "RSE1")
                    {
                        throw new InvalidOperationException("Invalid stocking patch header");
                    }
                    int width = data.ReadInt32(), height = data.ReadInt32(), count = data.ReadInt32();
                    // The atlas must be 2048 by 2048 and match the header. The count is capped at
                    // 100000, and the length must fit exactly: a count of 3 needs 16 + 21 = 37
                    // bytes.
                    if (width != texture.width || height != texture.height || width != 2048 || height != 2048
                        || count < 1 || count > 100000 || patch.Length != 16 + count * 7)
                    {
                        throw new InvalidOperationException("Invalid stocking patch dimensions");
                    }
                    var pixels = texture.GetPixels32();
                    for (int pixel = 0; pixel < count; pixel++)
                    {
                        // Each index is a flat offset in GetPixels32 order, which runs left to
                        // right and bottom to top. For example, x 10 and y 2 gives 2 * 2048 + 10 =
                        // 4106.
                        int index = data.ReadInt32();
                        if (index < 0 || index >= pixels.Length)
                        {
                            throw new InvalidOperationException("Stocking patch index out of bounds");
                        }
                        // Alpha is kept from the atlas unless backing is set, so the stocking
                        // layer keeps its transparency.
                        var color = pixels[index];
                        color.r = data.ReadByte();
                        color.g = data.ReadByte();
                        color.b = data.ReadByte();
                        if (backing)
                        {
                            color.a = 255;
                        }
                        pixels[index] = color;
                    }
                    texture.SetPixels32(pixels);
                    texture.Apply(true, false);
                }
                texture.name = original.name + "_SkinEdgeCorrected";
                texture.filterMode = original.filterMode;
                texture.wrapMode = original.wrapMode;
                texture.anisoLevel = original.anisoLevel;
                // The mips were rebuilt from the patched base level just above, so they are
                // compressed too. Apply(false, true) then frees the CPU copy.
                texture.Compress(true);
                texture.Apply(false, true);
                return texture;
            }
            catch
            {
                // A failed patch destroys the half-built texture and rethrows before Apply stores
                // it. The cache therefore stays empty, and a later Apply tries again.
                Object.Destroy(texture);
                throw;
            }
        }

        public static void Apply(GameObject prefab)
        {
            if (!prefab || !prefab.name.StartsWith("Weldaria_MoonlightWhispers", StringComparison.Ordinal))
            {
                return;
            }
            var renderers = prefab.GetComponentsInChildren<Renderer>(true);
            var materials = renderers.SelectMany(r => r.sharedMaterials)
                                     .Where(m => m && (m.name == "MoonlightWhispers_Body_19"
                                                       || m.name == "MoonlightWhispers_Body_20")).Distinct().ToArray();
            if (materials.Length != 2)
            {
                throw new InvalidOperationException("Expected the two black stocking edge layers");
            }
            byte[] patch = Resource("MoonlightStockingEdge.patch");
            foreach (var material in materials)
            {
                bool backing = material.name.EndsWith("_20", StringComparison.Ordinal);
                // The source texture only supplies the name and sampling settings to Correct; its
                // pixels are never read.
                var source = material.GetTexture("_MainTex");
                var replacement = backing ? skin : stocking;
                // Unity's null check also treats a held texture that was destroyed as missing, so
                // it is rebuilt.
                if (!replacement)
                {
                    replacement = Correct(backing
                            ? "MoonlightStockingSkinSource.png" : "MoonlightStockingSource.png",
                        patch, source, backing);
                    if (backing)
                    {
                        skin = replacement;
                    }
                    else
                    {
                        stocking = replacement;
                    }
                }
                foreach (var property in Properties)
                {
                    if (material.HasProperty(property))
                    {
                        material.SetTexture(property, replacement);
                    }
                }
            }
        }
    }
}
