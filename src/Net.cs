using HarmonyLib;
using Photon.Pun;

namespace PeakSplitScreen;

// The network checks per seat: the master check answers for the seat that is running, host
// rights can be lent for a call, and the spawner's step runs again as each extra seat that has no
// character yet.
internal static class Net
{
    // Above zero while host rights are lent (Extras: backpack sync).
    internal static int HostRights;

    private static HarmonyMethod M(string name) => new(typeof(Net), name);

    internal static void Patch(Harmony h)
    {
        h.Patch(AccessTools.PropertyGetter(typeof(PhotonNetwork), nameof(PhotonNetwork.IsMasterClient)), postfix: M(nameof(Master)));
        h.Patch(AccessTools.Method(typeof(CharacterSpawner), "Update"), postfix: M(nameof(SpawnForOthers)));
    }

    // In an offline room every seat reads as master: only seat one is, unless rights are lent.
    private static void Master(ref bool __result)
    {
        if (Split.Active) __result = Ctx.Cur == 1 || HostRights > 0;
    }

    // The spawner spawns whoever is the local player; each extra seat without a character gets
    // the same step as itself. Reentry keeps the repeats from fanning out or being switched back.
    private static void SpawnForOthers(CharacterSpawner __instance)
    {
        if (!Split.Active || Ctx.Reentry || Ctx.Cur != 1) return;
        int was = Ctx.Cur;
        Ctx.Reentry = true;
        try
        {
            for (int seat = 2; seat <= Split.Count; seat++)
            {
                if (Split.HasChar(seat)) continue;
                try { Ctx.Enter(seat); Traverse.Create(__instance).Method("Update").GetValue(); }
                catch (System.Exception e) { Patches.Report("spawner for player " + seat, e); }
            }
        }
        finally { Ctx.Enter(was); Ctx.Reentry = false; }
    }
}
