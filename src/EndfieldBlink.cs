/*
 * Drives periodic eye blinks on a model by animating every blend shape whose name ends in the
 * blink suffix, across all child skinned meshes including inactive ones. Awake collects the
 * renderer/shape pairs and schedules the first blink, and LateUpdate plays each blink from the
 * shared game clock. CloseEyes locks the shapes fully closed and stops any further blinking.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EndfieldSuits {
    internal sealed class EndfieldBlink : MonoBehaviour {
        /// <summary>
        /// One generator shared by every instance.
        /// </summary>
        private static readonly System.Random BlinkTiming = new System.Random();
        private readonly List<(SkinnedMeshRenderer renderer, int shape)> shapes = new List<(SkinnedMeshRenderer, int)>();
        private float nextBlink;
        private bool eyesClosed;
        private void Awake() {
            foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                Mesh mesh = renderer.sharedMesh;
                if (!mesh) { continue; }
                for (int i = 0; i < mesh.blendShapeCount; i++) {
                    if (mesh.GetBlendShapeName(i).EndsWith("EndfieldBlink", StringComparison.Ordinal))
                        shapes.Add((renderer, i));
                }
            }
            ScheduleBlink();
        }
        /// <summary>
        /// The next blink starts between 2.3 and 6.0 seconds from now.
        /// </summary>
        private void ScheduleBlink() => nextBlink = Time.time + 2.3f + (float)BlinkTiming.NextDouble() * 3.7f;
        private void LateUpdate() {
            float elapsed = Time.time - nextBlink;
            // Once the eyes are closed, nothing reopens them, so the weight stays at 100.
            if (eyesClosed || elapsed < 0f) { return; }
            if (elapsed >= 0.195f) {
                SetWeight(0f);
                ScheduleBlink();
                return;
            }

            // The eyes close over 0.060 s, stay shut until 0.095 s, and reopen by 0.195 s. For
            // example, elapsed 0.03 gives 0.5, elapsed 0.07 gives 1.25 (clamped to 1), and elapsed
            // 0.145 gives 0.5, which SmoothStep eases to a weight of 50.
            float amount = elapsed < 0.060f ? elapsed / 0.060f : 1f - (elapsed - 0.095f) / 0.100f;
            SetWeight(Mathf.SmoothStep(0f, 100f, Mathf.Clamp01(amount)));
        }
        internal void CloseEyes() {
            if (eyesClosed) { return; }
            eyesClosed = true;
            SetWeight(100f);
        }
        private void SetWeight(float weight) {
            foreach (var (renderer, shape) in shapes) renderer.SetBlendShapeWeight(shape, weight);
        }
    }
}
