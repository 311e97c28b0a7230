using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakSplitScreen;

public static class Entry
{
    internal static Harmony H;

    /// <summary>
    /// Runs once: H is set before any patch, so a patch that throws is not retried on a later call,
    /// and the Runner and the scene hook are still added after a failure.
    /// </summary>
    public static void Init()
    {
        if (H != null)
        {
            return;
        }
        H = new Harmony("peak.splitscreen");
        // One failing patch skips every patch after it in this block.
        try
        {
            H.Patch(AccessTools.Method(typeof(MainMenu), "Start"),
                postfix: new HarmonyMethod(typeof(Menu), nameof(Menu.AfterMenuStart)));
            Net.Patch(H);
            Extras.Patch(H);
            PerView.Patch(H);
            // log every SpawnMyPlayerCharacter attempt, with what may block it
            H.Patch(AccessTools.Method(typeof(CharacterSpawner), nameof(CharacterSpawner.SpawnMyPlayerCharacter)),
                prefix: new HarmonyMethod(typeof(Entry), nameof(BeforeSpawn)));
            // Test-only hooks are decided here, once; turning test mode on later adds none of
            // them.
            if (Runner.AutoTestWanted)
            {
                // log what each split view's input reads
                H.Patch(AccessTools.Method(typeof(CharacterInput), nameof(CharacterInput.Sample)),
                    postfix: new HarmonyMethod(typeof(Entry), nameof(LogSample)));
                // verification only: count camera shakes through PerlinShake's own AddShake
                H.Patch(AccessTools.Method(typeof(PerlinShake), nameof(PerlinShake.AddShake),
                    new[] { typeof(float), typeof(float), typeof(float) }),
                    postfix: new HarmonyMethod(typeof(Runner), nameof(Runner.CountShake)));
                // and notice a made sound: the game's own sound call
                H.Patch(AccessTools.Method(typeof(SFX_Player), nameof(SFX_Player.PlaySFX)),
                    postfix: new HarmonyMethod(typeof(Runner), nameof(Runner.SoundAsked)));
                // and every step of the backpack-pickup path
                foreach (var step in new System.Reflection.MethodBase[]
                {
                    AccessTools.Method(typeof(BackpackWheel), nameof(BackpackWheel.Choose)),
                    AccessTools.Method(typeof(Item), nameof(Item.RequestPickup)),
                    AccessTools.Method(typeof(Item), nameof(Item.DenyPickupRPC)),
                    AccessTools.Method(typeof(CharacterItems), nameof(CharacterItems.OnPickupAccepted)),
                    AccessTools.Method(typeof(Item), nameof(Item.PutInBackpackRPC)),
                })
                    if (step != null)
                    {
                        // AccessTools.Method gives null for a method it cannot find, and such a
                        // step is simply not logged.
                        H.Patch(step, prefix: new HarmonyMethod(typeof(Runner), nameof(Runner.LogBackpackStep)));
                    }
                // and who interacts with an item
                H.Patch(AccessTools.Method(typeof(Item), nameof(Item.Interact)),
                    prefix: new HarmonyMethod(typeof(Runner), nameof(Runner.LogItemInteract)));
            }
            H.Patch(AccessTools.Method(typeof(CharacterInput), nameof(CharacterInput.Init)),
                postfix: new HarmonyMethod(typeof(Entry), nameof(AfterInputInit)));
            // split players are not Photon actors: give each a stable id outside the Photon range
            H.Patch(AccessTools.Method(typeof(Player), nameof(Player.AssignUserID)),
                prefix: new HarmonyMethod(typeof(Entry), nameof(BeforeAssignUserID)));
            Patches.Apply(H);
            AreaEffects.Patch(H);
        }
        catch (System.Exception e)
        {
            Debug.LogError("[SplitScreen] could not hook the game: " + e);
        }

        var go = new GameObject("PeakSplitScreen");
        // Kept across scene loads so the Runner and its coroutines outlive the menu scene.
        Object.DontDestroyOnLoad(go);
        go.AddComponent<Runner>();
        // reset the shared state on every scene change
        UnityEngine.SceneManagement.SceneManager.sceneLoaded +=
            (_, _) =>
            {
                // Seat-to-view ownership refers to views of the old scene, which are gone after a
                // load.
                Owners.Clear();
                Split.SceneChanged();
            };
        Debug.Log("[SplitScreen] loaded");
    }

    // a split view's own CharacterInput uses the actions of its own seat, not the source's
    private static void AfterInputInit()
    {
        // Seat one keeps the game's own action set; only seats two and up switch.
        if (Split.Active && Ctx.Cur >= 2)
        {
            Split.UseActionsOf(Ctx.Cur);
        }
    }

    /// <summary>
    /// One entry per CharacterInput instance id, and entries are never removed.
    /// </summary>
    private static readonly Dictionary<int, float> lastSampleLog = new();

    // once per second per instance: Sample runs every frame
    private static void LogSample(CharacterInput __instance)
    {
        if (!Split.Active || !Runner.AutoTestWanted)
        {
            return;
        }
        int key = __instance.GetInstanceID();
        // Real time, so the throttle still works while timeScale is zero.
        if (lastSampleLog.TryGetValue(key, out float lastTime) && Time.realtimeSinceStartup - lastTime < 1f)
        {
            return;
        }
        lastSampleLog[key] = Time.realtimeSinceStartup;
        var move = CharacterInput.action_move;
        Debug.Log($"[SplitScreen] input {__instance.name} as player {Ctx.Cur}: move {__instance.movementInput}, " +
            $"asset {(move?.actionMap?.asset == InputSystem.actions ? "game set" : "own copy")}, devices " +
            $"{string.Join("+", move?.actionMap?.asset?.devices?.Select(d => d.name) ?? new string[0])}, " +
            $"scheme {Zorro.ControllerSupport.InputHandler.GetCurrentUsedInputScheme()}");
    }

    // split players are not Photon actors: give each view a stable id outside Photon's own range, keyed
    // by the seat that owns the view
    private static void BeforeAssignUserID(Player __instance, ref ulong userID)
    {
        if (!Split.Active)
        {
            return;
        }
        int seat = Owners.OfView(__instance.photonView);
        if (seat >= 2)
        {
            // Seat 3 gets 900000003; a view whose seat is below two keeps the id the game passes
            // in.
            userID = 900_000_000UL + (ulong)seat;
        }
    }

    // seats two and up get their own elevator spot; then log what the game sees
    private static void BeforeSpawn(CharacterSpawner __instance,
        CharacterSpawner.SpawnFlavor spawnFlavor, ref Transform spawnOverride)
    {
        if (!Split.Active)
        {
            return;
        }
        // elevator spawns without an override get their own spot, one per seat
        if (spawnFlavor == CharacterSpawner.SpawnFlavor.Elevator && spawnOverride == null && Ctx.Cur >= 2)
        {
            // When no spot is found the override stays null and the game uses its own elevator
            // spawn.
            spawnOverride = AirportElevators.SpotFor(Ctx.Cur) ?? spawnOverride;
        }
        var spawner = Traverse.Create(__instance);
        Debug.Log($"[SplitScreen] spawn as player {Ctx.Cur}: actor {Photon.Pun.PhotonNetwork.LocalPlayer?.ActorNumber}, " +
            $"hasSpawnedPlayer {spawner.Field("hasSpawnedPlayer").GetValue()}, " +
            $"canSpawn {spawner.Property("CanSpawnCharacters").GetValue()}, " +
            $"localCharacter {(Character.localCharacter ? Character.localCharacter.name : "none")}");
    }
}

// A spawn spot per seat in its own airport elevator: the elevators are found by their "ElevatorPing" child,
// ordered by distance from the main spawn point, and each spot keeps the main spawn's offset from the
// nearest elevator. Null until the level has at least two of them.
internal static class AirportElevators
{
    /// <summary>
    /// Indexed by seat, so seats run from 0 to 4; each spot is parented to a lift and goes with its
    /// level.
    /// </summary>
    private static readonly Transform[] spots = new Transform[Split.MaxPlayers + 1];

    internal static Transform SpotFor(int seat)
    {
        // A destroyed Transform tests false, so a spot left from an earlier level is rebuilt here.
        if (spots[seat])
        {
            return spots[seat];
        }
        var main = SpawnPoint.allSpawnPoints.FirstOrDefault(p => p);
        if (!main)
        {
            return null;
        }
        // Distinct because one elevator may hold several pings; inactive objects are not found.
        var elevators = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Where(t => t.name == "ElevatorPing" && t.parent)
            .Select(t => t.parent).Distinct().OrderBy(t => Vector3.Distance(t.position, main.transform.position)).ToList();
        if (elevators.Count < 2)
        {
            return null;
        }
        // Main spawn at (10,0,5) and nearest elevator at (8,0,5) give offset (2,0,0) in every
        // elevator; it is in world space, not turned with each lift.
        var offset = main.transform.position - elevators[0].position;
        // With three elevators, seat 2 takes the second nearest, seat 3 the third, and seat 4
        // wraps to the nearest, the main spawn's own.
        var lift = elevators[(seat - 1) % elevators.Count];
        var spot = new GameObject($"SplitScreen spawn (player {seat})").transform;
        // Parented so the spot moves with the lift.
        spot.SetParent(lift, true);
        spot.SetPositionAndRotation(lift.position + offset, main.transform.rotation);
        Debug.Log($"[SplitScreen] player {seat} arrives in {lift.name} at {spot.position}");
        return spots[seat] = spot;
    }
}
