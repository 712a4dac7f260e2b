using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using ZenreVex.Example;

namespace ZenreVex.Tests
{
    // The host steps up to a local player wearing a Weldaria suit in a host session, shared by the tests.
    static class World
    {
        public static (PlayerControllerB player, GameObject model) Worn(string suit = "Weldaria Moonlight Whispers")
        {
            Host.Start(Host.TempRoot());
            Host.StartSession();
            var player = Host.Wear(GameHost.SpawnPlayer(true), suit);
            return (player, player.GetComponent<WeldariaBody>().replacementModel);
        }

        public static Transform Bone(Component c, string name) => c.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
        public static Transform Bone(GameObject o, string name) => Bone(o.transform, name);
    }
}
