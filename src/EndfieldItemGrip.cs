/*
 * Align moves the held item each frame from where the game carries it to the matching place on the
 * replacement's palms, saving the prior pose. Restore undoes that before the next Align.
 * FitFirstPersonHand instead moves the replacement's view-model arm and fingers onto the stock
 * hand, and RestoreHand undoes it. The two paths share fittedItem: while the hand is fitted to an
 * item, first-person Align keeps the item's carried pose rather than re-aligning it. Grip rigs are
 * built lazily and cached per view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement.Scripts.Player;
using UnityEngine;

namespace EndfieldSuits;

// Moves a held item from the stock hand's palm pose to the replacement's palm
// pose, keeping its grip point. Two-handed items also follow the span between
// both palms. In first person, flashlights and shovels instead bend the
// replacement's hand onto the stock hand.
internal sealed class EndfieldItemGrip
{
    /// <summary>
    /// Each rig is built on first use for its view and then reused.
    /// </summary>
    private GripRig firstPerson, thirdPerson;
    private StockHandGrip rightHandGrip, leftHandGrip;
    private GrabbableObject fittedItem;
    private Transform renderedItem;
    private Pose originalPose, renderedPose;

    internal void Align(EndfieldReplacement replacement)
    {
        // A non-null renderedItem means the last Align has not been undone, so Restore must run
        // before the item is posed again.
        if (renderedItem) return;
        PlayerControllerB player = replacement.controller;
        if (!player) return;
        GrabbableObject item = player.currentlyHeldObjectServer;
        if (!item || item.playerHeldBy != player || !item.parentObject || item.isPocketed ||
            item is JetpackItem or BeltBagItem or PatcherTool or CaveDwellerPhysicsProp) return;

        bool firstPersonView = replacement.viewState.GetViewState() ==
            ModelReplacement.ViewState.FirstPerson;
        GripRig rig;
        Transform parent = item.parentObject;
        if (firstPersonView)
        {
            if (!replacement.replacementViewModel) return;
            ViewModelUpdater viewModel = replacement.viewModelAvatar;
            rig = firstPerson ??= new GripRig(viewModel.HandTransformRight, viewModel.HandTransformLeft,
                viewModel.GetViewModelTransformFromBoneName);
        }
        else
        {
            ModelReplacement.AvatarBodyUpdater.AvatarUpdater avatar = replacement.avatar;
            rig = thirdPerson ??= new GripRig(avatar.HandTransformRight, avatar.HandTransformLeft,
                avatar.GetAvatarTransformFromBoneName);
            // The local player's third-person body places the item from serverItemHolder rather
            // than parentObject.
            if (replacement.viewState.localPlayer) parent = player.serverItemHolder;
        }
        if (!parent) return;

        Item properties = item.itemProperties;
        // This is where the game itself would place the item: the parent pose plus the item's
        // configured offsets.
        var carried = new Pose(parent.position + parent.rotation * properties.positionOffset,
            parent.rotation * Quaternion.Euler(properties.rotationOffset));
        Pose fitted;
        // When the hand was bent onto this item, the item already sits where the hand now is, so
        // only the camera offset may apply.
        if (firstPersonView && item == fittedItem)
        {
            fitted = carried;
            if (!parent.IsChildOf(player.gameplayCamera.transform))
                fitted.position += replacement.FirstPersonCameraOffset;
        }
        else if (!rig.TryAlign(carried, properties.twoHandedAnimation, out fitted)) return;

        Transform itemTransform = item.transform;
        // The pose before moving is saved so Restore can put it back.
        originalPose = new Pose(itemTransform.position, itemTransform.rotation);
        itemTransform.SetPositionAndRotation(fitted.position, fitted.rotation);
        renderedPose = new Pose(itemTransform.position, itemTransform.rotation);
        renderedItem = itemTransform;
    }

    internal void Restore()
    {
        // The item is put back only if nothing moved it after Align; otherwise the newer pose
        // stays.
        if (renderedItem && renderedItem.position.Equals(renderedPose.position) &&
            renderedItem.rotation.Equals(renderedPose.rotation))
            renderedItem.SetPositionAndRotation(originalPose.position, originalPose.rotation);
        renderedItem = null;
    }

    internal void FitFirstPersonHand(EndfieldReplacement replacement)
    {
        if (!replacement.replacementViewModel) return;
        PlayerControllerB player = replacement.controller;
        GrabbableObject item = player.currentlyHeldObjectServer;
        if (!item || item.playerHeldBy != player || !item.parentObject || item.isPocketed) return;
        string name = item.itemProperties.itemName;
        // Only FlashlightItem named Flashlight or Pro-flashlight, and Shovel named Shovel, are
        // fitted.
        bool flashlight = item is FlashlightItem && (name == "Flashlight" || name == "Pro-flashlight");
        if (!flashlight && (!(item is Shovel) || name != "Shovel")) return;
        ViewModelUpdater view = replacement.viewModelAvatar;
        GripRig rig = firstPerson ??= new GripRig(view.HandTransformRight,
            view.HandTransformLeft, view.GetViewModelTransformFromBoneName);
        Transform camera = player.gameplayCamera.transform;
        Vector3 cameraOffset = replacement.FirstPersonCameraOffset;
        bool twoHanded = item.itemProperties.twoHandedAnimation;
        // Grips are built once. The left one is built only when a two-handed item is first fitted.
        if (rightHandGrip == null || (twoHanded && leftHandGrip == null))
        {
            var animator = replacement.replacementViewModel.GetComponentInChildren<Animator>(true);
            if (rightHandGrip == null)
                rightHandGrip = new StockHandGrip(view, animator, rightHand: true);
            if (twoHanded)
                leftHandGrip = new StockHandGrip(view, animator, rightHand: false);
        }
        // This is the upper-arm swing in degrees used for flashlights: 30 for Endministrator
        // replacements, 25 for Yvonne and Zhuang Fangyi, and 0 otherwise and for shovels.
        float sleeveClearance = 0f;
        if (flashlight)
        {
            if (replacement is EndministratorReplacement || replacement is MaskedEndministratorReplacement)
                sleeveClearance = 30f;
            else if (replacement is YvonneReplacement || replacement is ZhuangFangyiReplacement)
                sleeveClearance = 25f;
        }
        if (!rightHandGrip.TryFit(rig.StockRight, rig.AvatarRight, camera, cameraOffset,
            sleeveClearance)) return;
        if (twoHanded && !leftHandGrip.TryFit(rig.StockLeft, rig.AvatarLeft, camera, cameraOffset,
            0f))
        {
            // A failed left hand undoes the right one, so the arms are never left half-fitted and
            // fittedItem stays unset.
            rightHandGrip.Restore();
            return;
        }
        fittedItem = item;
    }

    internal void RestoreHand()
    {
        rightHandGrip?.Restore();
        leftHandGrip?.Restore();
        fittedItem = null;
    }

    private sealed class Palm
    {
        internal readonly Transform Wrist;
        private readonly Transform index, little;

        internal Palm(Transform wrist, Transform index, Transform little)
        {
            Wrist = wrist;
            this.index = index;
            this.little = little;
        }

        internal static Palm FromStockHand(Transform wrist, string side)
        {
            // A missing wrist yields an empty palm whose TryGetPose always fails.
            if (!wrist) return new Palm(null, null, null);
            Transform[] bones = wrist.GetComponentsInChildren<Transform>(true);
            return new Palm(wrist,
                bones.FirstOrDefault(bone => bone.name == "finger2." + side),
                bones.FirstOrDefault(bone => bone.name == "finger5." + side));
        }

        internal bool TryGetPose(out Pose pose)
        {
            pose = default;
            if (!Wrist || !index || !little) return false;
            // Forward runs from the wrist to the midpoint of the index and little finger bones,
            // and up is perpendicular to that and the index-to-little line. With the wrist at the
            // origin, index at (0.02, 0, 0.1) and little at (−0.02, 0, 0.1), the pose sits at (0,
            // 0, 0.05) with up along +y.
            Vector3 fingers = (index.position + little.position) * 0.5f - Wrist.position;
            Vector3 normal = Vector3.Cross(fingers, index.position - little.position);
            if (fingers.sqrMagnitude < 1e-8f || normal.sqrMagnitude < 1e-12f) return false;
            pose = new Pose(Wrist.position + fingers * 0.5f,
                Quaternion.LookRotation(fingers, normal.normalized));
            return true;
        }
    }

    private sealed class GripRig
    {
        internal readonly Palm StockRight, StockLeft, AvatarRight, AvatarLeft;

        internal GripRig(Transform stockRight, Transform stockLeft, Func<string, Transform> avatarBone)
        {
            StockRight = Palm.FromStockHand(stockRight, "R");
            StockLeft = Palm.FromStockHand(stockLeft, "L");
            AvatarRight = new Palm(avatarBone("hand.R"), avatarBone("finger2.R"),
                avatarBone("finger5.R"));
            AvatarLeft = new Palm(avatarBone("hand.L"), avatarBone("finger2.L"),
                avatarBone("finger5.L"));
        }

        /// <summary>
        /// The correction turns the stock palm's rotation into the avatar palm's. The item's offset
        /// from the stock center is rotated by it and re-added at the avatar center, so the grip
        /// point stays in the same place on the hand.
        /// </summary>
        internal bool TryAlign(Pose itemPose, bool twoHanded, out Pose aligned)
        {
            aligned = default;
            if (!StockRight.TryGetPose(out Pose stockRight) ||
                !AvatarRight.TryGetPose(out Pose avatarRight)) return false;
            Vector3 stockCenter = stockRight.position;
            Vector3 avatarCenter = avatarRight.position;
            Quaternion correction = avatarRight.rotation * Quaternion.Inverse(stockRight.rotation);
            if (twoHanded)
            {
                if (!StockLeft.TryGetPose(out Pose stockLeft) ||
                    !AvatarLeft.TryGetPose(out Pose avatarLeft)) return false;
                Vector3 stockSpan = stockLeft.position - stockRight.position;
                Vector3 avatarSpan = avatarLeft.position - avatarRight.position;
                // Palms closer than 0.001 give no usable span direction.
                if (stockSpan.sqrMagnitude < 1e-6f || avatarSpan.sqrMagnitude < 1e-6f) return false;
                // For two hands, the correction is also swung so the corrected right-to-left span
                // of the stock hands points along the avatar's span. Both centers then become the
                // midpoints between the palms.
                correction = Quaternion.FromToRotation(correction * stockSpan, avatarSpan) * correction;
                stockCenter = (stockRight.position + stockLeft.position) * 0.5f;
                avatarCenter = (avatarRight.position + avatarLeft.position) * 0.5f;
            }
            aligned = new Pose(avatarCenter + correction * (itemPose.position - stockCenter),
                correction * itemPose.rotation);
            return true;
        }
    }

    private sealed class StockHandGrip
    {
        private readonly Transform upperArm;
        private readonly FangyiViewModelUpdater fangyiView;
        private Vector3 upperArmPosition;
        /// <summary>
        /// Each entry holds a view-model bone, the next bone along the finger, the matching arm
        /// bone, that bone's child, and the maximum turn in degrees.
        /// </summary>
        private readonly List<(Transform, Transform, Transform, Transform, float)> fingers =
            new List<(Transform, Transform, Transform, Transform, float)>();
        private readonly List<(Transform bone, Quaternion rotation)> savedRotations =
            new List<(Transform, Quaternion)>();

        internal StockHandGrip(ViewModelUpdater view, Animator animator, bool rightHand)
        {
            string side = rightHand ? "R" : "L";
            upperArm = view.GetViewModelTransformFromBoneName("arm." + side + "_upper");
            fangyiView = view as FangyiViewModelUpdater;
            Transform handRoot = rightHand ? view.HandTransformRight : view.HandTransformLeft;
            if (!handRoot || !animator || !animator.isHuman) return;
            Transform[] handBones = handRoot.GetComponentsInChildren<Transform>(true);
            HumanBodyBones firstFinger = rightHand ? HumanBodyBones.RightThumbProximal : HumanBodyBones.LeftThumbProximal;
            for (int number = 1; number <= 5; number++)
            {
                string name = $"finger{number}.{side}";
                // Humanoid finger bones run three per finger in the HumanBodyBones enum starting
                // from the thumb, so +3 steps to the next finger and +1 to the next joint.
                HumanBodyBones proximal = firstFinger + (number - 1) * 3;
                Transform humanProximal = animator.GetBoneTransform(proximal);
                Transform humanDistal = animator.GetBoneTransform(proximal + 1);
                Transform armProximal = view.GetArmTransformFromBoneName(name);
                Transform armDistal = view.GetArmTransformFromBoneName(name + ".001");
                if (!humanProximal || !humanDistal || !armProximal || !armDistal) continue;

                fingers.Add((humanProximal, humanDistal, armProximal, armDistal,
                    35f));
                Transform armTip = handBones.FirstOrDefault(bone => bone.name == name + ".001_end");
                Transform humanTip = animator.GetBoneTransform(proximal + 2);
                // Each finger adds up to two segments; the thumb's outer segment may turn up to
                // 60° and all others 35°. TryFit needs all ten segments present.
                if (humanTip && armTip) fingers.Add((humanDistal, humanTip, armDistal, armTip,
                    number == 1 ? 60f : 35f));
            }
        }

        internal bool TryFit(Palm stockPalm, Palm avatarPalm, Transform camera, Vector3 cameraOffset,
            float sleeveClearance)
        {
            if (!upperArm || fingers.Count != 10 ||
                !stockPalm.TryGetPose(out Pose stock) ||
                !avatarPalm.TryGetPose(out Pose avatar)) return false;
            Transform wrist = avatarPalm.Wrist;
            if (!wrist.IsChildOf(upperArm)) return false;
            // This is the reverse direction of GripRig.TryAlign: it maps the avatar palm onto the
            // stock palm. stockWrist is where the avatar wrist must sit for its palm center to
            // land on the stock palm center.
            Quaternion correction = stock.rotation * Quaternion.Inverse(avatar.rotation);
            Quaternion targetWrist = correction * wrist.rotation;
            Vector3 stockWrist = stock.position + correction * (wrist.position - avatar.position);
            // The camera offset is added only when the stock wrist is not under the camera.
            if (!stockPalm.Wrist.IsChildOf(camera)) stockWrist += cameraOffset;

            upperArmPosition = upperArm.localPosition;
            Quaternion originalWrist = wrist.localRotation;
            // The sleeve swing turns the upper arm −clearance about the camera's up axis and half
            // that about its forward axis, for example −30° and 15°.
            if (sleeveClearance != 0f)
            {
                savedRotations.Add((upperArm, upperArm.localRotation));
                upperArm.rotation = Quaternion.AngleAxis(-sleeveClearance, camera.up) *
                    Quaternion.AngleAxis(sleeveClearance * 0.5f, camera.forward) * upperArm.rotation;
            }
            // The wrist is only moved by shifting the upper arm, which is why the wrist must lie
            // under it.
            upperArm.position += stockWrist - wrist.position;
            // Rotations are saved in the order they are changed, before each change, so Restore
            // can replay them afterward.
            savedRotations.Add((wrist, originalWrist));
            wrist.rotation = targetWrist;
            foreach (var (humanProximal, humanDistal, armProximal, armDistal, limit) in fingers)
            {
                savedRotations.Add((humanProximal, humanProximal.localRotation));
                // Each view-model segment is turned toward the direction of the matching arm
                // segment, capped at its limit.
                Quaternion turn = Quaternion.FromToRotation(
                    humanDistal.position - humanProximal.position,
                    armDistal.position - armProximal.position);
                humanProximal.rotation = Quaternion.RotateTowards(Quaternion.identity, turn,
                    limit) * humanProximal.rotation;
                fangyiView?.LimitFingerRotation(humanProximal);
            }
            return true;
        }

        internal void Restore()
        {
            // With nothing saved, the upper arm's position is not reset from a stale value.
            if (savedRotations.Count == 0) return;
            if (upperArm) upperArm.localPosition = upperArmPosition;
            foreach ((Transform bone, Quaternion rotation) in savedRotations)
                if (bone) bone.localRotation = rotation;
            savedRotations.Clear();
        }
    }
}
