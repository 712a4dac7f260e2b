/*
 * Tests how suits are added to the round's unlockable list and how wearing them swaps the player's
 * body. Round edits the list before the round's Start runs. The list tests check that each missing
 * suit is appended with its own material copied from a template suit, that names already present
 * in any casing are skipped, and that an error is logged when no template is usable. The wearing
 * tests use Worn to check that the replacement body is active and has every script bound to the
 * player. They also check that only the local player's camera, arms and visor are raised, and that
 * the lift is undone on leaving the suits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using Xunit;
using ZenreVex.Example;

namespace ZenreVex.Tests
{
    public class SuitTests
    {
        /// <summary>
        /// These are in the order the added suits follow the base suits in a new list, and the list
        /// tests compare against that order.
        /// </summary>
        static readonly string[] Weldaria = { "Weldaria Feathered Murmurs", "Weldaria Moonlight Whispers", "Weldaria Seashade Pas Seul" };

        // The round's own suits edited before its Start runs (the prefixes of More_Suits and the plug-in).
        static List<UnlockableItem> Round(Action<List<UnlockableItem>> edit)
        {
            Host.Start(Host.TempRoot());
            var suits = GameHost.CreateRound().unlockablesList.unlockables;
            edit(suits);
            // Two frames let the round's Start, and its suit-list prefix, run on the edited list
            // before the list is returned.
            Host.Frames(2);
            return suits;
        }

        [Fact]
        public void SuitListFillsPlaceholderSlotsThenAppends()
        {
            Host.Start(Host.TempRoot());
            var suits = Host.StartSession().unlockablesList.unlockables;

            // Expects the three base suits first and the added suits after them, in this array's
            // order.
            Assert.Equal(new[] { "Orange suit", "Green suit", "Hazard suit" }.Concat(Weldaria), suits.Select(s => s.unlockableName));
            Assert.DoesNotContain(suits, s => s.unlockableType == 753);
            // Each added suit is unlocked and has its own material named after it, with a main
            // texture two pixels wide. The base suit used as the template keeps its own material
            // name.
            foreach (var suit in suits.Skip(3))
            {
                Assert.True(suit.alreadyUnlocked && suit.hasBeenUnlockedByPlayer);
                Assert.Equal(suit.unlockableName + " suit material", suit.suitMaterial.name);
                Assert.Equal(2, suit.suitMaterial.mainTexture.width);
            }
            Assert.NotSame(suits[3].suitMaterial, suits[4].suitMaterial);
            Assert.Equal("Orange suit material", suits[0].suitMaterial.name);
            Assert.Contains(Logger.Lines, l => l.EndsWith("[ZZZ Weldaria] Suit list ready: three Weldaria suits available; added 3 missing variants."));
        }

        [Fact]
        public void SuitListKeepsCasedSuitsAndNeedsAnUnlockedTemplate()
        {
            // A suit listed in another casing is not added again; the template is the first unlocked suit.
            var suits = Round(list =>
            {
                list[0].alreadyUnlocked = false;
                // This entry matches an added suit's name in upper case. It stays in the list, and
                // the suit is not added again, so only two remain to add.
                list.Add(new UnlockableItem { unlockableName = "WELDARIA moonlight whispers", suitMaterial = new Material(list[2].suitMaterial), alreadyUnlocked = true });
            });
            Assert.Equal(new[] { "Orange suit", "Green suit", "Hazard suit", "WELDARIA moonlight whispers", Weldaria[0], Weldaria[2] },
                suits.Select(s => s.unlockableName));
            Assert.Equal(suits[1].suitMaterial.GetColor("_BaseColor"), suits[4].suitMaterial.GetColor("_BaseColor"));
            Assert.Contains(Logger.Lines, l => l.EndsWith("added 2 missing variants."));

            // No unlocked suit with a material outside the placeholder slots: the error is logged, nothing added.
            suits = Round(list =>
            {
                // Every base suit is locked, leaving only a suit with no material and an item of
                // type 753 unlocked. Neither is taken as the template, so the plug-in logs an
                // InvalidOperationException and adds nothing.
                foreach (var s in list) s.alreadyUnlocked = false;
                list.Add(new UnlockableItem { unlockableName = "Bare suit", alreadyUnlocked = true });
                list.Add(new UnlockableItem { unlockableName = "Placeholder", unlockableType = 753, suitMaterial = new Material(list[0].suitMaterial), alreadyUnlocked = true });
            });
            Assert.DoesNotContain(suits, s => s.unlockableName.StartsWith("Weldaria"));
            Assert.Contains(Logger.Lines, l => l.StartsWith("[Error  : Unity Log] [ZZZ Weldaria] Could not add suits to the game list: System.InvalidOperationException: The default unlocked suit material is unavailable."));
            Assert.DoesNotContain(Logger.Lines, l => l.Contains("Suit list ready"));
        }

        /// <summary>
        /// Every worn model must carry these components. Worn checks each one by type and gives the
        /// type's name when one is missing.
        /// </summary>
        static readonly Type[] Scripts =
        {
            typeof(WeldariaTransparentCamera), typeof(WeldariaToonFrame), typeof(WeldariaVeil), typeof(WeldariaHeadTracking),
            typeof(WeldariaFace), typeof(WeldariaSecondaryMotion), typeof(WeldariaChainMotion), typeof(WeldariaGarmentFit),
            typeof(WeldariaInkOutline), typeof(WeldariaRuntimeMotionAudit),
        };

        /// <summary>
        /// Used for both local and remote players, so it checks nothing about height. It requires
        /// the body of type T to be active, the player's own model to be disabled, and the veil,
        /// head tracking and face components to point at this same player.
        /// </summary>
        static GameObject Worn<T>(PlayerControllerB player) where T : WeldariaBody
        {
            var body = player.GetComponent<T>();
            Assert.True(body && body.IsActive);
            Assert.False(player.thisPlayerModel.enabled);
            foreach (var type in Scripts) Assert.True(body.replacementModel.GetComponent(type), type.Name);
            // The render audit removes itself once it has logged.
            Assert.True(body.replacementModel.GetComponent<WeldariaRenderDiagnostics>() ||
                Logger.Lines.Any(l => l.EndsWith("WELDARIA RENDER AUDIT " + body.replacementModel.name)));
            Assert.Same(player, body.replacementModel.GetComponent<WeldariaVeil>().Player);
            Assert.Same(player, body.replacementModel.GetComponent<WeldariaHeadTracking>().Player);
            Assert.Same(player, body.replacementModel.GetComponent<WeldariaFace>().Player);
            return body.replacementModel;
        }

        // Camera container, arms and visor heights above the player (1.65, 1.35, 1.65 unraised).
        static float[] Heights(PlayerControllerB p) =>
            new[] { p.cameraContainerTransform, p.localArmsTransform, p.localVisor }.Select(t => (float)Math.Round(t.position.y - p.transform.position.y, 4)).ToArray();

        [Fact]
        public void WearingASuitGivesTheModelAndAnotherSuitTakesItAway()
        {
            Host.Start(Host.TempRoot());
            Host.StartSession();
            var local = Host.Wear(GameHost.SpawnPlayer(true), "Weldaria Moonlight Whispers");

            var model = Worn<MoonlightWhispers>(local);
            Assert.Equal("Weldaria_MoonlightWhispers(Clone)", model.name);
            Assert.NotNull(model.GetComponent<WeldariaHeightBinding>());
            // Wearing the suit lifts all three heights by 0.1, so 1.65, 1.35 and 1.65 become 1.75,
            // 1.45 and 1.75.
            Assert.Equal(new[] { 1.75f, 1.45f, 1.75f }, Heights(local));

            Host.Wear(local, "Green suit");
            Host.Frames(2);
            // A base suit removes the replacement component and destroys the model, which Unity's
            // bool conversion reports as false. The player's own model shows again and the heights
            // go back to the unraised values.
            Assert.Null(local.GetComponent<BodyReplacementBase>());
            Assert.False(model);
            Assert.True(local.thisPlayerModel.enabled);
            Assert.Equal(new[] { 1.65f, 1.35f, 1.65f }, Heights(local));
        }

        [Fact]
        public void SwitchingWeldariaSuitsAndRemotePlayers()
        {
            Host.Start(Host.TempRoot());
            Host.StartSession();
            var local = Host.Wear(GameHost.SpawnPlayer(true), "Weldaria Moonlight Whispers");
            var remote = Host.Wear(GameHost.SpawnPlayer(false), "Weldaria Seashade Pas Seul");
            var first = Worn<MoonlightWhispers>(local);

            // One Weldaria suit for another: the old model goes, the new one has every script, the lift is not doubled.
            Host.Wear(local, "weldaria feathered murmurs");
            // The suit is given in lower case here, so wearing a suit matches its name regardless
            // of casing.
            Host.Frames(3);
            Assert.False(first);
            Assert.Null(local.GetComponent<MoonlightWhispers>());
            Assert.NotNull(Worn<FeatheredMurmurs>(local).GetComponent<WeldariaHeightBinding>());
            // The heights are 1.75, not 1.85, so the lift does not add up across a switch between
            // these suits.
            Assert.Equal(new[] { 1.75f, 1.45f, 1.75f }, Heights(local));

            // A remote player's body has its scripts but no height binding: its first-person view is not ours.
            var remoteModel = Worn<SeashadePasSeul>(remote);
            // The remote player has no height binding on its model and no height component on
            // itself. Its heights stay at the unraised values.
            Assert.Null(remoteModel.GetComponent<WeldariaHeightBinding>());
            Assert.Null(remote.GetComponent<WeldariaPlayerHeight>());
            Assert.Equal(new[] { 1.65f, 1.35f, 1.65f }, Heights(remote));
        }
    }
}
