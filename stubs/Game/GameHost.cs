// Stand-in for the game: the host's part of a round, which the game itself does from its
// scenes and network spawns. Stand-in only:
//   StartOfRound GameHost.CreateRound()                          the round object (its Start runs on the next
//                                                                frame) and the voice chat module.
//   PlayerControllerB GameHost.SpawnPlayer(bool local)           a player with the employee rig, owned by the
//                                                                local client or by a connected remote one.
//   int GameHost.PutInSuit(PlayerControllerB player, string suitName)   wears the unlockable of that name
//                                                                (any casing); returns its suit id.
//   MaskedPlayerEnemy GameHost.SpawnMaskedEnemy(Vector3 position) a masked enemy with three LOD renderers.
//   GrabbableObject GameHost.SpawnItem(Vector3 position)         an unheld item lying at position.
using System;
using System.Collections.Generic;
using System.Linq;
using Dissonance;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public static class GameHost
    {
        public static StartOfRound CreateRound()
        {
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            round.voiceChatModule = new GameObject("DissonanceSetup").AddComponent<DissonanceComms>();
            return round;
        }

        public static PlayerControllerB SpawnPlayer(bool local)
        {
            var round = StartOfRound.Instance;
            if (!round) throw new InvalidOperationException("Create the round first (GameHost.CreateRound).");
            var net = NetworkManager.Singleton;
            ulong self = net ? net.LocalClientId : 0, owner = self;
            var taken = round.allPlayerScripts.Where(p => p).Select(p => p.OwnerClientId).ToList();
            if (!local)
            {
                var free = (net ? net.ConnectedClientsIds : new ulong[0]).Where(id => id != self && !taken.Contains(id)).ToList();
                owner = free.Count > 0 ? free[0] : taken.Append(self).Max() + 1;
            }

            var player = new GameObject("Player #" + owner).AddComponent<PlayerControllerB>();
            player.OwnerClientId = owner;
            // Each new player stands 1.5 m further along +z, all facing +z.
            player.transform.position = new Vector3(0f, 0f, 1.5f * round.allPlayerScripts.Length);
            player.thisPlayerModel = Body(player.transform, "LOD1").First();

            var container = Child(player.transform, "CameraContainer", new Vector3(0f, 1.65f, 0f));
            player.cameraContainerTransform = container;
            player.gameplayCamera = Child(container, "MainCamera", Vector3.zero).gameObject.AddComponent<Camera>();
            player.gameplayCamera.gameObject.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
            // Only the local player's camera renders, as in the game.
            player.gameplayCamera.enabled = local;
            player.helmetLight = Child(player.gameplayCamera.transform, "HelmetLight", new Vector3(0f, 0.1f, 0.1f)).gameObject.AddComponent<Light>();
            player.localArmsTransform = Child(player.transform, "ScavengerModelArmsOnly", new Vector3(0f, 1.35f, 0.2f));
            player.localVisor = Child(player.transform, "PlayerHUDHelmetModel", new Vector3(0f, 1.65f, 0.05f));

            var comms = round.voiceChatModule;
            if (comms)
            {
                if (local && string.IsNullOrEmpty(comms.LocalPlayerName)) comms.LocalPlayerName = player.name;
                player.voicePlayerName = local ? comms.LocalPlayerName : player.name;
                player.voicePlayerState = comms.Join(player.voicePlayerName);
            }
            round.allPlayerScripts = round.allPlayerScripts.Append(player).ToArray();
            if (local) round.localPlayerController = player;
            return player;
        }

        public static int PutInSuit(PlayerControllerB player, string suitName)
        {
            var suits = StartOfRound.Instance.unlockablesList.unlockables;
            int id = suits.FindIndex(s => s != null && string.Equals(s.unlockableName, suitName, StringComparison.OrdinalIgnoreCase));
            if (id < 0) throw new ArgumentException("No unlockable named " + suitName + " in the round.", nameof(suitName));
            player.currentSuitID = id;
            if (player.thisPlayerModel && suits[id].suitMaterial) player.thisPlayerModel.sharedMaterial = suits[id].suitMaterial;
            return id;
        }

        public static MaskedPlayerEnemy SpawnMaskedEnemy(Vector3 position)
        {
            var enemy = new GameObject("MaskedPlayerEnemy").AddComponent<MaskedPlayerEnemy>();
            enemy.transform.position = position;
            var lods = Body(enemy.transform, "LOD1", "LOD2", "LOD3");
            enemy.rendererLOD0 = lods[0];
            enemy.rendererLOD1 = lods[1];
            enemy.rendererLOD2 = lods[2];
            return enemy;
        }

        public static GrabbableObject SpawnItem(Vector3 position)
        {
            var item = new GameObject("GrabbableObject").AddComponent<GrabbableObject>();
            item.transform.position = position;
            return item;
        }

        static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPosition;
            return t;
        }

        // The employee rig: a plain humanoid chain about 1.8 m tall, standing at its owner's origin and facing +z
        // (so its left side is at -x, as in Unity), with every local rotation at identity at rest.
        static IEnumerable<(string name, string parent, Vector3 local)> Rig()
        {
            yield return ("spine", null, new Vector3(0f, 1f, 0f));
            yield return ("spine.001", "spine", new Vector3(0f, 0.15f, 0f));
            yield return ("spine.002", "spine.001", new Vector3(0f, 0.15f, 0f));
            yield return ("spine.003", "spine.002", new Vector3(0f, 0.15f, 0f));
            yield return ("spine.004", "spine.003", new Vector3(0f, 0.12f, 0f));
            yield return ("head", "spine.004", new Vector3(0f, 0.1f, 0f));
            foreach (var (s, x) in new[] { ("L", -1f), ("R", 1f) })
            {
                yield return ("thigh." + s, "spine", new Vector3(0.1f * x, -0.05f, 0f));
                yield return ("shin." + s, "thigh." + s, new Vector3(0f, -0.45f, 0f));
                yield return ("foot." + s, "shin." + s, new Vector3(0f, -0.42f, 0f));
                yield return ("toe." + s, "foot." + s, new Vector3(0f, -0.05f, 0.12f));
                yield return ("shoulder." + s, "spine.003", new Vector3(0.05f * x, 0.05f, 0f));
                yield return ("arm." + s + "_upper", "shoulder." + s, new Vector3(0.12f * x, 0f, 0f));
                yield return ("arm." + s + "_lower", "arm." + s + "_upper", new Vector3(0f, -0.28f, 0f));
                yield return ("hand." + s, "arm." + s + "_lower", new Vector3(0f, -0.26f, 0f));
            }
        }

        static SkinnedMeshRenderer[] Body(Transform owner, params string[] renderers)
        {
            var model = Child(owner, "ScavengerModel", Vector3.zero);
            var rig = Child(model, "metarig", Vector3.zero);
            var bones = new Dictionary<string, Transform>();
            foreach (var (name, parent, local) in Rig()) bones[name] = Child(parent == null ? rig : bones[parent], name, local);
            return renderers.Select(n =>
            {
                var r = Child(model, n, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
                r.bones = bones.Values.ToArray();
                r.rootBone = bones["spine"];
                return r;
            }).ToArray();
        }
    }
}
