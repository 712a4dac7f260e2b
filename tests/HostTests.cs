/*
 * Each fact starts a fresh host in a temporary root, starts a session, then spawns players or a
 * masked enemy and puts suits on them. It then steps frames and checks the results: the model
 * copies on the enemy, where the helmet light sits, how far the camera parts are lifted, and
 * whether network reports are relayed. Most suit changes only show after Host.Frames runs, so the
 * assertions come after frame steps. The exceptions are the enemy's immediate swap and the
 * Orange-suit assertion on the unraised transforms. The last fact destroys the plug-in instance
 * mid-session. It checks that the plug-in's patches, the lift and the message handler go away,
 * while other patch owners stay.
 */
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using ZenreVex.Example;

namespace ZenreVex.Tests
{
    public class HostTests
    {
        /// <summary>
        /// Searches inactive transforms as well, because of the true argument. First throws if no
        /// transform in the replacement model is named head.x.
        /// </summary>
        static Transform Head(PlayerControllerB player) => player.GetComponent<WeldariaBody>().replacementModel
            .GetComponentsInChildren<Transform>(true).First(t => t.name == "head.x");

        [Fact]
        public void MaskedEnemyShowsItsWeldariaSuitOnce()
        {
            Host.Start(Host.TempRoot());
            var round = Host.StartSession();
            var enemy = GameHost.SpawnMaskedEnemy(new Vector3(3f, 0f, 0f));
            // These three renderers are the enemy's own body at each level of detail. While a
            // Weldaria copy is shown, all of them must stay disabled.
            var lods = new[] { enemy.rendererLOD0, enemy.rendererLOD1, enemy.rendererLOD2 };
            // Turns a suit name into its index in the session's unlockables list. A name that is
            // not found gives -1.
            int Suit(string name) => round.unlockablesList.unlockables.FindIndex(u => u.unlockableName == name);
            // Lists only direct children whose names start with Weldaria. A stale second copy
            // therefore shows up as an extra entry.
            string[] Copies() => enemy.transform.Cast<Transform>().Select(t => t.name).Where(n => n.StartsWith("Weldaria")).ToArray();

            enemy.SetSuit(Suit("Weldaria Seashade Pas Seul"));
            Host.Frames(1);
            var copy = enemy.transform.Find("Weldaria_SeashadePasSeul");
            Assert.Equal(new[] { "Weldaria_SeashadePasSeul" }, Copies());
            // The copy's local scale must equal the world local scale that its motion layout
            // records.
            Assert.Equal(copy.GetComponent<WeldariaMotionLayout>().WorldLocalScale, copy.localScale);
            Assert.Contains(copy.GetComponentsInChildren<SkinnedMeshRenderer>(), r => r.enabled);
            Assert.All(lods, r => Assert.False(r.enabled));

            // The same suit again keeps its one copy; another Weldaria suit swaps it at once.
            enemy.SetSuit(Suit("Weldaria Seashade Pas Seul"));
            // Assert.Same checks for the very same instance, not a new copy that happens to have
            // the same name.
            Assert.Same(copy, enemy.transform.Find("Weldaria_SeashadePasSeul"));
            Assert.Single(Copies());
            enemy.SetSuit(Suit("Weldaria Moonlight Whispers"));
            // Copies lists only the new model before any frame has run.
            Assert.Equal(new[] { "Weldaria_MoonlightWhispers" }, Copies());
            Host.Frames(1);
            // The replaced copy reads as destroyed only after one frame has passed.
            Assert.False(copy);

            // A game suit takes the model away and shows the enemy's own body again.
            enemy.SetSuit(Suit("Orange suit"));
            Host.Frames(1);
            Assert.Empty(Copies());
            Assert.All(lods, r => Assert.True(r.enabled));
        }

        [Fact]
        public void HelmetLightShinesFromTheModelHead()
        {
            Host.Start(Host.TempRoot());
            Host.StartSession();
            var local = GameHost.SpawnPlayer(true);
            var remote = GameHost.SpawnPlayer(false);
            var light = local.helmetLight.transform;
            var rest = light.localPosition;
            Host.Wear(local, "Weldaria Moonlight Whispers");
            Host.Wear(remote, "Weldaria Feathered Murmurs");
            Host.Frames(2);
            // The wearer's camera is raised; the light still sits at the head.
            Assert.Equal(1.75f, local.cameraContainerTransform.localPosition.y, 3);
            Assert.True(Vector3.Distance(Head(local).position, light.position) < 1e-3f);
            Assert.True(Vector3.Distance(Head(remote).position, remote.helmetLight.transform.position) < 1e-3f);

            // A new model moves the light to its own head.
            Host.Wear(remote, "Weldaria Seashade Pas Seul");
            Host.Frames(2);
            // IsType needs the exact type, so this shows the body component itself was replaced
            // and not merely given a new model.
            Assert.IsType<SeashadePasSeul>(remote.GetComponent<WeldariaBody>());
            Assert.True(Vector3.Distance(Head(remote).position, remote.helmetLight.transform.position) < 1e-3f);

            // Without the body the light is back where it was.
            Host.Wear(local, "Orange suit");
            Host.Frames(1);
            Assert.Null(local.GetComponent<WeldariaBody>());
            // This is exact equality with the position captured before any suit was worn, so no
            // offset may be left behind.
            Assert.Equal(rest, light.localPosition);
        }

        [Fact]
        public void UnloadRemovesPatchesLiftAndMessageHandler()
        {
            Host.Start(Host.TempRoot());
            Host.StartSession();
            var net = NetworkManager.Singleton;
            var player = GameHost.SpawnPlayer(true);
            var parts = new[] { player.cameraContainerTransform, player.localArmsTransform, player.localVisor };
            var before = parts.Select(t => t.localPosition).ToArray();
            Host.Wear(player, "Weldaria Moonlight Whispers");
            Host.Frames(2);
            // Each part sits exactly 0.1 higher in local y than before wearing, to four decimal
            // places. For example, the camera moves from 1.65 to 1.75.
            Assert.All(parts.Zip(before), p => Assert.Equal(p.Second.y + 0.1f, p.First.localPosition.y, 4));
            // A client's own veil report reaches the plug-in, which relays it.
            var report = new byte[] { 1, 0, 0, 0, 0, 0, 0, 0, 0 };
            // Exactly one new sent message means the plug-in relayed the report delivered from
            // client 1.
            int sent = net.Sent.Count;
            net.Deliver(1, "local.weldaria.suits/veil/v1", report);
            Assert.Equal(sent + 1, net.Sent.Count);

            // The plug-in is unloaded by destroying its instance. Its Harmony patches are expected
            // to be gone one frame later.
            Object.Destroy(Chainloader.PluginInfos["local.weldaria.suits"].Instance);
            Host.Frames(1);
            var owners = Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).ToList();
            Assert.DoesNotContain("local.weldaria.suits", owners);
            // Another owner's patches survive, so the unload removes only the plug-in's own
            // patches.
            Assert.Contains("x753.More_Suits", owners);
            Host.Frames(2);
            // The body component stays active, yet every part is back at its exact pre-wear local
            // position.
            Assert.True(player.GetComponent<WeldariaBody>().IsActive);
            Assert.Equal(before, parts.Select(t => t.localPosition));
            sent = net.Sent.Count;
            net.Deliver(1, "local.weldaria.suits/veil/v1", report);
            // The same report now produces no send, which shows the message handler was
            // unregistered.
            Assert.Equal(sent, net.Sent.Count);
        }
    }
}
