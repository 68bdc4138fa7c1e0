/*
 * The base for every suit replacement. Body and view models come from EndfieldPlugin, and
 * blinking, speech mouth movement and eye gaze are attached to the spawned model. For the local
 * first-person player, it also moves the gameplay camera to the model's eye height. Each
 * LateUpdate first undoes last frame's changes to item grip, hand, camera and gaze, runs the base
 * update, and then reapplies them. The item grip is also aligned before each camera renders and
 * restored after rendering. Disable, destroy and death all reset these effects.
 */
using System.Collections.Generic;
using System.Linq;
using ModelReplacement;
using UnityEngine;
using UnityEngine.Rendering;

namespace EndfieldSuits {
    public abstract class EndfieldReplacement : BodyReplacementBase {
        private Transform leftEye;
        private Transform rightEye;
        private EndfieldGaze gaze;
        private EndfieldSpeech speech;
        internal readonly EndfieldItemGrip ItemGrip = new EndfieldItemGrip();
        private Transform adjustedCamera;
        private Vector3 originalCameraPosition;
        private Vector3 appliedCameraPosition;
        private float eyeHeightOffset;
        /// <summary>
        /// Starting at -1 guarantees the first call to SampleEyeHeightOffset computes a fresh
        /// value.
        /// </summary>
        private int eyeHeightFrame = -1;
        private bool trackingEyes;
        /// <summary>
        /// This is non-zero only while the camera is adjusted, between LateUpdate and the next
        /// RestoreCamera.
        /// </summary>
        internal Vector3 FirstPersonCameraOffset =>
            adjustedCamera ? Vector3.up * eyeHeightOffset : Vector3.zero;
        protected override GameObject LoadAssetsAndReturnModel() =>
            EndfieldPlugin.GetModel(GetType(), false);
        protected override GameObject LoadAssetsAndReturnViewModel() =>
            viewState.localPlayer ? EndfieldPlugin.GetModel(GetType(), true) : null;
        protected override void Start() {
            base.Start();
            if (!replacementModel) return;
            replacementModel.AddComponent<EndfieldBlink>();
            // Null when the model has no speech shapes, so every later use is null-conditional.
            speech = EndfieldSpeech.Create(replacementModel);
            Transform[] bones = replacementModel.GetComponentsInChildren<Transform>(true);
            leftEye = bones.FirstOrDefault(bone => bone.name == "faceLfIrisJoint");
            rightEye = bones.FirstOrDefault(bone => bone.name == "faceRtIrisJoint");
            // Gaze is created only for humanoid rigs, because the head bone is looked up through
            // the humanoid mapping.
            if (replacementModel.TryGetComponent(out Animator animator) && animator.isHuman)
                gaze = EndfieldGaze.Create(animator.GetBoneTransform(HumanBodyBones.Head), leftEye, rightEye);
        }
        internal bool TryGetEyeCenter(out Vector3 position) {
            position = default;
            if (!replacementModel || !replacementModel.activeInHierarchy || !leftEye || !rightEye) return false;
            position = (leftEye.position + rightEye.position) * 0.5f;
            return true;
        }
        public override void LateUpdate() {
            // Undoing everything before base.LateUpdate means the base update and this frame's
            // adjustments start from unmodified poses instead of stacking on last frame's changes.
            ItemGrip.Restore();
            ItemGrip.RestoreHand();
            RestoreCamera();
            gaze?.Restore();
            base.LateUpdate();
            // Gaze runs for remote players, and for the local player only in third person.
            if (replacementModel && replacementModel.activeInHierarchy && !controller.isPlayerDead &&
                (!viewState.localPlayer || viewState.GetViewState() == ViewState.ThirdPerson))
                gaze?.Update(controller);
            else
                gaze?.Reset();
            // Speech additionally requires the player to be controlled.
            if (replacementModel && replacementModel.activeInHierarchy && controller.isPlayerControlled &&
                !controller.isPlayerDead && (!viewState.localPlayer || viewState.GetViewState() == ViewState.ThirdPerson))
                speech?.Update(controller, viewState.localPlayer);
            else
                speech?.Reset();
            Camera gameplayCamera = controller.gameplayCamera;
            if (!leftEye || !rightEye || !UsesEyeHeight(gameplayCamera)) {
                trackingEyes = false;
                return;
            }
            Transform camera = gameplayCamera.transform;
            originalCameraPosition = camera.localPosition;
            // The shift is applied in world space. appliedCameraPosition records the result so
            // that RestoreCamera and GetInteractionOrigin can tell whether something else has
            // moved the camera since.
            Vector3 correction = Vector3.up * SampleEyeHeightOffset(camera.position.y);
            camera.position += correction;
            appliedCameraPosition = camera.localPosition;
            adjustedCamera = camera;
            // An arms model not parented under the camera would otherwise stay at the old height.
            if (replacementViewModel && !replacementViewModel.transform.IsChildOf(camera))
                replacementViewModel.transform.position += correction;
            ItemGrip.FitFirstPersonHand(this);
        }
        private bool UsesEyeHeight(Camera camera) =>
            viewState.localPlayer && camera && camera.isActiveAndEnabled && !controller.isPlayerDead &&
            !controller.inSpecialInteractAnimation && !controller.isFreeCamera &&
            viewState.GetViewState() == ViewState.FirstPerson;
        /// <summary>
        /// The offset is computed at most once per frame and cached for later calls in the same
        /// frame. After tracking stops, the next sample snaps straight to the target. Otherwise it
        /// eases toward the target at rate 20: at 60 fps each frame closes about 28% of the gap.
        /// </summary>
        private float SampleEyeHeightOffset(float cameraHeight) {
            if (trackingEyes && eyeHeightFrame == Time.frameCount) return eyeHeightOffset;
            float eyeHeight = (leftEye.position.y + rightEye.position.y) * 0.5f;
            float target = eyeHeight - cameraHeight;
            eyeHeightOffset = trackingEyes ? Mathf.Lerp(eyeHeightOffset, target, 1f - Mathf.Exp(-Time.deltaTime * 20f)) : target;
            eyeHeightFrame = Time.frameCount;
            trackingEyes = true;
            return eyeHeightOffset;
        }
        /// <summary>
        /// While the camera still sits where LateUpdate put it, the position already carries the
        /// correction and is returned unchanged. Once something has moved the camera, the offset is
        /// added again. The offset is either freshly sampled or the last stored value, depending on
        /// sampleEyeHeight.
        /// </summary>
        internal Vector3 GetInteractionOrigin(Vector3 position, bool sampleEyeHeight) {
            Camera camera = controller.gameplayCamera;
            if (!adjustedCamera || !leftEye || !rightEye || !UsesEyeHeight(camera) ||
                adjustedCamera != camera.transform || adjustedCamera.localPosition == appliedCameraPosition)
                return position;
            float verticalOffset = sampleEyeHeight ? SampleEyeHeightOffset(position.y) : eyeHeightOffset;
            return position + Vector3.up * verticalOffset;
        }
        private void RestoreCamera() {
            if (adjustedCamera && adjustedCamera.localPosition == appliedCameraPosition)
                adjustedCamera.localPosition = originalCameraPosition;
            // Never restore a pre-hook value after the game camera moves this frame.
            adjustedCamera = null;
        }
        /// <summary>
        /// Align runs before every camera renders, and Restore runs after each render context, so
        /// the adjusted grip exists only while rendering.
        /// </summary>
        private void OnEnable() {
            RenderPipelineManager.beginCameraRendering += ApplyItemGrip;
            RenderPipelineManager.endContextRendering += RestoreItemGrip;
        }
        private void ApplyItemGrip(ScriptableRenderContext context, Camera camera) => ItemGrip.Align(this);
        private void RestoreItemGrip(ScriptableRenderContext context, List<Camera> cameras) => ItemGrip.Restore();
        private void OnDisable() {
            RenderPipelineManager.beginCameraRendering -= ApplyItemGrip;
            RenderPipelineManager.endContextRendering -= RestoreItemGrip;
            ItemGrip.Restore();
            ItemGrip.RestoreHand();
            RestoreCamera();
            gaze?.Reset();
            speech?.Reset();
        }
        protected override void OnDestroy() {
            ItemGrip.Restore();
            ItemGrip.RestoreHand();
            RestoreCamera();
            gaze?.Reset();
            speech?.Reset();
            base.OnDestroy();
        }
        /// <summary>
        /// The dead body gets its mouth closed and its eyes shut. A temporary speech controller is
        /// created only to zero the body's mouth shapes.
        /// </summary>
        protected override void OnDeath() {
            speech?.Reset();
            if (!replacementDeadBody) return;
            EndfieldSpeech.Create(replacementDeadBody)?.Reset();
            if (!replacementDeadBody.TryGetComponent(out EndfieldBlink blink))
                blink = replacementDeadBody.AddComponent<EndfieldBlink>();
            blink.CloseEyes();
        }
    }
}
