using System;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using static ZenreVex.Tests.World;
using ZenreVex.Example;

namespace ZenreVex.Tests
{
    public class MotionTests
    {
        static Transform[] Bones(GameObject model, params string[] names) => names.Select(n => Bone(model, n)).ToArray();
        static Quaternion[] Turns(Transform[] bones) => bones.Select(b => b.localRotation).ToArray();
        // The largest turn of the bones away from the given local rotations, in degrees.
        static float Swing(Transform[] bones, Quaternion[] rest) => bones.Select((b, i) => Quaternion.Angle(rest[i], b.localRotation)).Max();
        static (Vector3, Quaternion)[] Pose(GameObject model) => model.GetComponentsInChildren<Transform>().Select(t => (t.localPosition, t.localRotation)).ToArray();


        static void Walk(PlayerControllerB player, int frames, Action each = null)
        {
            player.walkVelocity = new Vector3(0f, 0f, 1.4f);
            player.turnSpeed = 30f;
            for (int i = 0; i < frames; i++) { Host.Frames(1); each?.Invoke(); }
            player.walkVelocity = Vector3.zero;
            player.turnSpeed = 0f;
        }

        // The player dashes sideways back and forth at 30 m/s and spins at 3000°/s: the roughest motion short of a teleport.
        static void Shake(PlayerControllerB player, int frames, Action each = null)
        {
            for (int i = 0; i < frames; i++)
            {
                player.walkVelocity = new Vector3(i % 6 < 3 ? 30f : -30f, 0f, 0f);
                player.turnSpeed = i % 4 < 2 ? 3000f : -3000f;
                Host.Frames(1);
                each?.Invoke();
            }
            player.walkVelocity = Vector3.zero;
            player.turnSpeed = 0f;
        }

        [Fact]
        public void BodySpringsSwayWithTheWalkingBodyAndRestWhenDisabled()
        {
            var (player, model) = Worn("Weldaria Moonlight Whispers");
            var springs = model.GetComponent<WeldariaSecondaryMotion>();
            Assert.Equal(2, springs.BreastSpringCount);
            Assert.Equal(3, springs.ButtSpringCount); // Butt.L, Butt.R and the layout's ButtDeform.L
            var bones = Bones(model, "Breast.L", "Breast.R", "Butt.L", "Butt.R", "ButtDeform.L");
            var walked = new System.Collections.Generic.List<Vector3[]>();
            float breast = 0f, butt = 0f;
            Walk(player, 60, () =>
            {
                walked.Add(bones.Select(b => b.localPosition).ToArray());
                breast = Math.Max(breast, springs.MaxBreastOffset);
                butt = Math.Max(butt, springs.MaxButtOffset);
            });
            Assert.InRange(breast, 0.005f, 0.038f);
            Assert.InRange(butt, 0.005f, 0.022f);

            // Disabling puts every spring bone back at its rest pose; each had swayed from it while walking.
            Walk(player, 5);
            springs.enabled = false;
            for (int i = 0; i < bones.Length; i++)
                Assert.InRange(walked.Max(w => (w[i] - bones[i].localPosition).magnitude), 0.002f, i < 2 ? 0.0381f : 0.0221f);
            // Its next step (the updater's postfix still makes it) starts again from rest.
            Host.Frames(1);
            Assert.InRange(springs.MaxBreastOffset, 0f, 1e-3f);
        }

        [Fact]
        public void ChainMotionSwingsHairClothAndWingsOnTheWalkingBody()
        {
            var (player, model) = Worn("Weldaria Moonlight Whispers");
            var chain = model.GetComponent<WeldariaChainMotion>();
            Assert.Equal(24, chain.DressJointCount);
            Assert.Equal(96, chain.WingJointCount);
            Assert.Equal(6, model.GetComponent<WeldariaClothContacts>().ActiveColliderCount);
            var hair = Bones(model, "Ctr_Hair_01", "Ctr_Hair_02", "Ctr_Hair_03");
            var sleeves = Bones(model, "Skn_L_Sleeve_01", "Skn_R_Cuff_01");
            var skirt = Bones(model, "Skn_B_Skirt_02", "Skn_F_Skirt_02", "Skn_Ori_L_SkirtC_02", "Skn_SkirtTie_05");
            Quaternion[] hairRest = Turns(hair), sleeveRest = Turns(sleeves), skirtRest = Turns(skirt);
            float hairSwing = 0f, sleeveSwing = 0f, dress = 0f, wings = 0f;
            Walk(player, 60, () =>
            {
                hairSwing = Math.Max(hairSwing, Swing(hair, hairRest));
                sleeveSwing = Math.Max(sleeveSwing, Swing(sleeves, sleeveRest));
                dress = Math.Max(dress, chain.MaxDressSwing);
                wings = Math.Max(wings, chain.MaxWingSwing);
            });
            Assert.InRange(hairSwing, 5f, 12.4f);
            Assert.InRange(sleeveSwing, 1f, 5.2f);
            Assert.InRange(dress, 10f, 39f);
            Assert.InRange(wings, 1f, 18f);

            // Disabling returns hair, sleeves and skirt to rest.
            chain.enabled = false;
            Assert.Equal(0f, Swing(hair, hairRest), 3);
            Assert.Equal(0f, Swing(sleeves, sleeveRest), 3);
            Assert.Equal(0f, Swing(skirt, skirtRest), 3);

            // A rig with hair and no skirt keeps its springs from frame to frame, so its hair swings too.
            var rig = new GameObject("Rig");
            var parent = rig.transform;
            foreach (var name in new[] { "root.x", "Ctr_Hair_01", "Ctr_Hair_02" })
            {
                var bone = new GameObject(name).transform;
                bone.SetParent(parent, false);
                (bone.localPosition, parent) = (Vector3.up * 0.1f, bone);
            }
            rig.AddComponent<WeldariaChainMotion>();
            var loose = Bones(rig, "Ctr_Hair_01", "Ctr_Hair_02");
            var looseRest = Turns(loose);
            hairSwing = 0f;
            for (int i = 0; i < 30; i++)
            {
                rig.transform.rotation *= Quaternion.Euler(0f, 5f, 0f);
                Host.Frames(1);
                hairSwing = Math.Max(hairSwing, Swing(loose, looseRest));
            }
            Assert.InRange(hairSwing, 5f, 12.4f);

            // A rig with wings and no bone named as the pelvis takes its own root as the body frame.
            (player, model) = Worn("Weldaria Feathered Murmurs");
            chain = model.GetComponent<WeldariaChainMotion>();
            Bone(model, "root.x").name = "hips";
            chain.ResetReferencePose();
            wings = 0f;
            Walk(player, 60, () => wings = Math.Max(wings, chain.MaxWingSwing));
            Assert.Equal(96, chain.WingJointCount);
            Assert.InRange(wings, 1f, 30f);
        }

        [Fact]
        public void SpringsAndClothKeepTheirLimitsConesPinsAndContacts()
        {
            var (player, model) = Worn("Weldaria Seashade Pas Seul");
            var springs = model.GetComponent<WeldariaSecondaryMotion>();
            var chain = model.GetComponent<WeldariaChainMotion>();
            var contacts = model.GetComponent<WeldariaClothContacts>();
            Assert.Equal(3, chain.PinnedBowJointCount);
            Assert.Equal(6, chain.HemMountedTailCount);
            float scale = model.transform.lossyScale.y;
            var hair = Bones(model, "Ctr_Hair_01", "Ctr_Hair_02", "Ctr_Hair_03");
            var sleeves = Bones(model, "Skn_L_Sleeve_01", "Skn_R_Cuff_01");
            // The bow's knot (ties 1 to 3) and the skirt's waist are pinned at rest.
            var pinned = Bones(model, "Skn_Pas_SwimTie_01", "Skn_Pas_SwimTie_02", "Skn_Pas_SwimTie_03", "Skn_B_Skirt_01");
            Quaternion[] hairRest = Turns(hair), sleeveRest = Turns(sleeves), pinnedRest = Turns(pinned);
            float hairSwing = 0f, sleeveSwing = 0f, butt = 0f, hem = 0f, dress = 0f;
            void Check()
            {
                Assert.InRange(springs.MaxBreastOffset, 0f, 0.038f * scale + 1e-5f);
                Assert.InRange(springs.MaxButtOffset, 0f, 0.022f * scale + 1e-5f);
                Assert.InRange(springs.MaxBreastAngle, 0f, 10.5f);
                Assert.InRange(springs.MaxButtAngle, 0f, 7f);
                // Hair and sleeve turns are Euler offsets clamped to 12° and 5°; composed, their turn is a little larger.
                hairSwing = Math.Max(hairSwing, Swing(hair, hairRest));
                sleeveSwing = Math.Max(sleeveSwing, Swing(sleeves, sleeveRest));
                Assert.InRange(hairSwing, 0f, 12f * 1.03f);
                Assert.InRange(sleeveSwing, 0f, 5f * 1.03f);
                Assert.Equal(0f, Swing(pinned, pinnedRest), 3);
                // Widest cones on this model: the swim skirt's 32°, a short ribbon's 30°, a hem-mounted tail's 8°.
                Assert.InRange(chain.MaxDressSwing, 0f, 32.001f);
                Assert.InRange(chain.MaxRibbonTotalSwing, 0f, 30.001f);
                Assert.InRange(chain.MaxHemMountedTailSwing, 0f, 8.001f);
                butt = Math.Max(butt, springs.MaxButtOffset);
                hem = Math.Max(hem, chain.MaxHemMountedTailSwing);
                dress = Math.Max(dress, chain.MaxDressSwing);
            }
            Walk(player, 60, Check);
            Shake(player, 40, Check);
            // The motion reached the limits it is held to.
            Assert.True(hairSwing > 11.5f && sleeveSwing > 4.5f && butt > 0.0219f * scale && hem > 7.9f && dress > 31.9f);

            // Standing, the tips of the swinging cloth are pushed off the body's capsules; the authored (disabled) pose has some inside.
            Host.Frames(60);
            var tips = model.GetComponentsInChildren<Transform>().Where(t => t.parent && IsCloth(t.parent) && !pinned.Contains(t.parent)
                && (IsCloth(t) || t.name.StartsWith("_cloth_tip_"))).ToArray();
            Assert.InRange(tips.Max(t => contacts.PointPenetration(t.position)), 0f, 2e-4f);
            chain.enabled = false;
            Assert.InRange(tips.Max(t => contacts.PointPenetration(t.position)), 0.005f, 1f);
            // A point beside the body, with the body ahead of it but out of its path, is not pushed.
            var clear = contacts.ContactOrigin + (contacts.BodyRight * 0.3f - contacts.BodyForward * 0.5f) * contacts.ModelScale;
            Assert.Equal(clear, contacts.ProjectPoint(clear, contacts.BodyForward));
        }

        static bool IsCloth(Transform t) => t.name.StartsWith("Skn_") && (t.name.Contains("Skirt") || t.name.Contains("SwimTie"));

        [Fact]
        public void MotionStepsOncePerFrameAndReseedsAfterTeleportOrLongFrame()
        {
            var (player, model) = Worn("Weldaria Feathered Murmurs");
            var springs = model.GetComponent<WeldariaSecondaryMotion>();
            var chain = model.GetComponent<WeldariaChainMotion>();
            var hair = Bones(model, "Ctr_Hair_01", "Ctr_Hair_02", "Ctr_Hair_03");
            var hairRest = Turns(hair);
            float restingDress = chain.MaxDressSwing;
            (float, float, float, float) Peaks() => (springs.MaxBreastOffset, springs.MaxButtOffset, chain.MaxDressSwing, chain.MaxWingSwing);

            // Further steps in a frame (the updater's postfix and LateUpdate already make two) only put back the frame's pose.
            Shake(player, 20);
            var pose = Pose(model);
            var peaks = Peaks();
            Bone(model, "Breast.L").localPosition = Vector3.zero;
            Bone(model, "Butt.R").localRotation = Quaternion.Euler(30f, 0f, 0f);
            Bone(model, "Ctr_Hair_02").localRotation = Quaternion.Euler(30f, 0f, 0f);
            Bone(model, "Skn_B_Skirt_03").localRotation = Quaternion.Euler(30f, 0f, 0f);
            Bone(model, "Skn_L_WingA_02_1").localRotation = Quaternion.Euler(30f, 0f, 0f);
            springs.Step(); springs.StepFull(0.05f); chain.Step(); chain.Step();
            Assert.Equal(pose, Pose(model));
            Assert.Equal(peaks, Peaks());

            // A teleport restarts every spring from rest instead of whipping it across the gap.
            Shake(player, 20);
            Assert.True(springs.MaxBreastOffset > 0.02f && chain.MaxWingSwing > 5f && chain.MaxDressSwing > 20f);
            player.TeleportPlayer(player.transform.position + new Vector3(40f, 0f, 0f));
            Host.Frames(1);
            Assert.InRange(springs.MaxBreastOffset, 0f, 1e-3f);
            Assert.InRange(springs.MaxButtOffset, 0f, 1e-3f);
            Assert.Equal(0f, Swing(hair, hairRest), 3);
            Assert.Equal(restingDress, chain.MaxDressSwing, 0.5f);

            // So does a frame longer than 0.15 s for the body springs, the skirt and the original wing physics.
            Shake(player, 20);
            Host.Frames(1, 0.2f);
            Assert.InRange(springs.MaxBreastOffset, 0f, 1e-3f);
            Assert.InRange(springs.MaxButtOffset, 0f, 1e-3f);
            Assert.Equal(0f, chain.MaxWingSwing);
            Assert.Equal(restingDress, chain.MaxDressSwing, 0.5f);
        }

        [Fact]
        public void WingsRunByLayoutAndKeepTheirRestPositions()
        {
            Host.Start(Host.TempRoot());
            Host.StartSession();
            var player = GameHost.SpawnPlayer(true);
            foreach (var (suit, legacy) in new[] { ("Weldaria Moonlight Whispers", true), ("Weldaria Seashade Pas Seul", true), ("Weldaria Feathered Murmurs", false) })
            {
                Host.Wear(player, suit);
                Host.Frames(2);
                var model = player.GetComponent<WeldariaBody>().replacementModel;
                var chain = model.GetComponent<WeldariaChainMotion>();
                var original = model.GetComponent<WeldariaOriginalWingPhysics>();
                var rest = model.GetComponent<WeldariaWingRestPose>();
                Assert.Equal(legacy, (bool)model.GetComponent<WeldariaLegacyWingMotion>());
                Assert.Equal(!legacy, (bool)original);
                var (bones, positions) = (rest.Bones, rest.Positions);
                Assert.Equal(96, chain.WingJointCount);
                float swing = 0f;
                Shake(player, 30, () =>
                {
                    Assert.True(bones.Select((b, i) => b.localPosition == positions[i]).All(kept => kept));
                    swing = Math.Max(swing, chain.MaxWingSwing);
                    if (!legacy) Assert.True(original.Finite && original.MaxLimitErrorDegrees < 0.01f);
                });
                Assert.InRange(swing, 1f, legacy ? 18f : 30f);
                // The data's ninth joint has no second body, so it links nothing.
                if (!legacy) Assert.Equal((9, 8), (original.BodyCount, original.JointCount));

                // A wing bone that something else moved goes back to its rest position within the frame.
                bones[5].localPosition += new Vector3(0.1f, 0.1f, 0.1f);
                Host.Frames(1);
                Assert.True(positions[5] == bones[5].localPosition);

                // A teleport puts the wings back at rest instead of swinging them across the gap.
                Shake(player, 10);
                player.TeleportPlayer(player.transform.position + new Vector3(40f, 0f, 0f));
                Host.Frames(1);
                Assert.Equal(0f, chain.MaxWingSwing);
            }
        }
    }
}