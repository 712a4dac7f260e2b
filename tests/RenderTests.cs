/*
 * Tests for how the outfit is prepared for rendering and how its render hooks behave. Most tests
 * wear the suit on a spawned player through the shared world helpers and inspect the worn model.
 * Others load the bundle's prefab directly, reading the plugin's private static Bundle field by
 * reflection, and call the preparation steps on it again. Helpers look up components and materials
 * by exact name, including inactive children. Several checks depend on order: hooks are watched
 * through RenderPipelineManager while frames run, and audit lines are read from Logger.Lines
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using static ZenreVex.Tests.World;
using ZenreVex.Example;
using F = UnityEngine.Rendering.HighDefinition.FrameSettingsField;
using Object = UnityEngine.Object;

namespace ZenreVex.Tests
{
    public class RenderTests
    {
        /// <summary>
        /// Name prefix of the Moonlight Whispers renderers and materials; R and several material
        /// lookups prepend it.
        /// </summary>
        const string MW = "MoonlightWhispers_";


        /// <summary>
        /// Loads the prefab asset itself rather than a worn copy, e.g. Prefab("SeashadePasSeul")
        /// loads "Weldaria_SeashadePasSeul".
        /// </summary>
        static GameObject Prefab(string name) => ((AssetBundle)typeof(Plugin)
            .GetField("Bundle", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).LoadAsset<GameObject>("Weldaria_" + name);
        /// <summary>
        /// Searches inactive children too and takes the first exact name match; First throws if
        /// nothing matches, which fails the test.
        /// </summary>
        static T Find<T>(GameObject model, string name) where T : Component => model.GetComponentsInChildren<T>(true).First(c => c.name == name);
        static SkinnedMeshRenderer R(GameObject model, string name) => Find<SkinnedMeshRenderer>(model, MW + name);
        /// <summary>
        /// Returns a shared material, so a change to it reaches every renderer that uses it, the
        /// worn copy included.
        /// </summary>
        static Material Mat(GameObject model, string name) =>
            model.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).First(m => m.name == name);
        /// <summary>
        /// Vectors count as equal within 1 mm; the message prints both vectors.
        /// </summary>
        static void Near(Vector3 a, Vector3 b) => Assert.True((a - b).magnitude < 1e-3f, a + " vs " + b);

        [Fact]
        public void OutfitIsPreparedAtLoad()
        {
            var (player, model) = Worn();
            // Material states: alpha-textured transparent blends, no depth or shadows; cutout, opaque; forward only.
            var lace = Mat(model, MW + "Lace_01");
            // Queue 3000 is Unity's transparent queue; blend factors 5, 10 and 1 are BlendMode
            // SrcAlpha, OneMinusSrcAlpha and One, so colour is alpha-blended and alpha is
            // premultiplied over.
            Assert.Equal((3000, 0f, 0f, 5f, 10f, 1f, 10f), (lace.renderQueue, lace.GetFloat("_ZWrite"), lace.GetFloat("_TransparentZWrite"),
                lace.GetFloat("_SrcBlend"), lace.GetFloat("_DstBlend"), lace.GetFloat("_AlphaSrcBlend"), lace.GetFloat("_AlphaDstBlend")));
            Assert.True(lace.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT") && !lace.GetShaderPassEnabled("ShadowCaster") && !lace.GetShaderPassEnabled("GBuffer"));
            // 2450 is the alpha-test queue, for cutout materials.
            Assert.Equal(2450, Mat(model, MW + "Dress_01").renderQueue);
            var opaque = Mat(model, MW + "Body_01");
            // Opaque materials stay in queue 2000 and cast shadows, but have their GBuffer pass
            // off, so they draw forward only.
            Assert.True(opaque.renderQueue == 2000 && !opaque.GetShaderPassEnabled("GBuffer") && opaque.GetShaderPassEnabled("ShadowCaster"));
            var seashade = Prefab("SeashadePasSeul");
            var sheer = Mat(seashade, "SeashadePasSeul_Lace_01");
            Assert.Equal((3000, 1f, .66f), (sheer.renderQueue, sheer.GetFloat("_FlorenceSheer"), sheer.GetFloat("_FlorenceSheerOpacity")));
            // Its surface is transparent, but without texture alpha it is kept in the opaque
            // queue.
            Assert.Equal(2000, Mat(seashade, "SeashadePasSeul_Dress_01").renderQueue); // transparent surface, no texture alpha

            // Skin seams: duplicated skin vertices share one normal, on a copied mesh, with the marker.
            var face = R(model, "BodyFace").sharedMesh;
            Assert.EndsWith("_JoinedSkinNormals", face.name);
            var (v, n) = (face.vertices, face.normals);
            // Groups vertex indices by exact position; a group of more than one is a seam, and
            // every vertex in it must carry the same normal.
            var seams = Enumerable.Range(0, v.Length).GroupBy(i => v[i]).Where(g => g.Count() > 1).ToList();
            Assert.NotEmpty(seams);
            Assert.All(seams, g => Assert.Single(g.Select(i => n[i]).Distinct()));
            // The marker child on the root is what a second pass would find.
            Assert.NotNull(model.transform.Find("_ZZZSkinNormalsJoined"));

            // Stocking edge: both layers get their corrected atlas on every texture slot they have.
            var legs = R(model, "Legs").sharedMaterials;
            var stocking = (Texture2D)legs[0].GetTexture("_MainTex");
            Assert.Equal((MW + "Stocking_SkinEdgeCorrected", MW + "StockingSkin_SkinEdgeCorrected"), (stocking.name, legs[1].GetTexture("_MainTex").name));
            // The same texture object must fill both _MainTex and _BaseColorMap, not a copy.
            Assert.Same(stocking, legs[0].GetTexture("_BaseColorMap"));
            // Not readable means the corrected atlas keeps no CPU copy.
            Assert.Equal((2048, false, TextureWrapMode.Clamp, 4), (stocking.width, stocking.isReadable, stocking.wrapMode, stocking.anisoLevel));

            // Reference wings: the main chains end on the fixed curves; the headpiece takes the wing palette.
            var prefab = Prefab("MoonlightWhispers");
            // These are world positions on the prefab, so they test the reshape and not the worn
            // copy's placement.
            Near(new Vector3(.018f, .934f, -.155f), Find<Transform>(prefab, "Skn_R_WingA_01_1").position);
            Near(new Vector3(-.326f, .98f, .11f), Find<Transform>(prefab, "Skn_L_WingA_03_3").position);
            // Both colour properties of the headpiece must match the wings.
            Assert.All(new[] { "_BaseColor", "_Color" }, c => Assert.Equal(Mat(model, MW + "Wings_01").GetColor(c), Mat(model, MW + "Headpiece_01").GetColor(c)));
            // The rest capture holds the reshaped pose of the 96 wing bones, in the worn copy.
            var rest = model.GetComponent<WeldariaWingRestPose>();
            // Counting only bones under the worn root proves the capture points at the copy's
            // bones, not the prefab's.
            Assert.Equal(96, rest.Bones.Count(b => b.IsChildOf(model.transform)));
            // Bones and Positions pair by index; each position is compared with the prefab bone of
            // the same name.
            for (int i = 0; i < 96; i++) Near(Find<Transform>(prefab, rest.Bones[i].name).localPosition, rest.Positions[i]);

            // Scale: the model stands HeightCm tall from sole to face top; rootScale follows; the worn copy takes it.
            var layout = prefab.GetComponent<WeldariaMotionLayout>();
            var unit = R(prefab, "BodyFace");
            // Height runs from the world top of the face mesh bounds down to the left sole bone.
            float height = unit.transform.TransformPoint(unit.sharedMesh.bounds.max).y - Find<Transform>(prefab, "WeldariaSole.L").position.y;
            // E.g. HeightCm 160 and a measured height of 2 give a scale of 0.8, since 1.6 = 0.8 ×
            // 2.
            Assert.Equal(layout.HeightCm / 100f, layout.WorldLocalScale.x * height, 4);
            Assert.Equal(layout.WorldLocalScale, prefab.GetComponent<ModelReplacement.AvatarBodyUpdater.OffsetBuilder>().rootScale);
            Assert.Equal(layout.WorldLocalScale, model.transform.localScale);
        }

        [Fact]
        public void PreparationRunsOncePerModel()
        {
            Host.Start(Host.TempRoot());
            var prefab = Prefab("MoonlightWhispers");
            var mesh = R(prefab, "BodyFace").sharedMesh;
            // On an already prepared prefab, Apply returns 0, keeps the same mesh object and adds
            // no second marker.
            Assert.Equal(0, WeldariaSkinSeams.Apply(prefab));
            Assert.Same(mesh, R(prefab, "BodyFace").sharedMesh);
            Assert.Single(prefab.GetComponentsInChildren<Transform>(true), t => t.name == "_ZZZSkinNormalsJoined");

            // A second reshape moves nothing, captures nothing and leaves the headpiece palette as it was.
            var positions = prefab.GetComponent<WeldariaWingRestPose>().Positions;
            var wing = Find<Transform>(prefab, "Skn_R_WingA_02_2");
            var head = Mat(prefab, MW + "Headpiece_01");
            var (at, colour) = (wing.localPosition, head.GetColor("_BaseColor"));
            // The wings are turned red so that copying the palette again would change the
            // headpiece and fail the next check.
            Mat(prefab, MW + "Wings_01").SetColor("_BaseColor", new Color(1f, 0f, 0f, 1f));
            WeldariaReferenceWings.Apply(prefab);
            Assert.Equal((at, colour), (wing.localPosition, head.GetColor("_BaseColor")));
            // The same array instance shows that no new capture replaced it.
            Assert.Same(positions, prefab.GetComponent<WeldariaWingRestPose>().Positions);

            // The scale is measured in the root's own space: again, or on a scaled copy, the same value.
            var layout = prefab.GetComponent<WeldariaMotionLayout>();
            var scale = layout.WorldLocalScale;
            WeldariaHeightScale.Prepare(prefab);
            Assert.Equal(scale, layout.WorldLocalScale);
            // The copy is scaled ×3 and HeightCm is doubled, and the result must be exactly twice
            // the old scale. A measurement in world space would have given 2/3 of it.
            var copy = Object.Instantiate(prefab);
            copy.transform.localScale = Vector3.one * 3f;
            copy.GetComponent<WeldariaMotionLayout>().HeightCm *= 2f;
            WeldariaMotionLayout.ApplyWorldScale(copy);
            Near(scale * 2f, copy.GetComponent<WeldariaMotionLayout>().WorldLocalScale);
            Near(scale * 2f, copy.transform.localScale);
        }

        [Fact]
        public void StockingEdgePatchChecks()
        {
            var (player, model) = Worn();
            var prefab = Prefab("MoonlightWhispers");
            var corrected = R(model, "Legs").sharedMaterials[0].GetTexture("_MainTex");
            // A copy reuses the atlases already built; other models are left alone; a copy missing a layer throws.
            WeldariaStockingEdge.Apply(Object.Instantiate(prefab));
            Assert.Same(corrected, R(model, "Legs").sharedMaterials[0].GetTexture("_MainTex"));
            // A model without the stocking layers passes through without an exception.
            WeldariaStockingEdge.Apply(Prefab("FeatheredMurmurs"));
            var copy = Object.Instantiate(prefab);
            // Dropping the second material leaves one layer, which must throw.
            R(copy, "Legs").sharedMaterials = new[] { R(copy, "Legs").sharedMaterials[0] };
            Assert.Equal("Expected the two black stocking edge layers",
                Assert.Throws<InvalidOperationException>(() => WeldariaStockingEdge.Apply(copy)).Message);

            // Apply hands the embedded patch to Correct, which checks it; bad patches go through Correct itself.
            var correct = typeof(WeldariaStockingEdge).GetMethod("Correct", BindingFlags.NonPublic | BindingFlags.Static);
            object Run(byte[] patch) => correct.Invoke(null, new object[] { "MoonlightStockingSource.png", patch, corrected, false });
            // Layout: the header characters (one byte each for ASCII), then ints for width, height
            // 2048 and record count, then per record an int index and three bytes. E.g. two
            // records make 4 + 12 + 2 × 7 = 30 bytes.
            byte[] Patch(string header, int width, int count, params int[] indices)
            {
                var memory = new MemoryStream();
                var w = new BinaryWriter(memory);
                w.Write(header.ToCharArray());
                w.Write(width); w.Write(2048); w.Write(count);
                foreach (int index in indices) { w.Write(index); w.Write(new byte[] { 1, 2, 3 }); }
                return memory.ToArray();
            }
            // Indices 0 and 2048 × 2048 − 1, the first and last pixel, are both accepted.
            Assert.Equal(corrected.name + "_SkinEdgeCorrected", ((Texture)Run(Patch("RSE1", 2048, 2, 0, 2048 * 2048 - 1))).name);
            // Invoke wraps the thrown exception in TargetInvocationException; the inner one
            // carries the check's message.
            string Fails(byte[] patch) => Assert.Throws<TargetInvocationException>(() => Run(patch)).InnerException.Message;
            Assert.Equal("Invalid stocking patch header", Fails(Patch("RSE2", 2048, 1, 0)));
            Assert.Equal("Invalid stocking patch dimensions", Fails(Patch("RSE1", 1024, 1, 0)));
            // Count says 2 but one record is written, so the data is 23 bytes instead of 30.
            Assert.Equal("Invalid stocking patch dimensions", Fails(Patch("RSE1", 2048, 2, 0))); // size: one record short
            // 2048 × 2048 is one past the last pixel.
            Assert.Equal("Stocking patch index out of bounds", Fails(Patch("RSE1", 2048, 1, 2048 * 2048)));
        }

        [Fact]
        public void InkCopiesFollowTheirSources()
        {
            var (player, model) = Worn();
            // Eligible renderers get one ink child; eyes, veil and sheer, with no eligible opaque submesh, get none.
            foreach (var name in new[] { "BodyFace", "Wings", "Headpiece", "Dress", "Legs" })
                Assert.Single(R(model, name).transform.Cast<Transform>(), t => t.name == "ZZZ Ink");
            foreach (var name in new[] { "Eyes", "Veil", "Sheer_28" })
                Assert.Null(R(model, name).transform.Find("ZZZ Ink"));
            var source = R(model, "Legs");
            var ink = source.transform.Find("ZZZ Ink").GetComponent<SkinnedMeshRenderer>();
            Assert.Equal(2, ink.sharedMaterials.Length); // two atlases, two ink materials
            // Queue 2499 draws just before 2500; a cull mode of 1 is CullMode.Front, so only back
            // faces draw.
            Assert.All(ink.sharedMaterials, m => Assert.True(m.name == "ZZZ Black Outline" && m.renderQueue == 2499 && m.GetFloat("_CullMode") == 1f));
            var face = R(model, "BodyFace");
            var faceInk = face.transform.Find("ZZZ Ink").GetComponent<SkinnedMeshRenderer>();
            // Body and face share one atlas, so the ink mesh merges them into a single submesh.
            Assert.Equal(1, faceInk.sharedMesh.subMeshCount); // body and skin face share an atlas

            // The ink follows its source's blend shapes, property block, layer, visibility and mesh.
            var outline = model.GetComponent<WeldariaInkOutline>();
            face.SetBlendShapeWeight(3, 55f);
            var block = new MaterialPropertyBlock();
            block.SetFloat("_Probe", 3f);
            source.SetPropertyBlock(block);
            source.gameObject.layer = 9;
            source.forceRenderingOff = true;
            // One Step copies the blend shape weight, property block, layer and forceRenderingOff.
            // The ink stays enabled, because forceRenderingOff is copied rather than turned into
            // disabling.
            outline.Step();
            ink.GetPropertyBlock(block);
            Assert.Equal((55f, 3f, 9, true, true), (faceInk.GetBlendShapeWeight(3), block.GetFloat("_Probe"), ink.gameObject.layer, ink.forceRenderingOff, ink.enabled));
            (source.shadowCastingMode, source.enabled) = (ShadowCastingMode.ShadowsOnly, true);
            outline.Step();
            Assert.False(ink.enabled);
            (source.shadowCastingMode, source.enabled) = (ShadowCastingMode.On, false);
            outline.Step();
            Assert.False(ink.enabled);
            source.enabled = true;
            var old = ink.sharedMesh;
            // A new mesh instance makes the next Step build a new silhouette, named after the
            // source mesh.
            source.sharedMesh = Object.Instantiate(source.sharedMesh);
            outline.Step();
            Assert.Equal((true, source.sharedMesh.name + "_InkSilhouette"), (ink.enabled, ink.sharedMesh.name));
            Host.Frames(1);
            // After a frame the old silhouette is destroyed, so Unity's bool check on it is false.
            Assert.False(old); // the replaced silhouette is released
            // A source whose mesh is taken away hides its ink and releases the silhouette.
            old = ink.sharedMesh;
            source.sharedMesh = null;
            Host.Frames(1);
            Assert.False(ink.enabled || old);
            outline.enabled = false;
            Assert.False(ink.enabled);

            // A sheer renderer is skipped even when its materials are eligible.
            var root = new GameObject("ink");
            foreach (var name in new[] { "Cape", "Cape_Sheer_01" })
            {
                var r = new GameObject(name).AddComponent<SkinnedMeshRenderer>();
                r.transform.SetParent(root.transform, false);
                (r.sharedMesh, r.sharedMaterials) = (face.sharedMesh, face.sharedMaterials);
            }
            root.AddComponent<WeldariaInkOutline>();
            Assert.NotNull(root.transform.Find("Cape/ZZZ Ink"));
            Assert.Null(root.transform.Find("Cape_Sheer_01/ZZZ Ink"));
        }

        [Fact]
        public void RenderHooksAndAudits()
        {
            var (player, model) = Worn();
            Host.Frames(185);
            // The toon face frame reaches the body's property block each frame, beside what else is there.
            var face = R(model, "BodyFace");
            var block = new MaterialPropertyBlock();
            face.GetPropertyBlock(block);
            // The extra value shows that the hook merges into the existing block and keeps what is
            // there.
            block.SetFloat("_Keep", 2f);
            face.SetPropertyBlock(block);
            // Moving the player makes the face frame's new position show up in the block only if
            // it is written each frame.
            player.transform.position = new Vector3(3f, 0f, 1f);
            Host.Frames(1);
            face.GetPropertyBlock(block);
            var frame = Find<Transform>(model, "ZZZ_FaceFrame");
            Assert.True(frame.position.x > 2.9f);
            Near(frame.position, block.GetVector("_ZZZFaceCenter"));
            Near(frame.forward, block.GetVector("_ZZZFaceForward"));
            // The half width is the distance from the frame to the ZZZ_FaceWidth marker.
            Assert.Equal(Vector3.Distance(frame.position, Find<Transform>(model, "ZZZ_FaceWidth").position), block.GetFloat("_ZZZFaceHalfWidth"), 5);
            Assert.Equal((1f, 2f), (block.GetFloat("_ZZZFaceFrameValid"), block.GetFloat("_Keep")));

            // The game camera renders with transparent objects and the prepass forced on, and is put back after.
            var data = player.gameplayCamera.GetComponent<HDAdditionalCameraData>();
            // Both fields are switched off first, so forcing them on during the render can be
            // seen.
            data.renderingPathCustomFrameSettings.SetEnabled(F.TransparentObjects, false);
            data.renderingPathCustomFrameSettings.SetEnabled(F.TransparentPrepass, false);
            // Five booleans: customRenderingSettings, then the enabled value and the override mask
            // bit for each of the two fields.
            string State() => string.Join(" ", new[] { data.customRenderingSettings }.Concat(new[] { F.TransparentObjects, F.TransparentPrepass }
                .SelectMany(f => new[] { data.renderingPathCustomFrameSettings.IsEnabled(f), data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)f] })));
            var seen = new List<string>();
            // Records the camera state as each camera starts rendering.
            Action<ScriptableRenderContext, Camera> watch = (c, camera) => seen.Add(State());
            RenderPipelineManager.beginCameraRendering += watch;
            try
            {
                Host.Frames(1);
                // Outside the render the settings are back to what the test set.
                Assert.Equal("False False False False False", State());
                // Another suit removes the last body: the hooks go and the camera renders as it is.
                GameHost.PutInSuit(player, StartOfRound.Instance.unlockablesList.unlockables[0].unlockableName);
                Host.Frames(3);
            }
            finally { RenderPipelineManager.beginCameraRendering -= watch; }
            // The first render ran with everything forced on, and the last ran with the settings
            // as they were.
            Assert.Equal(("True True True True True", "False False False False False"), (seen[0], seen[^1]));
            Assert.False(model);

            // The camera, render and wing audits write their lines.
            Assert.Single(Logger.Lines, l => l.Contains("WELDARIA CAMERA AUDIT MainCamera activeHooks=1 effectiveTransparent=True effectivePrepass=True"));
            Assert.Contains(Logger.Lines, l => l.EndsWith("WELDARIA RENDER AUDIT Weldaria_MoonlightWhispers(Clone)"));
            Assert.Contains(Logger.Lines, l => l.StartsWith("  " + MW + "Lace_01 shader=") && l.EndsWith("queue=3000 forward=True back=True depth=False cull=0 alpha=1"));
            Assert.Contains(Logger.Lines, l => l.Contains("WELDARIA WING AUDIT Weldaria_MoonlightWhispers(Clone) joints=96 solverEnabled=True"));
        }
    }
}
