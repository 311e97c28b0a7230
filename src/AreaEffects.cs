using System;
using HarmonyLib;
using UnityEngine;

namespace PeakSplitScreen;

/// <summary>
/// Sleep orbs, mass afflictions and the infinite-stamina aura only touch Character.localCharacter,
/// so each of them is run again for every other local player.
/// </summary>
internal static class AreaEffects
{
    // refreshTick and targetCharacter are private, so their accessors are resolved once.
    private static readonly AccessTools.FieldRef<Peak.Afflictions.Affliction_RadiateInfiniteStam, float> radiateTick =
        AccessTools.FieldRefAccess<Peak.Afflictions.Affliction_RadiateInfiniteStam, float>("refreshTick");
    private static readonly AccessTools.FieldRef<Bugfix, Character> tickHost =
        AccessTools.FieldRefAccess<Bugfix, Character>("targetCharacter");

    private static HarmonyMethod M(string name) => new(typeof(AreaEffects), name);

    internal static void Patch(Harmony h)
    {
        h.Patch(AccessTools.Method(typeof(OrbThatMakesYouSleepy), "Tick"), postfix: M(nameof(OrbForOthers)));
        h.Patch(AccessTools.Method(typeof(Action_ApplyMassAffliction), "TryAddAfflictionToLocalCharacter"), postfix: M(nameof(MassForOthers)));
        h.Patch(AccessTools.Method(typeof(Peak.Afflictions.Affliction_RadiateInfiniteStam), "UpdateEffectNetworked"),
            prefix: M(nameof(RadiateBefore)), postfix: M(nameof(RadiateForOthers)));

        // Bugfix.LateUpdate runs as the player its target character belongs to.
        h.Patch(AccessTools.Method(typeof(Bugfix), "LateUpdate"),
            prefix: M(nameof(AsTickHost)), finalizer: M(nameof(RestoreSeat)));
    }

    private static void ForOthers(Action run)
    {
        // The re-run calls a patched method, so its postfix lands here again; this flag stops that
        // from fanning out recursively.
        if (!Split.Active || Ctx.Reentry) return;
        int was = Ctx.Cur;
        Ctx.Reentry = true;
        try
        {
            for (int s = 1; s <= Split.Count; s++)
            {
                // Skip the seat the original call already handled, and seats from two up that have
                // no character yet.
                if (s == was || s >= 2 && !Split.HasChar(s)) continue;
                // Each seat has its own catch, so one failing player does not stop the rest.
                try
                {
                    Ctx.Enter(s);
                    if (Character.localCharacter) run();
                }
                catch (Exception e) { Patches.Report("area effect for player " + s, e); }
            }
        }
        finally { Ctx.Enter(was); Ctx.Reentry = false; }
    }

    private static void OrbForOthers(OrbThatMakesYouSleepy __instance) => ForOthers(__instance.Tick);

    private static void MassForOthers(Action_ApplyMassAffliction __instance, bool force)
    {
        // Only unforced calls are repeated, and each repeat passes false itself.
        if (!force) ForOthers(() => __instance.TryAddAfflictionToLocalCharacter(false));
    }

    private static void RadiateBefore(Peak.Afflictions.Affliction_RadiateInfiniteStam __instance, out float __state)
    {
        // Record refreshTick before the original runs, so the postfix can tell whether it
        // advanced.
        __state = radiateTick(__instance);
    }

    // The aura only heals Character.localCharacter; every other local player within its radius gets the same
    // infinite stamina.
    private static void RadiateForOthers(Peak.Afflictions.Affliction_RadiateInfiniteStam __instance, float __state)
    {
        // Only act on the calls where refreshTick advanced.
        if (radiateTick(__instance) <= __state) return;
        Character from = __instance.character;
        if (!from) return;
        ForOthers(delegate
        {
            Character me = Character.localCharacter;
            // The same radius test applies to every other local player.
            if (Vector3.Distance(me.Center, from.Center) <= __instance.radius)
                me.refs.afflictions.AddAffliction(new Peak.Afflictions.Affliction_InfiniteStamina(1f), false);
        });
    }

    private static void AsTickHost(Bugfix __instance, out int __state)
    {
        // Set before any early return, so RestoreSeat always has a seat to compare against.
        __state = Ctx.Cur;
        if (!Split.Active || Ctx.Reentry) return;
        Character host = tickHost(__instance);
        // Seat 0 means the target is not a local player, so the context stays as it is.
        int seat = host ? Split.SeatOfChar(host) : 0;
        if (seat > 0 && seat != Ctx.Cur) Ctx.Enter(seat);
    }

    private static Exception RestoreSeat(int __state, Exception __exception)
    {
        // This finalizer runs even when LateUpdate throws. Returning __exception rethrows it, and
        // a failure to restore is reported so it does not replace that exception.
        try { if (Ctx.Cur != __state) Ctx.Enter(__state); }
        catch (Exception e) { Patches.Report("AreaEffects.RestoreSeat", e); }
        return __exception;
    }
}
