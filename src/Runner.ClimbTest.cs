/*
 * Runs the split-screen climbing test as a coroutine and reports each check through the note
 * callback. A log listener counts the game's refusal messages for the whole run, while a local
 * `Count` tallies them into three counters. Before any climbing, it records which perlin shake
 * each player resolves to by switching `Ctx` per player. It also checks every static component
 * holder for sharing between players. It then starts `Pump` and runs `ClimbRounds` and
 * `PassOutAndCarry`, optionally repeating the rounds on the island. Every `Ctx.Enter` to another
 * player is followed by `Ctx.Enter(1)`, so code after each block runs as player 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Zorro.Core.CLI;

namespace PeakSplitScreen;

public partial class Runner : MonoBehaviour
{
    /// <summary>
    /// pads and all per-player arrays are indexed by player number 1..n, and note takes a check
    /// name, a pass flag and a detail string.
    /// </summary>
    private IEnumerator ClimbTest(List<Gamepad> pads, int n, Action<string, bool, string> note, string dir)
    {
        // Let go / stop climbing / climb-jump / die must never do anything. Run the climbing
        // rounds and count the requests PEAK refuses.
        var refusedStop = 0;
        var refusedJump = 0;
        var refusedOther = 0;
        // Matches by substring, so one message containing two phrases raises two counters, and
        // let-go and stop-climbing share one counter.
        void Count(string msg, string _, LogType __)
        {
            if (msg.Contains("requesting let go"))
            {
                refusedStop++;
            }
            if (msg.Contains("requesting stop climbing"))
            {
                refusedStop++;
            }
            if (msg.Contains("is requesting climb jump"))
            {
                refusedJump++;
            }
            if (msg.Contains("is requesting pass out") || msg.Contains("is requesting death"))
            {
                refusedOther++;
            }
        }
        // Counts every message logged until the handler is removed near the end, including those
        // raised inside `ClimbRounds` and `PassOutAndCarry`.
        UnityEngine.Application.logMessageReceived += Count;
        // Sized n + 1 so a player's number is its index; slot 0 stays null.
        var characters = new Character[n + 1];
        for (var i = 1; i <= n; i++)
        {
            characters[i] = Split.CharOf(i);
        }

        // Every GamefeelHandler in the scene and the player it belongs to.
        foreach (var handler in FindObjectsByType<GamefeelHandler>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            Debug.Log($"[SplitScreen] climb test: GamefeelHandler at {PathOf(handler.transform)}, belongs to player {Owners.Of(handler)}");
        }

        // The perlin shake that GamefeelHandler.instance resolves to for each player.
        for (var owner = 1; owner <= n; owner++)
        {
            // While player owner is entered, `GamefeelHandler.instance` resolves for that player;
            // the finally restores player 1 even if the read throws.
            Ctx.Enter(owner);
            try
            {
                // A missing handler stores null, which later fails the own-screen-shake check.
                seatShake[owner] = GamefeelHandler.instance ? GamefeelHandler.instance.perlin : null;
            }
            finally
            {
                Ctx.Enter(1);
            }
            Debug.Log($"[SplitScreen] climb test: player {owner}'s camera shakes with {PathOf(seatShake[owner] ? seatShake[owner].transform : null)}");
        }

        // Every static component field and Singleton Instance in the game's assembly, read
        // once as it is and once as player 2, to see which are shared between players.
        // Generic type definitions are skipped.
        {
            var notes = new List<string>();
            // Only types from the assembly that defines `Character` are scanned.
            foreach (var t in typeof(Character).Assembly.GetTypes())
            {
                if (t.IsGenericTypeDefinition || !typeof(UnityEngine.Component).IsAssignableFrom(t))
                {
                    continue;
                }
                // `DeclaredOnly` keeps an inherited static from being listed again under every
                // subclass, and `IsLiteral` drops constants.
                var holders = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsLiteral && typeof(UnityEngine.Component).IsAssignableFrom(f.FieldType))
                    .Select(f => (name: f.Name, get: (Func<object>)(() => f.GetValue(null))))
                    .ToList();
                // Walks the whole base chain, so a type deriving from `Singleton<>` indirectly
                // still gets its `Instance` read.
                for (var b = t.BaseType; b != null; b = b.BaseType)
                {
                    if (b.IsGenericType && b.GetGenericTypeDefinition() == typeof(Zorro.Core.Singleton<>))
                    {
                        var pi = b.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                        if (pi != null)
                        {
                            holders.Add(("Singleton.Instance", () => pi.GetValue(null)));
                        }
                    }
                }
                foreach (var h in holders)
                {
                    // A throwing getter is swallowed; the holder is then logged only if the first
                    // read already returned a live component.
                    object value = null, asPlayer2 = null;
                    try
                    {
                        value = h.get();
                        Ctx.Enter(2);
                        asPlayer2 = h.get();
                    }
                    catch
                    {
                    }
                    finally
                    {
                        Ctx.Enter(1);
                    }
                    // The implicit bool test on a Component also skips objects Unity has
                    // destroyed.
                    if (value is UnityEngine.Component comp && comp)
                    {
                        // SHARED means both reads returned the very same object, for example one
                        // camera reached by player 1 and by player 2.
                        notes.Add($"{t.Name}.{h.name} at {PathOf(comp.transform)}: {(ReferenceEquals(value, asPlayer2) ? "SHARED" : "per player")}");
                    }
                }
            }
            // Sorting alphabetically keeps the log order stable between runs regardless of type
            // enumeration order.
            foreach (var line in notes.OrderBy(l => l))
            {
                Debug.Log($"[SplitScreen] singleton {line}");
            }

            // Passes only when all n shakes exist and are distinct; with n = 2 and both players
            // resolving to one perlin, `Distinct().Count()` is 1, not 2, so it fails.
            note("every player has their own screen shake",
                Enumerable.Range(1, n).All(i => seatShake[i])
                    && Enumerable.Range(1, n).Select(i => seatShake[i]).Distinct().Count() == n,
                string.Join(", ", Enumerable.Range(1, n).Select(i => $"player {i}: {PathOf(seatShake[i] ? seatShake[i].transform : null)}")));
        }

        // Each player's climb, jump and sprint controls, pressed by Pump while the rounds run.
        var climb = new InputControl[n + 1];
        var jump = new InputControl[n + 1];
        var sprint = new InputControl[n + 1];
        for (var i = 1; i <= n; i++)
        {
            climb[i] = ControlFor(i, pads[i], "UsePrimary");
            jump[i] = ControlFor(i, pads[i], "Jump");
            // Falls back to the toggle binding when `ControlFor` finds no Sprint control.
            sprint[i] = ControlFor(i, pads[i], "Sprint") ?? ControlFor(i, pads[i], "SprintToggle");
        }
        Debug.Log($"[SplitScreen] climb test controls: {string.Join("; ", Enumerable.Range(1, n).Select(i => $"{i} climb {climb[i]?.path}, jump {jump[i]?.path}, sprint {sprint[i]?.path}"))}");
        // Pump runs as its own coroutine alongside the rounds, and the flag is cleared again once
        // all rounds finish.
        pumping = true;
        StartCoroutine(Pump(pads, n));

        // Climbing rounds on the airport first.
        yield return ClimbRounds(pads, n, note, dir, characters, climb, jump, sprint, "airport");
        // Counters are cumulative from subscription, so this covers everything logged so far.
        note("no climbing requests refused (airport)", refusedStop == 0 && refusedJump == 0 && refusedOther == 0,
            $"PEAK refused: {refusedStop} let-go/stop-climbing requests, {refusedJump} climb-jumps, {refusedOther} pass-out/death requests");

        // Then passing out and carrying.
        yield return PassOutAndCarry(pads, n, note, dir, characters, climb);

        // With -climb-island, fly to the island from the check-in kiosk and run the
        // climbing rounds there too.
        if (Environment.GetCommandLineArgs().Contains("-climb-island"))
        {
            // Snapshots the counters so the island verdict covers only later refusals; 2 before
            // and 5 after reports 3.
            var beforeStop = refusedStop;
            var beforeJump = refusedJump;
            var beforeOther = refusedOther;
            var kiosk = FindAnyObjectByType<AirportCheckInKiosk>();
            if (!kiosk)
            {
                note("island climbing", false, "no check-in kiosk");
            }
            else
            {
                // Start the flight, then wait for the island scene and for every player to spawn.
                var fromScene = SceneManager.GetActiveScene().name;
                // Both waits use real time, so timeScale changes do not stretch them, and a
                // timeout falls through to the next step.
                kiosk.StartGame(0);
                var stamp = Time.realtimeSinceStartup;
                // Waits up to 120 s for the active scene name to change away from the airport.
                while (SceneManager.GetActiveScene().name == fromScene && Time.realtimeSinceStartup - stamp < 120f)
                {
                    yield return null;
                }
                stamp = Time.realtimeSinceStartup;
                // Then up to 180 s for split-screen to report active, all players spawned, views
                // ready and a local character present.
                while ((!Split.Active || !Split.AllSpawned || !Split.ViewsReady || !Character.localCharacter)
                       && Time.realtimeSinceStartup - stamp < 180f)
                {
                    yield return null;
                }
                // Give the spawn a moment, then wait until nobody is passed out.
                var waitStart = Time.realtimeSinceStartup;
                yield return new WaitForSeconds(5f);
                // Players whose character is missing are ignored rather than blocking the wait.
                while (Enumerable.Range(1, n).Any(j => Split.CharOf(j) && (Split.CharOf(j).data.passedOut || Split.CharOf(j).data.fullyPassedOut))
                       && Time.realtimeSinceStartup - waitStart < 60f)
                {
                    yield return null;
                }
                // Refresh the characters and shakes for the new scene.
                yield return new WaitForSeconds(2f);
                // The island scene has new characters and shakes, so both arrays are refilled
                // before reuse.
                for (var c = 1; c <= n; c++) { characters[c] = Split.CharOf(c); }
                for (var c = 1; c <= n; c++) { Ctx.Enter(c); try { seatShake[c] = GamefeelHandler.instance ? GamefeelHandler.instance.perlin : null; } finally { Ctx.Enter(1); } }
                yield return ClimbRounds(pads, n, note, dir, characters, climb, jump, sprint, "island");
                note("no climbing requests refused (island)",
                    refusedStop == beforeStop && refusedJump == beforeJump && refusedOther == beforeOther,
                    $"PEAK refused: {refusedStop - beforeStop} let-go/stop-climbing requests, {refusedJump - beforeJump} climb-jumps, {refusedOther - beforeOther} pass-out/death requests");
            }
        }
        // Stops the pumping and the counting before the final shake summary is logged.
        pumping = false;
        UnityEngine.Application.logMessageReceived -= Count;
        // `shakeFrom` is filled outside this method; entries are logged from the most frequent
        // shake source down.
        foreach (var entry in shakeFrom.OrderByDescending(kv => kv.Value))
        {
            Debug.Log($"[SplitScreen] climb test shakes: {entry.Value} x {entry.Key}");
        }
    }
}
