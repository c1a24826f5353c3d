/*
 * Harmony patches for the mount. Plain E on a tamed creature whose saddle is active rides it
 * instead of petting it, and the hover label changes to match. An Awake postfix gives Lox-named
 * tames that have a saddle a RobotSkin and a pack. The stamina and speed patches scale fields in a
 * Prefix and restore the saved values in a Finalizer. The multipliers therefore apply only inside
 * one call, never compound from frame to frame, and are restored even if the original throws.
 */
using HarmonyLib;
using UnityEngine;

namespace MountTweaks;

internal static class EasyMount
{
    internal static bool Applies(Tameable t)
    {
        // The saddle object being active in the hierarchy is what marks the creature as saddled
        // here.
        return Plugin.EasyMountEnabled.Value && t.m_saddle
            && t.m_saddle.gameObject.activeInHierarchy && t.IsTamed();
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
internal static class EasyMountInteractPatch
{
    static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
    {
        // Hold and alt presses fall through to the original method, which keeps Shift+E renaming;
        // returning true runs the original.
        if (hold || alt || !EasyMount.Applies(__instance))
            return true;
        // Returning false skips the original, so the saddle's own Interact result is what the
        // caller gets.
        __result = __instance.m_saddle.Interact(user, false, false);
        return false;
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
internal static class EasyMountHoverPatch
{
    static void Postfix(Tameable __instance, ref string __result)
    {
        if (EasyMount.Applies(__instance))
            __result = __result.Replace(Localization.instance.Localize("$hud_pet"), "Ride");
    }
}

[HarmonyPatch(typeof(Tameable), "Awake")]
internal static class AddRobotSkinPatch
{
    static void Postfix(Tameable __instance)
    {
        // Clone names such as "Lox(Clone)" pass the prefix check, and creatures without a saddle
        // point are skipped.
        if (!__instance.m_saddle || !__instance.gameObject.name.StartsWith("Lox"))
            return;
        if (!__instance.GetComponent<RobotSkin>())
            __instance.gameObject.AddComponent<RobotSkin>();
        LoxPack.Attach(__instance);
    }
}

[HarmonyPatch(typeof(Sadle), nameof(Sadle.GetMaxStamina))]
internal static class MaxStaminaPatch
{
    static void Postfix(ref float __result)
    {
        // Scales whatever the original returned, so with the default 2 a result of 100 becomes
        // 200.
        __result *= Plugin.MaxStamina.Value;
    }
}

[HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateRiding))]
internal static class StaminaDrainPatch
{
    internal struct Saved { public float Run, Swim; }

    static void Prefix(Sadle __instance, out Saved __state)
    {
        // Without this restore, each UpdateRiding call would multiply the already-scaled drain
        // again; at 0.5 it would halve every frame toward zero.
        __state = new Saved { Run = __instance.m_runStaminaDrain, Swim = __instance.m_swimStaminaDrain };
        __instance.m_runStaminaDrain *= Plugin.RunStaminaDrain.Value;
        __instance.m_swimStaminaDrain *= Plugin.SwimStaminaDrain.Value;
    }

    static void Finalizer(Sadle __instance, Saved __state)
    {
        __instance.m_runStaminaDrain = __state.Run;
        __instance.m_swimStaminaDrain = __state.Swim;
    }
}

[HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateStamina))]
internal static class StaminaRegenPatch
{
    internal struct Saved { public float Fed, Hungry; }

    static void Prefix(Sadle __instance, out Saved __state)
    {
        __state = new Saved { Fed = __instance.m_staminaRegen, Hungry = __instance.m_staminaRegenHungry };
        __instance.m_staminaRegen *= Plugin.StaminaRegen.Value;
        // Fed and hungry regeneration share one multiplier.
        __instance.m_staminaRegenHungry *= Plugin.StaminaRegen.Value;
    }

    static void Finalizer(Sadle __instance, Saved __state)
    {
        __instance.m_staminaRegen = __state.Fed;
        __instance.m_staminaRegenHungry = __state.Hungry;
    }
}

// Scales the ridden creature's move speeds for the duration of UpdateWalking
// and restores them afterwards.
[HarmonyPatch(typeof(Character), nameof(Character.UpdateWalking))]
internal static class RideSpeedPatch
{
    internal struct Saved { public bool Active; public float Jog, Walk, Run; }

    static void Prefix(Character __instance, out Saved __state)
    {
        __state = default;
        // Players and creatures with no rider are left as they are; Active stays false so the
        // Finalizer skips.
        if (__instance.IsPlayer() || !__instance.HaveRider())
            return;
        __state = new Saved { Active = true, Jog = __instance.m_speed, Walk = __instance.m_walkSpeed,
            Run = __instance.m_runSpeed };
        RobotSkin skin = __instance.GetComponent<RobotSkin>();
        // The robot factor multiplies every speed, so with defaults the run speed scales by
        // 1.5*1.2 = 1.8.
        float robot = skin && skin.IsRobot ? Plugin.RobotSpeed.Value : 1f;
        // The jog speed uses the walk multiplier, not a separate one.
        __instance.m_speed *= Plugin.WalkSpeed.Value * robot;
        __instance.m_walkSpeed *= Plugin.WalkSpeed.Value * robot;
        __instance.m_runSpeed *= Plugin.RunSpeed.Value * robot;
    }

    static void Finalizer(Character __instance, Saved __state)
    {
        if (!__state.Active)
            return;
        __instance.m_speed = __state.Jog;
        __instance.m_walkSpeed = __state.Walk;
        __instance.m_runSpeed = __state.Run;
    }
}
