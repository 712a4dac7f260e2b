using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using static ZenreVex.Tests.World;
using ZenreVex.Example;

namespace ZenreVex.Tests
{
    public class FaceTests
    {
        // A session with the local player wearing Moonlight Whispers, standing at the origin facing +z.

        static SkinnedMeshRenderer Face(GameObject model) => model.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.name.EndsWith("_BodyFace"));
        static float Shape(SkinnedMeshRenderer face, string name) =>
            face.GetBlendShapeWeight(Enumerable.Range(0, face.sharedMesh.blendShapeCount).First(i => face.sharedMesh.GetBlendShapeName(i).EndsWith(name)));

        // Settings are changed as a user does, through the plug-in's config file entries.
        static void Set<T>(string key, T value) =>
            Chainloader.PluginInfos["local.weldaria.suits"].Instance.Config
                .Bind(key.EndsWith("Range") || key == "SpeechPauseHold" ? "Attention" : "Face", key, value).Value = value;

        static PlayerControllerB Speaker(Vector3 position)
        {
            var player = GameHost.SpawnPlayer(false);
            player.transform.position = position;
            Speak(player, 0.05f);
            return player;
        }

        static void Speak(PlayerControllerB player, float amplitude)
        {
            player.voicePlayerState.IsSpeaking = amplitude > 0f;
            player.voicePlayerState.Amplitude = amplitude;
        }

        static float MaxBlink(SkinnedMeshRenderer face, int frames)
        {
            float max = 0f;
            for (int i = 0; i < frames; i++) { Host.Frames(1); max = Mathf.Max(max, Shape(face, "Fac_Eye_Close")); }
            return max;
        }

        [Fact]
        public void FaceSpeaksBlinksAndLooks()
        {
            var (local, model) = Worn();
            var face = Face(model);
            var eye = Bone(model, "Skn_L_Eye");
            Speak(local, 0.05f);
            Speaker(new Vector3(3f, 0f, 0f));
            Assert.True(MaxBlink(face, 360) > 50f);
            // Amplitude 0.05 × VoiceGain 18 opens the mouth to 0.9: the wide talk shape only.
            Assert.Equal(0.9f * 75f, Shape(face, "Fac_Mth_AaTalk"), 1);
            // The speaker stands 90° to the side; the head turns 50°, the eyes the rest up to their 30°.
            Assert.Equal(30f, Quaternion.Angle(eye.localRotation, Quaternion.identity), 0);

            model.GetComponent<WeldariaFace>().enabled = false;
            Assert.Equal(0f, Shape(face, "Fac_Mth_AaTalk"));
            Assert.Equal(Quaternion.identity, eye.localRotation);
        }

        [Fact]
        public void HeadTurnsToATalkingPlayer()
        {
            var (local, model) = Worn();
            var speaker = Speaker(new Vector3(3f, 0f, 0f));
            Host.Frames(120);
            // Toward +x, the yaw held to 50°, of which the neck takes 30%.
            Assert.Equal(50f, Quaternion.Angle(Bone(model, "head.x").rotation, local.transform.rotation), 0);
            Assert.Equal(15f, Quaternion.Angle(Bone(model, "neck.x").rotation, local.transform.rotation), 0);
            Assert.True(Bone(model, "head.x").forward.x > 0.7f);

            Speak(speaker, 0f);
            Host.Frames(240);
            Assert.Equal(0f, Quaternion.Angle(Bone(model, "head.x").rotation, local.transform.rotation), 2);
        }

        [Fact]
        public void FaceSettingsVoiceByNameAndDeath()
        {
            var (local, model) = Worn();
            var face = Face(model);
            var eye = Bone(model, "Skn_L_Eye");
            Speaker(new Vector3(3f, 0f, 0f));
            // 0.05 × 5 = 0.25 open: mostly the round shape, a little of the wide one.
            Set("VoiceGain", 5f);
            Speak(local, 0.05f);
            Host.Frames(60);
            Assert.Equal(1.389f, Shape(face, "Fac_Mth_AaTalk"), 2);
            Assert.Equal(15.046f, Shape(face, "Fac_Mth_UuOo"), 2);
            // Without its own field the state is found by the local name through the voice module.
            local.voicePlayerState = null;
            Host.Frames(150);
            Assert.Equal(15.046f, Shape(face, "Fac_Mth_UuOo"), 2);

            Set("SpeechMouth", false);
            Set("Blinking", false);
            Assert.Equal(0f, MaxBlink(face, 360));
            Assert.Equal(0f, Shape(face, "Fac_Mth_UuOo") + Shape(face, "Fac_Mth_AaTalk"), 2);
            Set("SpeechMouth", true);
            Host.Frames(60);
            Assert.True(Shape(face, "Fac_Mth_UuOo") > 15f);

            Assert.True(Quaternion.Angle(eye.localRotation, Quaternion.identity) > 29f);
            Set("EyeTracking", false);
            Host.Frames(60);
            Assert.Equal(0f, Quaternion.Angle(eye.localRotation, Quaternion.identity), 1);
            Set("EyeTracking", true);
            Host.Frames(60);
            Assert.True(Quaternion.Angle(eye.localRotation, Quaternion.identity) > 29f);

            local.KillPlayer(Vector3.zero);
            Host.Frames(60);
            Assert.Equal(0f, Shape(face, "Fac_Mth_UuOo") + Shape(face, "Fac_Mth_AaTalk"), 2);
            Assert.Equal(0f, Quaternion.Angle(eye.localRotation, Quaternion.identity), 1);
        }

        // What the head looks at, as a unit direction from the head, or null.
        static Vector3? Looking(GameObject model)
        {
            var tracking = model.GetComponent<WeldariaHeadTracking>();
            return tracking.HasAttentionTarget ? tracking.AttentionDirection : null;
        }

        static void AssertLooksAt(GameObject model, Component target, bool camera = false)
        {
            Host.Frames(2);
            var point = camera ? ((PlayerControllerB)target).gameplayCamera.transform.position : target.transform.position;
            var looking = Looking(model);
            Assert.True(looking.HasValue, "no target, expected " + target.name);
            Assert.True(Vector3.Angle(looking.Value, point - Bone(model, "head.x").position) < 3f, "not looking at " + target.name);
        }

        [Fact]
        public void AttentionOrderRangesAndFront()
        {
            var (local, model) = Worn();
            var behind = GameHost.SpawnItem(new Vector3(0f, 1f, -1f));
            Host.Frames(2);
            Assert.Null(Looking(model));
            var item = GameHost.SpawnItem(new Vector3(1f, 1f, 2f));
            AssertLooksAt(model, item);
            item.isHeld = true;
            var far = GameHost.SpawnMaskedEnemy(new Vector3(0f, 0f, 7f));
            Host.Frames(2);
            Assert.Null(Looking(model));
            item.isHeld = false;
            var enemy = GameHost.SpawnMaskedEnemy(new Vector3(-1f, 0f, 4f));
            AssertLooksAt(model, enemy);
            Set("EnemiesRange", 0f);
            AssertLooksAt(model, item);
            Set("EnemiesRange", 6f);
            enemy.isEnemyDead = true;
            AssertLooksAt(model, item);
            Set("ItemsRange", 0f);
            Host.Frames(2);
            Assert.Null(Looking(model));
            Set("ItemsRange", 3f);
            enemy.isEnemyDead = false;

            // A talking player comes first, wherever it stands, within TalkingPlayersRange; a disconnected state never speaks.
            var speaker = Speaker(new Vector3(-2f, 0f, -2f));
            speaker.voicePlayerState.IsConnected = false;
            AssertLooksAt(model, enemy);
            speaker.voicePlayerState.IsConnected = true;
            AssertLooksAt(model, speaker, true);
            Set("TalkingPlayersRange", 2f);
            AssertLooksAt(model, enemy);
            // A state missing from the player's fields is found by its voice name.
            speaker.voicePlayerState = null;
            Host.Frames(90);
            Set("TalkingPlayersRange", 8f);
            AssertLooksAt(model, speaker, true);
        }

        [Fact]
        public void SpeakerKeptThroughAPause()
        {
            var (local, model) = Worn();
            Set("SpeechPauseHold", 0.5f);
            var first = Speaker(new Vector3(-3f, 0f, 0f));
            AssertLooksAt(model, first, true);
            // A nearer speaker does not take over while the first one counts.
            var second = Speaker(new Vector3(2f, 0f, 0f));
            AssertLooksAt(model, first, true);
            Speak(first, 0f);
            Host.Frames(24);
            AssertLooksAt(model, first, true);
            Host.Frames(10);
            AssertLooksAt(model, second, true);
            Speak(second, 0f);
            Host.Frames(40);
            Assert.Null(Looking(model));
        }

        [Fact]
        public void HeadGoesBackToTheAnimatedPose()
        {
            var (local, model) = Worn();
            var head = Bone(model, "head.x");
            // The employee's head is animated turned; the worn head takes that pose.
            var employee = local.thisPlayerModel.bones.First(b => b.name == "head");
            employee.localRotation = Quaternion.Euler(0f, -20f, 0f);
            // An item on the floor just in front: the head pitches down, held to 45°.
            GameHost.SpawnItem(new Vector3(0f, 0f, 0.4f));
            Host.Frames(120);
            Assert.Equal(45f, Vector3.Angle(Vector3.forward, Vector3.ProjectOnPlane(head.forward, Vector3.right)), 0);
            Assert.True(Quaternion.Angle(head.rotation, employee.rotation) > 40f);

            // HeadTracking off and an emote put it back at once, loss of control and death fade it back.
            foreach (var (change, frames) in new (System.Action, int)[] {
                (() => Set("HeadTracking", false), 1), (() => local.performingEmote = true, 1),
                (() => local.isPlayerControlled = false, 120), (() => local.KillPlayer(Vector3.zero), 120) })
            {
                change();
                Host.Frames(frames);
                Assert.True(Quaternion.Angle(head.rotation, employee.rotation) < 0.01f);
                Set("HeadTracking", true);
                local.performingEmote = false;
                local.isPlayerControlled = !local.isPlayerDead;
                Host.Frames(120);
                Assert.Equal(!local.isPlayerDead, Quaternion.Angle(head.rotation, employee.rotation) > 40f);
            }
        }
    }
}
