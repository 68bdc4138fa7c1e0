/*
 * Checks how the plugin loads the suit pack and what a worn suit gets: registration, rack images,
 * model classes, materials bound to the game's shader, and the transpilers on the interaction
 * methods. Tests write the bundle and images through Host and load the plugin. They then read the
 * captured Log, the files in the plugin's moresuits folder, what the ModelReplacement API reports
 * and Harmony's patch info.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EndfieldSuits.Example;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using ModelReplacement.Monobehaviors;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EndfieldSuits.Tests {
    public sealed class SuitTests : World {
        /// <summary>
        /// The moresuits folder is created on each call, so tests can delete or write rack images
        /// before the plugin has run.
        /// </summary>
        private static string Rack(string name) =>
            Path.Combine(Directory.CreateDirectory(Path.Combine(Host.PluginDirectory, "moresuits")).FullName, name + ".png");

        [Fact]
        public void LoadsTheSuitPack() {
            Host.WriteSuitPack();
            // With Zhuang Fangyi's rack image gone, loading copies it in from the plugin folder,
            // byte for byte. Perlica's existing image must be left as the player had it.
            File.Delete(Rack("Zhuang Fangyi"));
            File.WriteAllText(Rack("Perlica"), "the player's own image");
            LoadPlugin();
            Round = new Round();

            foreach ((string id, string name) in Host.PackSuits) {
                Assert.Contains($"Registered the {name} suit.", Log.ToString());
                ModelReplacementAPI.SetPlayerSuit(Round.Other, name);
                Assert.True(ModelReplacementAPI.GetPlayerModelReplacement(Round.Other, out BodyReplacementBase replacement));
                // A class name is the suit name without spaces plus "Replacement", so "Zhuang
                // Fangyi" gives ZhuangFangyiReplacement.
                Assert.Equal(name.Replace(" ", "") + "Replacement", replacement.GetType().Name);
            }
            Assert.DoesNotContain("Chen Qianyu", Log.ToString());
            Assert.Equal(File.ReadAllBytes(Path.Combine(Host.PluginDirectory, "Zhuang Fangyi.png")), File.ReadAllBytes(Rack("Zhuang Fangyi")));
            Assert.Equal("the player's own image", File.ReadAllText(Rack("Perlica")));
            // The helmet stays off on the model a player wears.
            Time.RunFrame(1f / 60f);
            ModelReplacementAPI.GetPlayerModelReplacement(Round.Other, out BodyReplacementBase worn);
            Assert.True(worn.replacementModel.GetComponent<OffsetBuilder>().RemoveHelmet);
            // Both PlayerControllerB methods must carry a transpiler owned by the plugin's Harmony
            // id, the one World.Dispose unpatches.
            foreach (string method in new[] { "SetHoverTipAndCurrentInteractTrigger", "BeginGrabObject" })
                Assert.Contains("com.endfieldsuits.lethalcompany",
                    Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), method)).Transpilers.Select(patch => patch.owner));
        }

        [Fact]
        public void AMissingBundleRemovesThePlugin() {
            File.Delete(Host.BundlePath);
            LoadPlugin();
            Assert.Contains($"Could not load the Endfield suit bundle from {Host.BundlePath}.", Log.ToString());
            // A missing bundle is logged with its path, and the EndfieldPlugin component is
            // removed from the plugins object.
            Assert.Null(Plugins.GetComponent<EndfieldPlugin>());
        }

        [Fact]
        public void BrokenSuitsAreNotRegistered() {
            // Rossi has no arms, Kay no offsets, and Si no rack image in either folder. Each
            // failure is logged, none is registered, and choosing any of them leaves the player
            // without a replacement.
            Host.WriteBundle(Host.Suit("Rossi", arms: false), Host.Suit("Kay", offsets: false), Host.Suit("Si"));
            Host.WriteRackImage("Rossi");
            Host.WriteRackImage("Kay");
            File.Delete(Path.Combine(Host.PluginDirectory, "Si.png"));
            File.Delete(Rack("Si"));
            LoadPlugin();
            Round = new Round();

            Assert.Contains("Could not load Rossi's body and arms.", Log.ToString());
            Assert.Contains("Could not load Kay's body and arms.", Log.ToString());
            Assert.Contains("Could not install the Si rack texture: ", Log.ToString());
            Assert.DoesNotContain("Registered the", Log.ToString());
            foreach (string name in new[] { "Rossi", "Kay", "Si" }) {
                ModelReplacementAPI.SetPlayerSuit(Round.Other, name);
                Assert.False(ModelReplacementAPI.GetPlayerModelReplacement(Round.Other, out _));
            }
        }

        [Fact]
        public void WearingASuitGivesTheModelArmsAndTheGamesMaterials() {
            StartRound();
            BodyReplacementBase mine = Wear(Round.Local, "Zhuang Fangyi"), theirs = Wear(Round.Other, "Perlica");
            // Only the local wearer gets a first-person arms model, and its visor is hidden while
            // the suit is on.
            Assert.True(mine.replacementModel && mine.replacementViewModel && theirs.replacementModel);
            Assert.False(theirs.replacementViewModel);
            Assert.False(Round.Local.localVisor.gameObject.activeSelf);

            // The model follows its player's stock rig frame by frame.
            Round.Other.transform.position = new Vector3(3f, 0f, 4f);
            Transform stockArm = Round.Other.thisPlayerBody.FindBone("arm.L_upper");
            // Moving the other player and rotating its stock upper arm must show on the model
            // after one frame.
            stockArm.localRotation = Quaternion.Euler(0f, 0f, -60f);
            Time.RunFrame(1f / 60f);
            Close(Round.Other.transform.position, theirs.replacementModel.transform.position);
            Assert.True(stockArm.rotation == theirs.avatar.GetAvatarTransformFromBoneName("arm.L_upper").rotation);

            Material[] body = mine.replacementModel.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterials;
            Material[] arms = mine.replacementViewModel.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterials;
            Material skin = body[0], hair = body[1], sleeve = arms[1];
            // The body and arms share one skin material.
            Assert.Same(skin, arms[0]);
            Assert.All(new[] { skin, hair, sleeve }, material => Assert.Equal("HDRP/Lit", material.shader.name));
            Assert.Equal("Zhuang-Fangyi Texture", skin.GetTexture("_BaseColorMap").name);
            Assert.Equal(new Color(0.8f, 0.7f, 0.6f), skin.GetColor("_BaseColor"));
            Assert.Equal(new[] { 0.4f, 1f, 0.5f, 1f, 0f }, new[] { "_Smoothness", "_AlphaCutoffEnable", "_AlphaCutoff", "_DoubleSidedEnable", "_SurfaceType" }.Select(skin.GetFloat));
            Assert.Equal(new[] { 0f, 0f, 1f, 1f }, new[] { "_AlphaCutoffEnable", "_DoubleSidedEnable", "_SurfaceType", "_TransparentZWrite" }.Select(hair.GetFloat));
            // Skin and sleeve use queue 2000; hair, with _SurfaceType 1, uses 3000.
            Assert.Equal((2000, 3000, 2000), (skin.renderQueue, hair.renderQueue, sleeve.renderQueue));
            Assert.Contains("Bound 3 Zhuang-Fangyi materials to the game's HDRP/Lit shader.", Log.ToString());

            // Taking the suit off removes its models; putting it on again reuses the bound materials.
            GameObject model = mine.replacementModel, viewModel = mine.replacementViewModel;
            ModelReplacementAPI.SetPlayerSuit(Round.Local, "Default");
            // Unity's null check is false for destroyed objects, so this shows both models were
            // destroyed.
            Assert.False(model || viewModel);
            Assert.True(Round.Local.localVisor.gameObject.activeSelf);
            mine = Wear(Round.Local, "Zhuang Fangyi");
            Assert.Same(skin, mine.replacementModel.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterials[0]);
            // One log line across two wears shows the materials were bound only once.
            Assert.Single(Regex.Matches(Log.ToString(), "Bound 3 Zhuang-Fangyi"));
        }

        [Fact]
        public void WithoutTheGameShaderBindingIsRetried() {
            StartRound();
            Object.Destroy(Round.Lit);
            BodyReplacementBase theirs = Wear(Round.Other, "Perlica");
            Assert.Contains("Could not find the game's HDRP/Lit shader for Perlica.", Log.ToString());
            Assert.True(theirs.replacementModel);
            // Without the game's shader, the model is still built and its material keeps the
            // Standard shader.
            Assert.Equal("Standard", theirs.replacementModel.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterials[0].shader.name);

            // A new HDRP/Lit shader exists only for the second Wear, which retries the binding and
            // succeeds.
            var lit = new Shader("HDRP/Lit");
            theirs = Wear(Round.Other, "Perlica");
            Object.Destroy(lit);
            Assert.Contains("Bound 3 Perlica materials to the game's HDRP/Lit shader.", Log.ToString());
            Assert.Equal("HDRP/Lit", theirs.replacementModel.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterials[0].shader.name);
        }
    }
}
