// The hosts' part, written once for the example and the tests: BepInEx's chainloader loads the
// plug-ins, the engine runs frames, the game starts a session, a round and its players.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ZenreVex.Example
{
    public static class Host
    {
        public const float Step = 1f / 60f;

        public static void Frames(int count, float deltaTime = Step)
        {
            for (int i = 0; i < count; i++) Engine.Frame(deltaTime);
        }

        // A new engine scene, BepInEx under root, and the plug-ins loaded until the suits are registered.
        public static void Start(string root)
        {
            Engine.Reset();
            Paths.SetRoot(root);
            Chainloader.Load(typeof(ModelReplacement.ModelReplacementAPI).Assembly, typeof(Plugin).Assembly);
            for (int i = 0; i < 600 && !BepInEx.Logging.Logger.Lines.Any(l => l.Contains("Registered three Weldaria")); i++) Frames(1);
        }

        // A session as host with one remote client (id 1), and a round that has started.
        public static StartOfRound StartSession()
        {
            var net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            net.StartHost();
            net.ConnectClient(1);
            var round = GameHost.CreateRound();
            Frames(2);
            return round;
        }

        public static PlayerControllerB Wear(PlayerControllerB player, string suit)
        {
            GameHost.PutInSuit(player, suit);
            Frames(2);
            return player;
        }

        public static string TempRoot()
        {
            var root = Path.Combine(Path.GetTempPath(), "weldaria-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }
    }
}
