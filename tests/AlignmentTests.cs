using System;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using static ZenreVex.Tests.World;
using ZenreVex.Example;

namespace ZenreVex.Tests
{
    public class AlignmentTests
    {
        // Lower model sole minus the lower of the player's soles (EmployeeSoleReference offsets in its foot space).
        static float SoleGap(PlayerControllerB player, GameObject model, out bool leftLower)
        {
            float Sole(string side) => Bone(model.transform, "WeldariaSole." + side).position.y;
            float Ref(string side) => Bone(player, "foot." + side).TransformPoint(Bone(model.transform, "EmployeeSoleReference." + side).localPosition).y;
            leftLower = Sole("L") < Sole("R");
            return Math.Min(Sole("L"), Sole("R")) - Math.Min(Ref("L"), Ref("R"));
        }

        static float ArmError(PlayerControllerB player, GameObject model, string side)
        {
            Vector3 D(Component c, string a, string b) => Bone(c, b).position - Bone(c, a).position;
            string s = side.ToLower();
            return Math.Max(
                Vector3.Angle(D(model.transform, "upper_arm." + s, "forearm." + s), D(player, "arm." + side + "_upper", "arm." + side + "_lower")),
                Vector3.Angle(D(model.transform, "forearm." + s, "hand." + s), D(player, "arm." + side + "_lower", "hand." + side)));
        }

        [Fact]
        public void PosedBodyStandsOnThePlayersSolesAndFollowsItsArms()
        {
            var (player, model) = Worn();
            var alignment = model.GetComponent<WeldariaFootAlignment>();
            player.walkVelocity = new Vector3(0f, 0f, 1.4f);
            player.turnSpeed = 40f;
            for (int frame = 0; frame < 90; frame++)
            {
                Host.Frames(1);
                Assert.InRange(SoleGap(player, model, out _), -1e-4f, 1e-4f);
                // The updater puts the hips at the player's root each frame; the alignment moves them down to the sole.
                Assert.InRange(alignment.LastCorrection, -0.12f, -0.05f);
                Assert.InRange(ArmError(player, model, "L"), 0f, 0.5f);
                Assert.InRange(ArmError(player, model, "R"), 0f, 0.5f);
            }
            // Stopped and teleported up a floor, it stands on the player's soles there.
            player.walkVelocity = Vector3.zero;
            player.TeleportPlayer(new Vector3(3f, 2f, 3f));
            Host.Frames(1);
            Assert.InRange(SoleGap(player, model, out _), -1e-4f, 1e-4f);
            Assert.InRange(Bone(model.transform, "WeldariaSole.L").position.y, 2f, 2.02f);
        }

        [Fact]
        public void AlignmentRules()
        {
            var (player, model) = Worn("Weldaria Seashade Pas Seul");
            // The lower sole is the one matched, whichever foot is lifted.
            foreach (var (lifted, leftLower) in new[] { ("L", false), ("R", true) })
            {
                Bone(player, "thigh.L").localRotation = Bone(player, "thigh.R").localRotation = Quaternion.identity;
                Bone(player, "thigh." + lifted).localRotation = Quaternion.Euler(-50f, 0f, 0f);
                Host.Frames(1);
                Assert.InRange(SoleGap(player, model, out bool left), -1e-4f, 1e-4f);
                Assert.Equal(leftLower, left);
            }

            // An arm raised sideways with the elbow bent: both segments point as the player's, the wrist keeps its pose.
            Bone(player, "arm.L_upper").localRotation = Quaternion.Euler(0f, 0f, -80f);
            Bone(player, "arm.L_lower").localRotation = Quaternion.Euler(-60f, 0f, 0f);
            Bone(player, "hand.L").localRotation = Quaternion.Euler(0f, 30f, 0f);
            Host.Frames(2);
            Assert.InRange(ArmError(player, model, "L"), 0f, 0.5f);
            Assert.True(Bone(model.transform, "hand.l").position.x < Bone(model.transform, "upper_arm.l").position.x - 0.3f);
            Assert.InRange(Quaternion.Angle(Bone(model.transform, "hand.l").rotation, Bone(player, "hand.L").rotation), 0f, 0.5f);

            // The left-hip shape: none under a 60 degree bend, half at 82.5, eased to full from 105.
            var body = model.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.name.EndsWith("_BodyFace"));
            int shape = Enumerable.Range(0, body.sharedMesh.blendShapeCount).First(i => body.sharedMesh.GetBlendShapeName(i).EndsWith("WeldariaFit_LeftHip"));
            foreach (var (bend, weight) in new[] { (45f, 0f), (82.5f, 50f), (90f, 74.07f), (120f, 100f), (0f, 0f) })
            {
                Bone(player, "thigh.L").localRotation = Quaternion.Euler(-bend, 0f, 0f);
                Host.Frames(1);
                Assert.Equal(weight, body.GetBlendShapeWeight(shape), 1);
            }
        }

        static readonly float[] BaseHeights = { 1.65f, 1.35f, 1.65f };

        // World height of the camera container, arms and visor above where their base local positions put them.
        static void AssertLift(PlayerControllerB player, float lift)
        {
            var targets = new[] { player.cameraContainerTransform, player.localArmsTransform, player.localVisor };
            for (int i = 0; i < 3; i++)
            {
                var t = targets[i];
                var local = t.localPosition;
                local.y = BaseHeights[i];
                Assert.Equal(lift, t.position.y - t.parent.TransformPoint(local).y, 4);
            }
        }

        [Fact]
        public void CameraStandsHigherForTheWearerOnly()
        {
            var (player, _) = Worn();
            var remote = Host.Wear(GameHost.SpawnPlayer(false), "Weldaria Moonlight Whispers");
            player.walkVelocity = new Vector3(0f, 0f, 1.4f);
            Host.Frames(30);
            AssertLift(player, 0.1f);
            Assert.True(remote.GetComponent<WeldariaBody>().IsActive);
            AssertLift(remote, 0f);

            // A scaled player still gets 0.1 in the world.
            player.transform.localScale = Vector3.one * 2f;
            Host.Frames(3);
            AssertLift(player, 0.1f);
            player.transform.localScale = Vector3.one;

            // Another suit takes the body away and the camera back in that same frame.
            GameHost.PutInSuit(player, "Orange suit");
            Host.Frames(1);
            Assert.Null(player.GetComponent<WeldariaBody>());
            AssertLift(player, 0f);
            Host.Frames(3);
            AssertLift(player, 0f);
        }

        [Fact]
        public void CameraGoesBackWhenTheBodyStops()
        {
            var (player, model) = Worn();
            AssertLift(player, 0.1f);

            // Teleport and respawn run on the unraised transforms; the next frame raises them again.
            player.TeleportPlayer(new Vector3(5f, 2f, 5f));
            AssertLift(player, 0f);
            Host.Frames(1);
            AssertLift(player, 0.1f);
            player.SpawnPlayerAnimation();
            AssertLift(player, 0f);
            Host.Frames(1);
            AssertLift(player, 0.1f);

            // A disabled body, a hidden model or a disabled player stays down until it is back.
            var body = player.GetComponent<WeldariaBody>();
            foreach (Action<bool> set in new Action<bool>[] { on => body.enabled = on, on => model.SetActive(on), on => player.gameObject.SetActive(on) })
            {
                set(false);
                Host.Frames(2);
                AssertLift(player, 0f);
                set(true);
                Host.Frames(2);
                AssertLift(player, 0.1f);
            }

            player.KillPlayer(Vector3.zero);
            AssertLift(player, 0f);
            Host.Frames(5);
            AssertLift(player, 0f);
            // Revived, the wearer stands higher again.
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            Host.Frames(1);
            AssertLift(player, 0.1f);
        }
    }
}
