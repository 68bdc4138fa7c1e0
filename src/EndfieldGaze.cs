/*
 * Create builds a face frame from where the irises sit relative to their eye joints and stores it
 * relative to the head bone. Each Update then picks a target and turns the yaw and pitch toward it
 * into clamped angles in that frame. Those angles are eased over time, and the head is posed
 * first, then both eyes, with the face recomputed in between. Each BonePose records the bone's
 * local rotation before posing, and Restore puts it back only if nothing has changed it since.
 * Reset also clears the target and the eased angles, so gaze restarts from straight ahead.
 */
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;

namespace EndfieldSuits;

// Turns a replacement's head and eyes toward the nearest living player in front
// of the wearer. Attention lapses after a while unless that player moves,
// crouches or emotes. Eye-center targets come from other replacements; others
// fall back to their upper spine or gameplay camera.
internal sealed class EndfieldGaze
{
    /// <summary>
    /// Range and MovementThreshold are compared squared: a target must be under 400 in squared
    /// distance, and a move counts from 0.0004 squared displacement.
    /// </summary>
    private const float Range = 20f, AttentionTime = 5f, MovementThreshold = 0.02f;
    private readonly BonePose head, leftEye, rightEye;
    private readonly Transform leftIris, rightIris;
    /// <summary>
    /// This is the face frame's rotation relative to the head bone, fixed at creation, so
    /// head.rotation * headToFace follows the animated head.
    /// </summary>
    private readonly Quaternion headToFace;
    /// <summary>
    /// lastTargetPosition is updated only when attention is refreshed, so movement is measured from
    /// that point rather than from the last frame.
    /// </summary>
    private PlayerControllerB target; private Vector3 lastTargetPosition;
    private float attentionUntil;
    /// <summary>
    /// x is pitch and y is yaw, in degrees, matching the order Aim returns and Quaternion.Euler
    /// takes.
    /// </summary>
    private Vector2 headAngles = Vector2.zero, eyeAngles = Vector2.zero;

    internal static EndfieldGaze Create(Transform head, Transform leftIris, Transform rightIris)
    {
        // The iris parents are the bones that get rotated, so both must be the named eye joints
        // and both irises must lie under the head.
        if (!head || !leftIris || !rightIris || !leftIris.IsChildOf(head) ||
            !rightIris.IsChildOf(head) || leftIris.parent.name != "eyeLfJoint" ||
            rightIris.parent.name != "eyeRtJoint") return null;
        Vector3 right = rightIris.position - leftIris.position;
        // Summing both iris-to-joint offsets averages the two eyes before the cross products.
        Vector3 vertical = leftIris.position - leftIris.parent.position +
            rightIris.position - rightIris.parent.position;
        // The frame's up is perpendicular to both the summed offsets and the iris line; if the
        // offsets run parallel to that line, the cross product vanishes and no gaze is created.
        Vector3 normal = Vector3.Cross(vertical, right);
        if (normal.sqrMagnitude < 1e-10f) return null;
        // Forward is perpendicular to the iris line and to up; the iris line itself serves as the
        // frame's right axis.
        Quaternion bone = Quaternion.LookRotation(Vector3.Cross(right, normal), normal);
        return new EndfieldGaze(head, leftIris, rightIris, Quaternion.Inverse(head.rotation) * bone);
    }

    private EndfieldGaze(Transform head, Transform leftIris, Transform rightIris,
        Quaternion headToFace)
    {
        this.head = new BonePose(head);
        leftEye = new BonePose(leftIris.parent);
        rightEye = new BonePose(rightIris.parent);
        this.leftIris = leftIris;
        this.rightIris = rightIris;
        this.headToFace = headToFace;
    }

    private Vector3 EyeCenter => (leftIris.position + rightIris.position) * 0.5f;

    internal void Restore()
    {
        leftEye.Restore();
        rightEye.Restore();
        head.Restore();
    }

    internal void Reset()
    {
        Restore();
        target = null;
        headAngles = eyeAngles = Vector2.zero;
    }

    internal void Update(PlayerControllerB wearer)
    {
        // The face is taken from the head's current, animated rotation every frame, before any
        // posing.
        Quaternion face = head.Bone.rotation * headToFace;
        bool hasTarget = TryGetTarget(wearer, out Vector3 eyeCenter);
        // The head turns at most 40° in yaw and 15° in pitch and eases at speed 5; with no target
        // it eases back to zero.
        headAngles = Follow(headAngles,
            hasTarget ? Aim(face, eyeCenter - EyeCenter, 40f, 15f) : Vector2.zero, 5f);
        head.Apply(face, headAngles);
        // The face is recomputed after the head is posed, so the eyes aim only at what the head
        // turn left over, within 10° each way.
        face = head.Bone.rotation * headToFace;
        eyeAngles = Follow(eyeAngles,
            hasTarget ? Aim(face, eyeCenter - EyeCenter, 10f, 10f) : Vector2.zero, 10f);
        leftEye.Apply(face, eyeAngles);
        rightEye.Apply(face, eyeAngles);
    }

    /// <summary>
    /// The nearest live player in front of the wearer and within Range is chosen. At equal distance
    /// the lower playerClientId wins. The aim point comes from the target's replacement eye center,
    /// then spine.004, then its gameplay camera.
    /// </summary>
    private bool TryGetTarget(PlayerControllerB wearer, out Vector3 aimPoint)
    {
        aimPoint = default;
        var round = StartOfRound.Instance;
        if (!round || round.allPlayerScripts == null) return false;
        PlayerControllerB player = null; float best = float.PositiveInfinity;
        Vector3 origin = wearer.transform.position, direction = wearer.transform.forward;
        foreach (var candidate in round.allPlayerScripts)
        {
            if (!candidate || candidate == wearer || !candidate.isPlayerControlled ||
                candidate.isPlayerDead) continue;
            Vector3 delta = candidate.transform.position - origin;
            float distanceSqr = delta.sqrMagnitude;
            // A non-positive dot product drops players behind or exactly beside the wearer.
            if (Vector3.Dot(direction, delta) <= 0f || distanceSqr >= Range * Range ||
                distanceSqr > best || (player && distanceSqr == best &&
                candidate.playerClientId >= player.playerClientId)) continue;
            player = candidate; best = distanceSqr;
        }
        // Clearing the target means a player who comes back counts as new and gets a fresh
        // attention window.
        if (!player) { target = null; return false; }

        Vector3 position = player.transform.position;
        // For example, a player creeping 0.01 per frame refreshes attention on the second frame,
        // once the total drift since the last refresh reaches 0.02.
        if (player != target || player.isCrouching || player.performingEmote ||
            (position - lastTargetPosition).sqrMagnitude >= MovementThreshold * MovementThreshold)
        {
            lastTargetPosition = position;
            attentionUntil = Time.time + AttentionTime;
        }
        // The target is kept even when the checks below return false, so a lapsed gaze does not
        // count as a new target later.
        target = player;
        if (Time.time >= attentionUntil || wearer.isSprinting || wearer.performingEmote ||
            wearer.inSpecialInteractAnimation) return false;
        if (ModelReplacementAPI.GetPlayerModelReplacement(player, out var replacement) &&
            replacement is EndfieldReplacement endfield && endfield.TryGetEyeCenter(out aimPoint)) return true;
        if (player.bodyParts != null)
            foreach (Transform part in player.bodyParts)
                if (part && part.name == "spine.004")
                {
                    // The point is 0.2 above the spine.004 bone.
                    aimPoint = part.position + Vector3.up * 0.2f;
                    return true;
                }
        if (!player.gameplayCamera) return false;
        aimPoint = player.gameplayCamera.transform.position;
        return true;
    }

    private static Vector2 Aim(Quaternion face, Vector3 direction,
        float yawLimit, float pitchLimit)
    {
        // The direction is made local to the face. The result is negated because positive Euler x
        // tips the face downward. For a local (1, 0, 1), yaw is 45°, which the head clamps to 40°.
        Vector3 local = Quaternion.Inverse(face) * direction;
        float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
        float pitch = -Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
        return new Vector2(Mathf.Clamp(pitch, -pitchLimit, pitchLimit),
            Mathf.Clamp(yaw, -yawLimit, yawLimit));
    }

    private static Vector2 Follow(Vector2 current, Vector2 desired, float speed)
    {
        // This is exponential smoothing that does not depend on frame rate. At speed 5 and a 0.02
        // s frame, it moves 1 − e^−0.1 ≈ 9.5% of the way. It snaps to the target once within
        // 0.01°.
        Vector2 next = Vector2.Lerp(current, desired, 1f - Mathf.Exp(-Time.deltaTime * speed));
        return (next - desired).sqrMagnitude < 1e-4f ? desired : next;
    }

    private sealed class BonePose
    {
        internal readonly Transform Bone;
        private Quaternion original, applied;
        private bool posed;
        internal BonePose(Transform bone) => Bone = bone;
        internal void Apply(Quaternion face, Vector2 angles)
        {
            // A zero angle leaves the bone untouched and unposed, so a later Restore has nothing
            // to undo.
            if (angles == Vector2.zero) return;
            // The original is recaptured on every Apply, so Restore returns the pose the animation
            // produced this frame.
            original = Bone.localRotation;
            // The angles are applied in the face's frame, expressed relative to the bone.
            Quaternion boneToFace = Quaternion.Inverse(Bone.rotation) * face;
            Bone.localRotation = original * boneToFace *
                Quaternion.Euler(angles.x, angles.y, 0f) * Quaternion.Inverse(boneToFace);
            applied = Bone.localRotation;
            posed = true;
        }
        internal void Restore()
        {
            // If something else rewrote the bone after Apply, its rotation is kept rather than
            // overwritten.
            if (posed && Bone && Bone.localRotation.Equals(applied)) Bone.localRotation = original;
            posed = false;
        }
    }
}
