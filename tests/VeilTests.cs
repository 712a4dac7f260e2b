/*
 * Tests the veil toggle from key press to network relay. A configurable key flips the local
 * player's veil renderers, and each state travels as a named message made of an 8-byte owner id
 * and one value byte. The server accepts a client's report only for that client's own id with a
 * value of 0 or 1, then sends it to each connected client, the sender included. A client accepts
 * states only from the server and clears them when it leaves. Each peer sends its own state at
 * once after a toggle and again every three seconds.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using ZenreVex.Example;
using Logger = BepInEx.Logging.Logger;

namespace ZenreVex.Tests
{
    public class VeilTests
    {
        const string Name = "local.weldaria.suits/veil/v1";
        const string Suit = "Weldaria Moonlight Whispers";

        /// <summary>
        /// Builds a nine-byte message: the owner id's BitConverter bytes followed by the value
        /// byte. Sent decodes the same layout.
        /// </summary>
        static byte[] Msg(ulong owner, byte value) => BitConverter.GetBytes(owner).Append(value).ToArray();

        // The veil messages sent since `from`, as "target:owner=value".
        static string[] Sent(int from = 0) => NetworkManager.Singleton.Sent.Skip(from).Where(m => m.Name == Name)
            .Select(m => m.TargetClientId + ":" + BitConverter.ToUInt64(m.Data, 0) + "=" + m.Data[8]).ToArray();

        /// <summary>
        /// Counts toggle log lines, on or off, so presses that are ignored leave the count
        /// unchanged.
        /// </summary>
        static int Toggles() => Logger.Lines.Count(l => l.Contains("[Info   :ZZZ Weldaria] Weldaria veil"));

        // "shown", "hidden" or "mixed" for the veil renderers of the player's worn model.
        static string Veil(PlayerControllerB player)
        {
            // Takes the renderers whose names end in _Veil plus one sheer renderer, inactive ones
            // included. Exactly two must match, so a renamed mesh fails here instead of giving a
            // wrong state.
            var veil = player.GetComponent<WeldariaBody>().replacementModel.GetComponentsInChildren<Renderer>(true)
                .Where(r => r.name.EndsWith("_Veil") || r.name == "MoonlightWhispers_Sheer_28").ToList();
            Assert.Equal(2, veil.Count);
            return veil.All(r => r.forceRenderingOff) ? "hidden" : veil.All(r => !r.forceRenderingOff) ? "shown" : "mixed";
        }

        /// <summary>
        /// Runs one frame after the press so the plug-in's update can read the input.
        /// </summary>
        static void Press(Key key) { InputAction.Press(key); Host.Frames(1); }

        [Fact]
        public void VeilKeyTogglesTheLocalVeil()
        {
            Host.Start(Host.TempRoot());
            Host.StartSession();
            var local = Host.Wear(GameHost.SpawnPlayer(true), Suit);
            Assert.Equal("shown", Veil(local));

            Press(Key.F7);
            Assert.Contains(Logger.Lines, l => l.Contains("[Info   :ZZZ Weldaria] Weldaria veil off"));
            Assert.Equal("hidden", Veil(local));
            Press(Key.F7);
            Assert.Equal("shown", Veil(local));
            Assert.Equal(2, Toggles());
        }

        [Fact]
        public void VeilStateCrossesTheSession()
        {
            Host.Start(Host.TempRoot());
            Host.StartSession();
            var net = NetworkManager.Singleton;
            var local = Host.Wear(GameHost.SpawnPlayer(true), Suit);
            var remote = Host.Wear(GameHost.SpawnPlayer(false), Suit);
            Assert.Equal("shown", Veil(remote));

            // Records how many messages were already sent, so only those caused by this delivery
            // are compared.
            int mark = net.Sent.Count;
            // Client 1 reports value 0 for its own id. The server sends it back to client 1 and
            // hides that remote player's veil, while the local veil stays shown.
            net.Deliver(1, Name, Msg(1, 0));
            Host.Frames(1);
            Assert.Equal(new[] { "1:1=0" }, Sent(mark));
            Assert.Equal("hidden", Veil(remote));
            Assert.Equal("shown", Veil(local));
        }

        [Fact]
        public void ToggleIgnoredWhenTheLocalPlayerCannot()
        {
            Host.Start(Host.TempRoot());
            // This press comes before any network manager or round exists, and it must not toggle.
            Press(Key.F7);
            var net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            GameHost.CreateRound();
            Host.Frames(2);
            var local = Host.Wear(GameHost.SpawnPlayer(true), Suit);
            // This press comes with a round and a worn suit but before the network has started,
            // and it still does not toggle.
            Press(Key.F7);
            net.StartHost();
            net.ConnectClient(1);
            Host.Frames(1);

            // Being dead, not controlled or in the terminal each blocks the toggle. Each flag is
            // reset before the next case, so only one of them applies at a time.
            local.isPlayerDead = true;
            Press(Key.F7);
            local.isPlayerDead = false;
            local.isPlayerControlled = false;
            Press(Key.F7);
            local.isPlayerControlled = true;
            local.inTerminalMenu = true;
            Press(Key.F7);
            local.inTerminalMenu = false;
            Assert.Equal(0, Toggles());
            Assert.Equal("shown", Veil(local));
            // The only message is the session-start broadcast of value 1 to client 1, so none of
            // the presses changed the state.
            Assert.Equal(new[] { "1:0=1" }, Sent());

            net.Shutdown();
            Host.Frames(1);
            // Once the network is shut down, a press still does not toggle.
            Press(Key.F7);
            Assert.Equal(0, Toggles());
        }

        [Fact]
        public void NewVeilKeyTakesEffectAtOnce()
        {
            var root = Host.TempRoot();
            Host.Start(root);
            Host.StartSession();
            var local = Host.Wear(GameHost.SpawnPlayer(true), Suit);
            var path = Path.Combine(root, "BepInEx", "config", "local.weldaria.suits.cfg");
            // Reloading the config after rewriting the file switches keys at once: the old key
            // stops working and the new one toggles.
            var config = Chainloader.PluginInfos["local.weldaria.suits"].Instance.Config;
            void Set(string key)
            {
                File.WriteAllLines(path, File.ReadAllLines(path).Select(l => l.StartsWith("VeilToggleKey =") ? "VeilToggleKey = " + key : l));
                config.Reload();
            }

            Set("F8");
            Press(Key.F7);
            Assert.Equal(0, Toggles());
            Press(Key.F8);
            Assert.Equal(1, Toggles());
            Assert.Equal("hidden", Veil(local));
            Set("Digit7");
            Press(Key.Digit7);
            Assert.Equal(2, Toggles());

            // With None set, no key toggles, Key.None included, and the file keeps that value.
            Set("None");
            Press(Key.F7);
            Press(Key.F8);
            Press(Key.Digit7);
            Press(Key.None);
            Assert.Equal(2, Toggles());
            Assert.Contains("VeilToggleKey = None", File.ReadAllText(path));
        }

        [Fact]
        public void BroadcastAtOnceAfterAToggleAndEveryThreeSeconds()
        {
            Host.Start(Host.TempRoot());
            Host.StartSession();
            Host.Wear(GameHost.SpawnPlayer(true), Suit);
            // Sent when the session starts, then not again for 3 s.
            Host.Frames(170);
            // At 170 frames only the start broadcast has gone out. By 190 frames the periodic
            // resend has followed, so the three-second period falls between these two counts.
            Assert.Equal(new[] { "1:0=1" }, Sent());
            Host.Frames(20);
            Assert.Equal(new[] { "1:0=1", "1:0=1" }, Sent());

            Host.Frames(60);
            Press(Key.F7);
            // The toggle sends value 0 at once and restarts the period. Without that restart, the
            // resend due after the one at 190 frames would already appear by the 170-frame check
            // below.
            Assert.Equal("1:0=0", Sent().Last());
            Assert.Equal(3, Sent().Length);
            Host.Frames(170);
            Assert.Equal(3, Sent().Length);
            Host.Frames(20);
            Assert.Equal(new[] { "1:0=1", "1:0=1", "1:0=0", "1:0=0" }, Sent());
        }

        [Fact]
        public void ServerRelaysOnlyAClientsOwnReport()
        {
            Host.Start(Host.TempRoot());
            Host.StartSession();
            var net = NetworkManager.Singleton;
            net.ConnectClient(2);
            var local = Host.Wear(GameHost.SpawnPlayer(true), Suit);
            var one = Host.Wear(GameHost.SpawnPlayer(false), Suit);
            var two = Host.Wear(GameHost.SpawnPlayer(false), Suit);
            // The second remote player is owned by client 2, which is the id used in the messages
            // below.
            Assert.Equal(2ul, two.OwnerClientId);

            int mark = net.Sent.Count;
            net.Deliver(2, Name, Msg(2, 0));
            Host.Frames(1);
            Assert.Equal(new[] { "1:2=0", "2:2=0" }, Sent(mark));
            Assert.Equal("hidden", Veil(two));

            mark = net.Sent.Count;
            net.Deliver(2, Name, Msg(1, 0));   // another client's id
            net.Deliver(1, Name, Msg(1, 2));   // a value over 1
            net.Deliver(0, Name, Msg(0, 0));   // from the server itself
            net.Deliver(1, Name, Msg(1, 0).Take(8).ToArray());   // short
            Host.Frames(1);
            // None of the four bad messages is relayed or applied, so each veil keeps its earlier
            // state.
            Assert.Empty(Sent(mark));
            Assert.Equal("shown", Veil(one));
            Assert.Equal("shown", Veil(local));
            Assert.Equal("hidden", Veil(two));
        }

        [Fact]
        public void ClientTakesStatesFromTheServerOnlyAndForgetsThemOnLeaving()
        {
            Host.Start(Host.TempRoot());
            var net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            net.StartClient(1);
            GameHost.CreateRound();
            Host.Frames(2);
            // Starting as client 1 sends its own shown state to the server, target 0.
            Assert.Equal(new[] { "0:1=1" }, Sent());
            var local = Host.Wear(GameHost.SpawnPlayer(true), Suit);
            var server = Host.Wear(GameHost.SpawnPlayer(false), Suit);
            var other = Host.Wear(GameHost.SpawnPlayer(false), Suit);
            Assert.Equal(2ul, other.OwnerClientId);

            // On a client, a state sent by client 2 rather than the server is ignored.
            net.Deliver(2, Name, Msg(2, 0));
            Host.Frames(1);
            Assert.Equal("shown", Veil(other));
            // The same state from the server is applied, and so is the server's own state.
            net.Deliver(0, Name, Msg(2, 0));
            net.Deliver(0, Name, Msg(0, 0));
            Host.Frames(1);
            Assert.Equal("hidden", Veil(other));
            Assert.Equal("hidden", Veil(server));
            Press(Key.F7);
            // The client's toggle is sent only to the server.
            Assert.Equal("0:1=0", Sent().Last());
            Assert.Equal("hidden", Veil(local));

            // Leaving clears the table: every veil shows again, the local one back on.
            net.Shutdown();
            Host.Frames(1);
            Assert.Equal(new[] { "shown", "shown", "shown" }, new[] { Veil(local), Veil(server), Veil(other) });
            int mark = net.Sent.Count;
            net.StartClient(1);
            Host.Frames(1);
            // Rejoining sends the local state again. It is 1 because leaving turned the local veil
            // back on.
            Assert.Equal(new[] { "0:1=1" }, Sent(mark));
        }
    }
}
