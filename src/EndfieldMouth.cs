/*
 * Turns a voice amplitude into mouth movement through two blend shapes per skinned mesh, an "open"
 * shape and an optional "rounded" one. Create finds these shapes and returns null when no mesh has
 * an open shape. Each Apply call smooths the target opening and rounding over time, and SetPose
 * splits the opening between the two shapes. The opening, rounding and sustained fields carry that
 * smoothing from one frame to the next, and Reset brings everything back to zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EndfieldSuits {
    internal sealed class EndfieldMouth {
        private readonly List<(SkinnedMeshRenderer renderer, int open, int rounded)> shapes;
        private float opening;
        private float rounding;
        /// <summary>
        /// A slower-moving average of the target, used to detect sudden rises in loudness.
        /// </summary>
        private float sustained;
        private EndfieldMouth(List<(SkinnedMeshRenderer renderer, int open, int rounded)> shapes) {
            this.shapes = shapes;
        }
        internal static EndfieldMouth Create(GameObject model) {
            List<(SkinnedMeshRenderer, int, int)> shapes = new List<(SkinnedMeshRenderer, int, int)>();
            foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                Mesh mesh = renderer.sharedMesh;
                if (!mesh) { continue; }
                // A value of -1 means the mesh has no such shape. If several names match, the last
                // match wins.
                int open = -1;
                int rounded = -1;
                for (int i = 0; i < mesh.blendShapeCount; i++) {
                    string name = mesh.GetBlendShapeName(i);
                    if (name.EndsWith("EndfieldSpeechOpen", StringComparison.Ordinal)) open = i;
                    if (name.EndsWith("EndfieldSpeechRounded", StringComparison.Ordinal)) rounded = i;
                }
                // A mesh with a rounded shape but no open shape is ignored.
                if (open >= 0) shapes.Add((renderer, open, rounded));
            }
            return shapes.Count > 0 ? new EndfieldMouth(shapes) : null;
        }
        internal void Apply(float amplitude) {
            // Amplitudes at or below 0.004 map to 0, and those at or above 0.22 map to 1. The
            // square root lifts quiet speech: amplitude 0.058 gives 0.25, and its square root
            // gives a target of 0.5.
            float target = Mathf.Sqrt(Mathf.InverseLerp(0.004f, 0.22f, amplitude));
            // The mouth opens faster (rate 34) than it closes (rate 20).
            float nextOpening = Approach(opening, target, target > opening ? 34f : 20f);
            // The sustained average rises slowly (rate 9) but falls quickly (rate 22), so a burst
            // of speech leaves the target well above it for a moment.
            sustained = Approach(sustained, target, target > sustained ? 9f : 22f);
            // A jump of 0.08 or less above the sustained level gives no drop, and a jump of 0.45
            // or more gives a full drop. A full drop removes the rounding entirely, so sudden loud
            // sounds read as a plain open mouth.
            float drop = Mathf.InverseLerp(0.08f, 0.45f, target - sustained);
            // With no drop, the rounding runs from 0.75 when the mouth is closed down to 0.42 when
            // it is fully open.
            float roundingTarget = (1f - drop) * Mathf.Lerp(0.75f, 0.42f, target);
            // Tiny openings snap to 0, so SetPose's unchanged check can stop writing weights once
            // the mouth is shut.
            SetPose(nextOpening < 0.001f ? 0f : nextOpening, Approach(rounding, roundingTarget, 22f));
        }
        internal void Reset() {
            sustained = 0f;
            SetPose(0f, 0f);
        }
        /// <summary>
        /// This is exponential smoothing on unscaled time, so the result is independent of frame
        /// rate and keeps moving when the time scale is 0.
        /// </summary>
        private static float Approach(float current, float target, float speed) =>
            Mathf.Lerp(current, target, 1f - Mathf.Exp(-Time.unscaledDeltaTime * speed));
        private void SetPose(float amount, float roundedAmount) {
            // When the opening is 0, both weights come out 0, so a change in rounding alone needs
            // no write.
            bool unchanged = opening == amount && (rounding == roundedAmount || amount == 0f);
            opening = amount;
            rounding = roundedAmount;
            if (unchanged) return;
            foreach ((SkinnedMeshRenderer renderer, int open, int rounded) in shapes) {
                if (!renderer) continue;
                // The rounding takes a share of the opening. For example, opening 0.8 and rounding
                // 0.5 give a rounded weight of 40 and an open weight of 40. Without a rounded
                // shape, the whole opening goes to the open shape.
                float roundedWeight = rounded >= 0 ? opening * rounding : 0f;
                renderer.SetBlendShapeWeight(open, (opening - roundedWeight) * 100f);
                if (rounded >= 0) renderer.SetBlendShapeWeight(rounded, roundedWeight * 100f);
            }
        }
    }
}
