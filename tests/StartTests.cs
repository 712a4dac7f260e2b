/*
 * Checks that the plug-in starts under the chainloader and that its bundle cache handles each load
 * case. The start test covers the config defaults it writes, the bundle-load warning, the suits
 * registered with the model-replacement API and the game methods patched under its Harmony id. The
 * cache test runs the load coroutine directly and checks three cases: a cache hit, a checksum
 * fallback and a missing source. The assembly attribute turns off xUnit's parallel runs, so tests
 * that use the static Host and Logger.Lines run one at a time.
 */
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ZenreVex.Example;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenreVex.Tests
{
    public class StartTests
    {
        [Fact]
        public void ChainloaderStartsThePlugin()
        {
            var root = Host.TempRoot();
            Host.Start(root);

            // The config is read from the BepInEx/config folder inside the root given to
            // Host.Start, so this path must match that layout.
            var config = File.ReadAllText(Path.Combine(root, "BepInEx", "config", "local.weldaria.suits.cfg"));
            Assert.Contains("VeilToggleKey = F7", config);
            Assert.Contains("TalkingPlayersRange = 8", config);
            // The warning is expected because the new root has no cache file, which is the
            // fallback case BundleCachePaths checks.
            Assert.Contains(Logger.Lines, l => l.Contains("[Warning:ZZZ Weldaria] Embedded model checksum differs; loading directly."));
            Assert.Contains(Logger.Lines, l => l.Contains("[Info   :ZZZ Weldaria] Registered three Weldaria Dan suits"));
            // The suit table is a private static field of the API, so it is read through
            // reflection.
            var suits = (IDictionary)typeof(ModelReplacement.ModelReplacementAPI)
                .GetField("suits", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.Equal(typeof(MoonlightWhispers), suits["weldaria moonlight whispers"]);
            Assert.Equal(3, suits.Keys.Cast<string>().Count(k => k.StartsWith("Weldaria")));
            // Collects Type.Method names for each method that has a patch owned by this plug-in's
            // id. Assert.Superset passes when all six targets are among them, even if other
            // methods are patched too.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("local.weldaria.suits"))
                .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            Assert.Superset(new[] { "StartOfRound.Start", "MaskedPlayerEnemy.SetSuit", "PlayerControllerB.LateUpdate",
                "AvatarUpdater.UpdateModel", "PlayerControllerB.TeleportPlayer", "PlayerControllerB.KillPlayer" }.ToHashSet(), patched.ToHashSet());
        }

        sealed class Runner : MonoBehaviour { }

        /// <summary>
        /// Starts the cache's Load coroutine on a throwaway MonoBehaviour and runs five frames. The
        /// cases below rely on that being enough for the coroutine to finish before its results are
        /// read.
        /// </summary>
        static WeldariaBundleCache Load(Stream source, string directory)
        {
            var cache = new WeldariaBundleCache();
            new GameObject("runner").AddComponent<Runner>().StartCoroutine(cache.Load(source, directory));
            Host.Frames(5);
            return cache;
        }

        static Stream Embedded() => typeof(Plugin).Assembly.GetManifestResourceStream("ZenreVex.zenrevexs");

        [Fact]
        public void BundleCachePaths()
        {
            Engine.Reset();
            // A cache file already in place is loaded as a hit.
            var directory = Host.TempRoot();
            // Gives the file the PackedSHA256 name with a .bundle extension, so Load finds it as a
            // hit.
            using (var file = File.Create(Path.Combine(directory, WeldariaBundleCache.PackedSHA256 + ".bundle")))
                Embedded().CopyTo(file);
            var hit = Load(Embedded(), directory);
            Assert.True(hit.CacheHit);
            Assert.False(hit.UsedFallback);
            Assert.True(hit.Bundle);

            // A checksum that differs falls back to a direct load and leaves no staging file.
            directory = Host.TempRoot();
            // This new directory has no cache file, so the load must fall back. It still needs to
            // produce a bundle and leave nothing behind in the directory.
            var fallback = Load(Embedded(), directory);
            Assert.True(fallback.UsedFallback);
            Assert.Equal("Embedded model checksum differs; loading directly.", fallback.Warning);
            Assert.True(fallback.Bundle);
            Assert.Empty(Directory.GetFiles(directory));

            // No source gives its warning and no bundle.
            var missing = Load(null, Host.TempRoot());
            Assert.Equal("Missing embedded models.", missing.Warning);
            Assert.Null(missing.Bundle);
        }
    }
}
