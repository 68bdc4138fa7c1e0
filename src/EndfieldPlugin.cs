/*
 * A BepInEx plugin that loads suit body and arm prefabs from an asset bundle beside the plugin
 * file. It registers one ModelReplacementAPI suit per prefab pair found and applies the Harmony
 * patches on EndfieldInteractionAim. Each suit is keyed by its own empty EndfieldReplacement
 * subclass. When a replacement asks for its model through the static GetModel, the suit's
 * materials are rebuilt once on HDRP/Lit. Registration also makes sure each suit's rack image
 * exists in a moresuits folder, and a suit whose image cannot be installed is skipped. One suit,
 * the ZhuangFangyiReplacement subclass, uses a view-model updater that clamps finger joints to
 * angle limits.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using ModelReplacement;
using ModelReplacement.Monobehaviors;
using ModelReplacement.Scripts.Player;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace EndfieldSuits {
    /// <summary>
    /// These subclasses exist only to give each suit its own Type, which serves both as the key in
    /// the suits dictionary and as the type passed to ModelReplacementAPI.
    /// </summary>
    public sealed class ChenReplacement : EndfieldReplacement { }
    public sealed class ArcaneReplacement : EndfieldReplacement { }
    public sealed class EndministratorReplacement : EndfieldReplacement { }
    public sealed class MaskedEndministratorReplacement : EndfieldReplacement { }
    public sealed class EstellaReplacement : EndfieldReplacement { }
    public sealed class MiFuReplacement : EndfieldReplacement { }
    public sealed class PerlicaReplacement : EndfieldReplacement { }
    public sealed class RossiReplacement : EndfieldReplacement { }
    public sealed class TangtangReplacement : EndfieldReplacement { }
    public sealed class YvonneReplacement : EndfieldReplacement { }
    public sealed class KayReplacement : EndfieldReplacement { }
    public sealed class GilbertaReplacement : EndfieldReplacement { }
    public sealed class FluoriteReplacement : EndfieldReplacement { }
    public sealed class ArdeliaReplacement : EndfieldReplacement { }
    public sealed class LastRiteReplacement : EndfieldReplacement { }
    public sealed class SiReplacement : EndfieldReplacement { }
    public sealed class ZhuangFangyiReplacement : EndfieldReplacement {
        protected override ViewModelUpdater GetViewModelUpdater() => new FangyiViewModelUpdater();
    }
    /// <summary>
    /// Clamps first-person finger joints so that no joint turns further from its captured rest
    /// rotation than its limit allows.
    /// </summary>
    internal sealed class FangyiViewModelUpdater : ViewModelUpdater {
        private readonly List<(Transform finger, Quaternion rest, float limit)> fingers =
            new List<(Transform, Quaternion, float)>();
        /// <summary>
        /// The joint list is rebuilt on every assignment, so rest rotations come from the model
        /// that was just assigned.
        /// </summary>
        public override void AssignViewModelReplacement(GameObject player, GameObject model) {
            base.AssignViewModelReplacement(player, model);
            fingers.Clear();
            if (!model) return;
            foreach (string side in new[] { "L", "R" }) {
                for (int finger = 1; finger <= 5; finger++) {
                    // This builds names such as "finger1.L" and "finger1.L.001". Finger 1 gets 35°
                    // and 40° limits, and the other fingers get 65° and 75°.
                    AddJoint($"finger{finger}.{side}", finger == 1 ? 35f : 65f);
                    AddJoint($"finger{finger}.{side}.001", finger == 1 ? 40f : 75f);
                }
            }
        }
        private void AddJoint(string name, float limit) {
            Transform joint = GetViewModelTransformFromBoneName(name);
            // Bones the model lacks are simply not tracked.
            if (joint) fingers.Add((joint, joint.localRotation, limit));
        }
        protected override void UpdateViewModel() {
            // Each joint is reset to rest before the base update so that the base pose is applied
            // from a known starting point. The clamp afterwards measures the result against that
            // same rest pose.
            foreach ((Transform finger, Quaternion rest, _) in fingers) finger.localRotation = rest;
            base.UpdateViewModel();
            foreach ((Transform finger, Quaternion rest, float limit) in fingers)
                finger.localRotation = Quaternion.RotateTowards(rest, finger.localRotation, limit);
        }
        /// <summary>
        /// Applies the same clamp to a single joint, and does nothing if the transform is not
        /// tracked.
        /// </summary>
        internal void LimitFingerRotation(Transform finger) {
            foreach ((Transform joint, Quaternion rest, float limit) in fingers) {
                if (joint == finger) {
                    joint.localRotation = Quaternion.RotateTowards(rest, joint.localRotation, limit);
                    return;
                }
            }
        }
    }
    [BepInPlugin("com.endfieldsuits.lethalcompany", "Arknights Endfield Suits", "0.3.22")]
    [BepInDependency("meow.ModelReplacementAPI", "2.4.20")]
    [BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class EndfieldPlugin : BaseUnityPlugin {
        /// <summary>
        /// MaterialsBound ensures the material rebuild, which edits the bundle's shared prefabs,
        /// happens at most once per suit.
        /// </summary>
        private sealed class SuitModels {
            public GameObject Body;
            public GameObject Arms;
            public bool MaterialsBound;
        }
        private AssetBundle bundle;
        private readonly Dictionary<Type, SuitModels> suits = new Dictionary<Type, SuitModels>();
        /// <summary>
        /// Set only after the bundle loads, and GetModel depends on it. If the bundle fails to
        /// load, no suit is registered.
        /// </summary>
        private static EndfieldPlugin instance;
        private void Awake() {
            string directory = System.IO.Path.GetDirectoryName(Info.Location);
            string bundlePath = System.IO.Path.Combine(directory, "endfield_suits");
            if (System.IO.File.Exists(bundlePath)) bundle = AssetBundle.LoadFromFile(bundlePath);
            if (!bundle) {
                Logger.LogError($"Could not load the Endfield suit bundle from {bundlePath}.");
                // Removes only this plugin component, so no suits are registered and no patches
                // are applied.
                Destroy(this);
                return;
            }

            instance = this;
            Register<ChenReplacement>(directory, "Chen-Qianyu", "Chen Qianyu");
            Register<ArcaneReplacement>(directory, "Arcane", "Arcane");
            Register<EndministratorReplacement>(directory, "Endministrator", "Endministrator");
            Register<MaskedEndministratorReplacement>(directory, "Endministrator-Masked", "Endministrator (Masked)");
            Register<EstellaReplacement>(directory, "Estella", "Estella");
            Register<MiFuReplacement>(directory, "Mi-Fu", "Mi Fu");
            Register<PerlicaReplacement>(directory, "Perlica", "Perlica");
            Register<RossiReplacement>(directory, "Rossi", "Rossi");
            Register<TangtangReplacement>(directory, "Tangtang", "Tangtang");
            Register<YvonneReplacement>(directory, "Yvonne", "Yvonne");
            Register<ZhuangFangyiReplacement>(directory, "Zhuang-Fangyi", "Zhuang Fangyi");
            Register<KayReplacement>(directory, "Kay", "Kay");
            Register<GilbertaReplacement>(directory, "Gilberta", "Gilberta");
            Register<FluoriteReplacement>(directory, "Fluorite", "Fluorite");
            Register<ArdeliaReplacement>(directory, "Ardelia", "Ardelia");
            Register<LastRiteReplacement>(directory, "Last-Rite", "Last Rite");
            Register<SiReplacement>(directory, "Si", "Si");
            // Patching happens after every suit is registered.
            new Harmony(Info.Metadata.GUID).CreateClassProcessor(typeof(EndfieldInteractionAim)).Patch();
        }
        private void Register<T>(string directory, string id, string name) where T : EndfieldReplacement {
            // For id "Mi-Fu", the prefab paths are "assets/generated/Mi-Fu/Mi-Fu.prefab" and
            // "assets/generated/Mi-Fu/Mi-FuArms.prefab".
            string prefix = $"assets/generated/{id}/{id}";
            // Suits absent from the bundle are skipped without logging.
            if (!bundle.Contains($"{prefix}.prefab")) return;
            GameObject body = bundle.LoadAsset<GameObject>($"{prefix}.prefab");
            GameObject arms = bundle.LoadAsset<GameObject>($"{prefix}Arms.prefab");
            // The body prefab must carry an OffsetBuilder, whose RemoveHelmet flag is set below.
            if (!body || !arms || !body.TryGetComponent<OffsetBuilder>(out OffsetBuilder offsets)) {
                Logger.LogError($"Could not load {name}'s body and arms.");
                return;
            }
            // A suit whose rack image cannot be installed is not registered at all.
            if (!EnsureRackTexture(directory, name)) return;
            offsets.RemoveHelmet = true;
            // Add throws on a duplicate key, so each subclass may be registered only once.
            suits.Add(typeof(T), new SuitModels { Body = body, Arms = arms });
            ModelReplacementAPI.RegisterSuitModelReplacement(name, typeof(T));
            Logger.LogInfo($"Registered the {name} suit.");
        }
        /// <summary>
        /// This throws if the type was never registered. Materials are converted lazily, on the
        /// first request for either model of a suit.
        /// </summary>
        internal static GameObject GetModel(Type replacementType, bool firstPerson) {
            SuitModels suit = instance.suits[replacementType];
            instance.BindGameMaterials(suit);
            return firstPerson ? suit.Arms : suit.Body;
        }
        /// <summary>
        /// If the shader is missing, MaterialsBound stays false, so the rebuild is tried again on
        /// the next GetModel call.
        /// </summary>
        private void BindGameMaterials(SuitModels suit) {
            if (suit.MaterialsBound) return;
            Shader shader = Shader.Find("HDRP/Lit");
            if (!shader || !shader.isSupported) {
                Logger.LogError($"Could not find the game's HDRP/Lit shader for {suit.Body.name}.");
                return;
            }
            // The cache spans both body and arms, so a material used by both gets a single HDRP
            // copy.
            Dictionary<Material, Material> copies = new Dictionary<Material, Material>();
            foreach (GameObject model in new[] { suit.Body, suit.Arms }) {
                foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                    // In Unity, sharedMaterials returns an array copy, which is why the edited
                    // array is assigned back after the loop.
                    Material[] replacements = renderer.sharedMaterials;
                    for (int index = 0; index < replacements.Length; index++) {
                        Material source = replacements[index];
                        if (!copies.TryGetValue(source, out Material copy)) {
                            copy = new Material(shader) { name = source.name };
                            // Standard-shader values are mapped onto HDRP/Lit: the main texture
                            // becomes _BaseColorMap, _Glossiness becomes _Smoothness, and _Cutoff
                            // becomes _AlphaCutoff. Cutout and double-sided modes come from
                            // material tags.
                            copy.SetTexture("_BaseColorMap", source.mainTexture);
                            copy.SetColor("_BaseColor", source.color);
                            copy.SetFloat("_Smoothness", source.GetFloat("_Glossiness"));
                            copy.SetFloat("_AlphaCutoffEnable", IsMaterialTagEnabled(source, "EndfieldCutout") ? 1f : 0f);
                            copy.SetFloat("_AlphaCutoff", source.GetFloat("_Cutoff"));
                            copy.SetFloat("_DoubleSidedEnable", IsMaterialTagEnabled(source, "EndfieldDoubleSided") ? 1f : 0f);
                            if (IsMaterialTagEnabled(source, "EndfieldTransparent")) {
                                // A surface type of 1 is HDRP's transparent mode, and queue 3000
                                // is Unity's Transparent queue.
                                copy.SetFloat("_SurfaceType", 1f);
                                copy.SetFloat("_TransparentZWrite", IsMaterialTagEnabled(source, "EndfieldTransparentZWrite") ? 1f : 0f);
                                copy.renderQueue = 3000;
                            }
                            // Validation makes HDRP update the material's keywords and passes to
                            // match the float properties set above. Without it, those settings
                            // would not take effect.
                            HDMaterial.ValidateMaterial(copy);
                            copies.Add(source, copy);
                        }
                        replacements[index] = copy;
                    }
                    renderer.sharedMaterials = replacements;
                }
            }
            suit.MaterialsBound = true;
            Logger.LogInfo($"Bound {copies.Count} {suit.Body.name} materials to the game's HDRP/Lit shader.");
        }
        /// <summary>
        /// A missing or unparsable tag counts as disabled, and only text that bool.TryParse reads
        /// as true enables it.
        /// </summary>
        private static bool IsMaterialTagEnabled(Material material, string tag) =>
            bool.TryParse(material.GetTag(tag, false), out bool enabled) && enabled;
        /// <summary>
        /// Files are named after the display name, for example "Mi Fu.png". The image is copied
        /// from the plugin folder into a moresuits subfolder. A missing source file throws
        /// FileNotFoundException, which is an IOException, so the method returns false.
        /// </summary>
        private bool EnsureRackTexture(string directory, string suitName) {
            string fileName = $"{suitName}.png";
            string racksDirectory = System.IO.Path.Combine(directory, "moresuits");
            string rackTexture = System.IO.Path.Combine(racksDirectory, fileName);
            if (System.IO.File.Exists(rackTexture)) return true;
            try {
                System.IO.Directory.CreateDirectory(racksDirectory);
                // Copy exactly once so players can replace the installed rack image.
                System.IO.File.Copy(System.IO.Path.Combine(directory, fileName), rackTexture, true);
                return true;
            } catch (Exception exception) when (
                exception is System.IO.IOException || exception is UnauthorizedAccessException) {
                Logger.LogError($"Could not install the {suitName} rack texture: {exception.Message}");
                return false;
            }
        }
        private void OnDestroy() {
            // Passing false unloads the bundle's files but keeps already-loaded prefabs and
            // materials alive.
            if (bundle) bundle.Unload(false);
        }
    }
}
