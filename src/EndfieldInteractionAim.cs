/*
 * A Harmony transpiler rewrites the two PlayerControllerB methods listed by TargetMethods. After
 * each gameplayCamera.transform.position read, it inserts a call to GetAimOrigin, passing the
 * player and a flag. GetAimOrigin returns the position unchanged except for the local player with
 * an active EndfieldReplacement, whose own interaction origin is used instead.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace EndfieldSuits;

// Vanilla interaction rays start at the player's gameplay camera. For the local
// player wearing an active replacement, that origin is passed through the
// replacement so the ray can start from its own interaction origin.
[HarmonyPatch]
internal static class EndfieldInteractionAim
{
    private const string HoverMethod = "SetHoverTipAndCurrentInteractTrigger";

    /// <summary>
    /// Harmony patches each method yielded here with the transpiler below.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(PlayerControllerB), HoverMethod);
        yield return AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject");
    }

    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        FieldInfo camera = AccessTools.Field(typeof(PlayerControllerB), "gameplayCamera");
        MethodInfo getTransform = AccessTools.PropertyGetter(typeof(Component), "transform");
        MethodInfo getPosition = AccessTools.PropertyGetter(typeof(Transform), "position");
        MethodInfo getAimOrigin = AccessTools.Method(
            typeof(EndfieldInteractionAim), nameof(GetAimOrigin));
        List<CodeInstruction> codes = instructions.ToList();
        // Only the hover check samples eye height.
        bool sampleEyeHeight = original.Name == HoverMethod;
        for (int i = 0; i < codes.Count; i++)
        {
            CodeInstruction instruction = codes[i];
            yield return instruction;
            // Only the exact three-instruction sequence is matched: load gameplayCamera, get
            // transform, get position. Every such read in the method body is rewritten.
            if (i >= 2 && codes[i - 2].LoadsField(camera) && codes[i - 1].Calls(getTransform) &&
                instruction.Calls(getPosition))
            {
                // The position is still on the stack. Pushing this and the flag matches
                // GetAimOrigin's parameter order, and its return value takes the position's place.
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(sampleEyeHeight ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
                yield return new CodeInstruction(OpCodes.Call, getAimOrigin);
            }
        }
    }

    /// <summary>
    /// The parameter order must stay (position, player, flag) to match the values the injected
    /// instructions push.
    /// </summary>
    private static Vector3 GetAimOrigin(Vector3 position, PlayerControllerB player, bool sampleEyeHeight)
    {
        if (GameNetworkManager.Instance &&
            player == GameNetworkManager.Instance.localPlayerController &&
            ModelReplacementAPI.GetPlayerModelReplacement(player, out var replacement) &&
            replacement is EndfieldReplacement endfield && endfield.isActiveAndEnabled)
            return endfield.GetInteractionOrigin(position, sampleEyeHeight);
        return position;
    }
}
