using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeakSplitScreen;

/// <summary>
/// Smaller systems that otherwise act only for player one: the gamepad wheel, backpack visuals,
/// backpack sync, voice, and where sounds play.
/// </summary>
internal static class Extras
{
    // Counts how many sounds were played as each seat, for the automated test.
    internal static readonly int[] SoundsBySeat = new int[Split.MaxPlayers + 1];

    /// <summary>
    /// Resolved once in Patch and called by reflection from PreWheel.
    /// </summary>
    private static MethodInfo testSelect;

    private static HarmonyMethod M(string name) => new(typeof(Extras), name);

    internal static void Patch(Harmony h)
    {
        testSelect = AccessTools.Method(typeof(UIWheel), "TestSelectSliceGamepad");
        h.Patch(AccessTools.Method(typeof(UIWheel), "TestGamepadInput"), prefix: M(nameof(PreWheel)));

        h.Patch(AccessTools.Method(typeof(SFX_Player), "PlaySFX"), prefix: M(nameof(PrePlaySfx)), finalizer: M(nameof(FinCtx)));
        h.Patch(AccessTools.Method(typeof(SFX_Instance), "PlayFromSource"), postfix: M(nameof(PostPlayFromSource)));

        h.Patch(AccessTools.Method(typeof(BackpackVisuals), "RefreshVisuals"), prefix: M(nameof(PreAsHost)), finalizer: M(nameof(FinCtx)));
        h.Patch(AccessTools.Method(typeof(BackpackVisuals), "RemoveVisuals"), prefix: M(nameof(PreAsHost)), finalizer: M(nameof(FinCtx)));

        // Backpack sync runs with host rights lent for the duration of the call.
        h.Patch(AccessTools.Method(typeof(CharacterBackpackHandler), "LateUpdate"), prefix: M(nameof(HostRightsOn)), finalizer: M(nameof(HostRightsOff)));

        // Only player one is assigned as the voice client.
        MethodInfo voice = AccessTools.Method(typeof(VoiceClientHandler), "LocalPlayerAssigned");
        // If the method is not found, voice is left unpatched.
        if (voice != null) h.Patch(voice, prefix: M(nameof(OnlyPlayer1Voice)));
    }

    /// <summary>
    /// Returning false skips assignment for seats two and up.
    /// </summary>
    private static bool OnlyPlayer1Voice() => !Split.Active || Ctx.Cur < 2;

    private static void HostRightsOn() => Net.HostRights++;

    private static Exception HostRightsOff(Exception __exception)
    {
        // The guard keeps the counter from going below zero.
        if (Net.HostRights > 0) Net.HostRights--;
        return __exception;
    }

    private static void PreAsHost(out int __state)
    {
        __state = Ctx.Cur;
        // __state keeps the entering seat, so FinCtx can switch back after the call.
        if (Split.Active) Ctx.Enter(1);
    }

    // Players two and up select wheel slices with their own stick direction instead of the shared gamepad input.
    private static bool PreWheel(UIWheel __instance)
    {
        if (!Split.Active || Ctx.Cur < 2) return true;
        // The selection runs with this seat's stick vector. Returning false skips the shared
        // gamepad read.
        testSelect.Invoke(__instance, new object[] { Split.WheelVector(Ctx.Cur) });
        return false;
    }

    // A sound plays as the seat nearest to its position, so it comes out of that player's listener.
    private static void PrePlaySfx(Vector3 position, out int __state)
    {
        __state = Ctx.Cur;
        // Until the views are ready, the sound plays under the current seat.
        if (!Split.Active || !Split.ViewsReady) return;
        int seat = Split.NearestSeat(position);
        // The array has room for seats 0 to 4.
        if (Runner.AutoTestWanted) SoundsBySeat[seat]++;
        if (seat != Ctx.Cur) Ctx.Enter(seat);
    }

    private static Exception FinCtx(int __state, Exception __exception)
    {
        try { if (Ctx.Cur != __state) Ctx.Enter(__state); }
        catch (Exception e) { Patches.Report("Extras.FinCtx", e); }
        return __exception;
    }

    // Sources owned by players two and up play in 2D.
    private static void PostPlayFromSource(AudioSource source)
    {
        // A spatialBlend of 0 makes the source fully 2D, with no distance falloff or panning.
        if (Split.Active && source && Owners.Of(source) >= 2) source.spatialBlend = 0f;
    }
}
