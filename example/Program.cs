// Plays the host: writes the suit pack beside the plugin, loads the plugin, starts a round, puts suits
// on both players and prints what shows each job.
using System;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using UnityEngine.Rendering;

namespace EndfieldSuits.Example {
    internal static class Program {
        private static void Main() {
            Host.WriteSuitPack();
            Host.LoadPlugins();
            using var round = new Round();
            PlayerControllerB local = round.Local, other = round.Other;
            ModelReplacementAPI.SetPlayerSuit(local, "Zhuang Fangyi");
            ModelReplacementAPI.SetPlayerSuit(other, "Perlica");
            round.Hold<FlashlightItem>(local, "Flashlight");
            Shovel shovel = round.Hold<Shovel>(other, "Shovel", twoHanded: true);
            other.voicePlayerState.IsSpeaking = true;
            other.voicePlayerState.Amplitude = 0.15f;
            Vector3 renderedShovel = default;
            // Each camera render overwrites this, so after the run it holds the shovel's place
            // during the last render, to set against where the shovel stands once the frame is
            // over.
            RenderPipelineManager.beginCameraRendering += (context, camera) => renderedShovel = shovel.transform.position;
            Host.Run(1f);
            ModelReplacementAPI.GetPlayerModelReplacement(local, out BodyReplacementBase mine);
            ModelReplacementAPI.GetPlayerModelReplacement(other, out BodyReplacementBase theirs);

            // Casting a Unity object to bool gives false when it is null or destroyed, so this
            // shows whether the other player has first-person arms at all.
            Console.WriteLine($"Suit: the local player wears {mine.replacementModel.name} with arms {mine.replacementViewModel.name}, " +
                $"helmet visor shown: {local.localVisor.gameObject.activeSelf}; the other wears {theirs.replacementModel.name}, arms: {(bool)theirs.replacementViewModel}");
            // Body and arms can share materials, so Distinct prints each one once. Inactive
            // children are included, so hidden parts are listed too.
            foreach (Material material in mine.replacementModel.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Concat(mine.replacementViewModel.GetComponentsInChildren<SkinnedMeshRenderer>(true)).SelectMany(renderer => renderer.sharedMaterials).Distinct())
                Console.WriteLine($"Suit:   {material.name}: {material.shader.name}, smoothness {material.GetFloat("_Smoothness")}, " +
                    $"cutout {material.GetFloat("_AlphaCutoffEnable")} at {material.GetFloat("_AlphaCutoff")}, double-sided {material.GetFloat("_DoubleSidedEnable")}, " +
                    $"surface {material.GetFloat("_SurfaceType")}, z-write {material.GetFloat("_TransparentZWrite")}, queue {material.renderQueue}");

            SkinnedMeshRenderer face = theirs.replacementModel.GetComponentInChildren<SkinnedMeshRenderer>(true);
            Console.WriteLine($"Mouth: Perlica talking at amplitude 0.15: mouth open {face.GetBlendShapeWeight(1):F1} + rounded {face.GetBlendShapeWeight(2):F1}");

            Transform model = theirs.replacementModel.transform;
            // toLocal points from Perlica's eyes to the local player's eyes. The eye angle below
            // is measured against it.
            Vector3 eyes = Host.Eyes(mine), toLocal = eyes - Host.Eyes(theirs);
            Console.WriteLine($"Gaze: Perlica's head turned {Vector3.Angle(model.FindBone("spine.004").forward, model.forward):F1} degrees toward the local player, " +
                $"its eyes looking {Vector3.Angle(model.FindBone("eyeLfJoint").forward, toLocal):F1} degrees off the local player's eyes");

            Transform camera = local.gameplayCamera.transform;
            Console.WriteLine($"Camera: local camera height {camera.position.y:F3}, Zhuang Fangyi's eye height {eyes.y:F3}, stock camera height 1.600");

            Transform arms = mine.replacementViewModel.transform;
            Console.WriteLine($"Hand fit: Zhuang Fangyi's first-person right palm at {Host.Palm(arms.FindBone("hand.R"))}, the stock palm at {Host.Palm(local.playerModelArmsMetarig.FindBone("hand.R"))}");
            // Gives the largest turn from the identity local rotation among bones whose names
            // match the pattern. Max throws when no bone matches.
            float Widest(string finger) => arms.GetComponentsInChildren<Transform>(true).Where(bone => System.Text.RegularExpressions.Regex.IsMatch(bone.name, finger))
                .Max(bone => Quaternion.Angle(Quaternion.identity, bone.localRotation));
            Console.WriteLine($"Fingers: Zhuang Fangyi's finger joints turned from rest at most: thumb {Widest(@"^finger1\.[LR]$"):F1} and {Widest(@"^finger1\.[LR]\.001$"):F1} " +
                $"(limits 35 and 40), others {Widest(@"^finger[2-5]\.[LR]$"):F1} and {Widest(@"^finger[2-5]\.[LR]\.001$"):F1} (limits 65 and 75); the stock fingers are at 80.0");

            Console.WriteLine($"Held item: Perlica's shovel while rendering {renderedShovel}, after the frame {shovel.transform.position}; " +
                $"Perlica's right palm {Host.Palm(model.FindBone("hand.R"))}, the stock right palm {Host.Palm(other.thisPlayerBody.FindBone("hand.R"))}");

            // The game puts its camera back, so the rays need the eye height added.
            camera.localPosition = new Vector3(0f, 1.6f, 0f);
            // The hover origin is kept before the grab because the printout reads interactRay
            // again after BeginGrabObject.
            local.SetHoverTipAndCurrentInteractTrigger();
            Vector3 hover = local.interactRay.origin;
            local.BeginGrabObject();
            other.SetHoverTipAndCurrentInteractTrigger();
            Console.WriteLine($"Rays: local hover ray from {hover}, grab ray from {local.interactRay.origin} (camera at {camera.position}); " +
                $"the other's hover ray from {other.interactRay.origin} (camera at {other.gameplayCamera.transform.position})");

            // A value of -1 means not seen yet. The loop runs at most 13 × 60 = 780 frames of 1/60
            // s and stops on the first frame of the second blink.
            float began = -1f, ended = -1f, next = -1f, peak = 0f, lastShut = 0f;
            for (int frame = 0; frame < 13 * 60 && next < 0f; frame++) {
                Time.RunFrame(1f / 60f);
                float weight = face.GetBlendShapeWeight(0);
                if (began < 0f) {
                    if (weight > 0f) began = Time.time;
                } else if (ended < 0f) {
                    peak = Math.Max(peak, weight);
                    // ended is the last frame whose weight was above zero. A blink first seen at
                    // 2.000 s and last seen at 2.150 s moves the lids for 0.150 s, to within one
                    // frame. A blink seen on one frame only leaves lastShut at 0.
                    if (weight == 0f) ended = lastShut;
                    else lastShut = Time.time;
                } else if (weight > 0f) {
                    next = Time.time;
                }
            }
            Console.WriteLine($"Blink: Perlica's eyes close to {peak:F0} and reopen, the lids moving for {ended - began:F3} s (frames of {1f / 60f:F3} s), the next blink {next - began:F2} s after the first");

            other.isPlayerDead = true;
            Host.Run(0.5f);
            SkinnedMeshRenderer dead = theirs.replacementDeadBody.GetComponentInChildren<SkinnedMeshRenderer>(true);
            Console.WriteLine($"Death: Perlica dies: the dead body's eyes {dead.GetBlendShapeWeight(0):F0}, its mouth {dead.GetBlendShapeWeight(1) + dead.GetBlendShapeWeight(2):F0}; " +
                $"the living model's mouth {face.GetBlendShapeWeight(1) + face.GetBlendShapeWeight(2):F0}");
        }
    }
}
