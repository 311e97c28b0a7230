/*
 * Runs scripted coroutine checks for local split-screen players and reports each result through
 * the note callback as a description, a pass flag and a detail string. BackpackSwap has each
 * player wear a spawned backpack holding one item, then has every other player take that item out
 * and put it back. ClimbRounds moves everyone to a wall found near player 1 and runs rounds for
 * grabbing, letting go, jumping off, climb-jumping and tired shaking. Each action done for a
 * player is wrapped in Ctx.Enter for that player, and a finally block calls Ctx.Enter(1) so the
 * context returns to player 1 even when the action throws. Steps are spaced by WaitForSeconds or
 * by per-frame loops summing Time.deltaTime, so results depend on the game advancing between
 * yields.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Zorro.Core;
using TMPro;
#pragma warning disable CS0618

namespace PeakSplitScreen
{
    public partial class Runner : MonoBehaviour
    {
        /// <summary>
        /// Players are taken from cs and pads by index 1 to n. Runner.LogBackpack stays set for the
        /// whole run and is cleared after the last wearer.
        /// </summary>
        private IEnumerator BackpackSwap(List<Gamepad> pads, int n, Action<string, bool, string> note, Character[] cs)
        {
            // The item database must hold a Backpack item, because its name is used below with no
            // null check.
            Item backpackPrefab = ItemDatabase.Instance.itemLookup.Values.FirstOrDefault((Item i) => i is Backpack);
            // Prefers a backpackable item with "Sports" anywhere in its name, compared
            // case-insensitively. Otherwise it takes any non-backpack item that can go in a
            // backpack and has a main interaction, since the wearer is made to hold it through
            // Interact below.
            var contentPrefab = ItemDatabase.Instance.itemLookup.Values.FirstOrDefault((Item i) => i && i.name.IndexOf("Sports", StringComparison.OrdinalIgnoreCase) >= 0 && i.UIData != null && i.UIData.canBackpack)
                    ?? ItemDatabase.Instance.itemLookup.Values.FirstOrDefault((Item i) => i && !(i is Backpack) && i.UIData != null && i.UIData.canBackpack && i.UIData.hasMainInteract);
            Runner.LogBackpack = true;
            for (int p = 1; p <= n; p++)
            {
                Character wearer = cs[p];
                Ctx.Enter(p);
                try
                {
                    // Empties the wearer's hand by calling the non-public EquipSlot through
                    // reflection with no slot. This lets the later currentItem check show whether
                    // the spawned item ended up in hand.
                    if (wearer.data.currentItem)
                    {
                        AccessTools.Method(typeof(CharacterItems), "EquipSlot", null, null)
                            .Invoke(wearer.refs.items, new object[] { Optionable<byte>.None });
                    }
                }
                finally { Ctx.Enter(1); }
                // Spawns the backpack as a room item half a meter above the wearer's center. The
                // one-second wait gives it time to appear before its component is read.
                GameObject backpackObj = PhotonNetwork.InstantiateItemRoom(backpackPrefab.name, wearer.Center + Vector3.up * 0.5f, Quaternion.identity, true);
                yield return new WaitForSeconds(1f);
                // If nothing was spawned, bp stays null and the stash and wear steps below are
                // skipped.
                Backpack bp = backpackObj ? backpackObj.GetComponent<Backpack>() : null;
                GameObject contentObj = PhotonNetwork.InstantiateItemRoom(contentPrefab.name, wearer.Center + Vector3.up * 0.5f, Quaternion.identity, true);
                yield return new WaitForSeconds(1f);
                Item content = contentObj ? contentObj.GetComponent<Item>() : null;
                if (content)
                {
                    Ctx.Enter(p);
                    try { content.Interact(wearer); }
                    finally { Ctx.Enter(1); }
                }
                yield return new WaitForSeconds(1.5f);
                // Stashes into slot 0 only when the wearer holds something after the Interact.
                // Slot 0 is the slot that TryGetSpawnedItem checks later.
                if (bp && wearer.data.currentItem)
                {
                    Ctx.Enter(p);
                    try { bp.Stash(wearer, 0); }
                    finally { Ctx.Enter(1); }
                }
                yield return new WaitForSeconds(1.5f);
                if (bp)
                {
                    Ctx.Enter(p);
                    try { bp.Wear(wearer); }
                    finally { Ctx.Enter(1); }
                }
                yield return new WaitForSeconds(2f);
                // An empty backpack slot after wearing counts as a failure, and this wearer then
                // gets no take-out checks.
                if (((ItemSlot)wearer.player.backpackSlot).IsEmpty())
                    note($"player {p} puts on a full backpack", false, $"no backpack on");
                else
                {
                    var bRef = BackpackReference.GetFromEquippedBackpack(wearer);
                    // BagCount reads the backpack data each time it is called, so later calls see
                    // items that other players have removed or returned.
                    int BagCount() => bRef.GetData().itemSlots.Count(s => !s.IsEmpty());
                    int before = BagCount();
                    bool hasItem = bRef.GetVisuals() && bRef.GetVisuals().TryGetSpawnedItem(0, out var _);
                    note($"player {p} puts on a full backpack and its item is inside",
                         before == 1 && hasItem,
                         $"{contentPrefab.name}: backpack items {before}, item made inside the backpack {hasItem}");
                    // Take-out checks run only when exactly one item is inside. A count of 0 or 2
                    // skips to the next wearer.
                    if (before != 1) continue;
                    for (int q = 1; q <= n; q++)
                    {
                        if (q == p) continue;
                        Character taker = cs[q];
                        Ctx.Enter(q);
                        try
                        {
                            if (taker.data.currentItem)
                                AccessTools.Method(typeof(CharacterItems), "EquipSlot", null, null)
                                    .Invoke(taker.refs.items, new object[] { Optionable<byte>.None });
                        }
                        finally { Ctx.Enter(1); }
                        // Places the taker 1.3 m behind the wearer on the horizontal plane. For
                        // example, a wearer facing (0,0,1) gives a spot at Center minus (0,0,1.3).
                        // A facing straight up or down projects to zero, so world forward is used
                        // instead.
                        Vector3 fwd = Vector3.ProjectOnPlane(wearer.transform.forward, Vector3.up).normalized;
                        if (fwd == Vector3.zero) fwd = Vector3.forward;
                        Vector3 spot = wearer.Center - fwd * 1.3f;
                        // Casts from 2 m above the spot to 5 m below it against terrain. On a hit
                        // the taker warps 1.1 m above the ground point; otherwise the taker warps
                        // to the spot itself.
                        var hit = HelperFunctions.LineCheck(spot + Vector3.up * 2f, spot + Vector3.down * 5f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
                        taker.photonView.RPC("WarpPlayerRPC", RpcTarget.All,
                            hit.transform ? hit.point + Vector3.up * 1.1f : spot, false);
                        yield return new WaitForSeconds(1.5f);
                        Vector3 toward = wearer.Center - taker.Center;
                        // The yaw comes from atan2(x, z) of the direction to the wearer, with a
                        // fixed pitch of -10. For example, toward = (1,0,1) gives 45 degrees.
                        taker.data.lookValues = new Vector2(Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg, -10f);
                        yield return new WaitForSeconds(0.5f);
                        int takeBefore = BagCount();
                        Debug.Log($"[SplitScreen] backpack test: player {q} takes from player {p}'s backpack ({takeBefore} items), {Vector3.Distance(taker.Center, wearer.Center):0.0} m apart");
                        // Aim is cleared before X is held on the taker's pad for 1.5 s in a
                        // separate coroutine. After 0.25 s the aim is set, in the taker's context,
                        // to the value OpenWheelAimingAtSlot1 returns, so the button hold starts
                        // before the aim does.
                        Runner.aim = Vector2.zero;
                        StartCoroutine(HoldAim(pads[q], 1.5f, GamepadButton.X));
                        yield return new WaitForSeconds(0.25f);
                        Ctx.Enter(q);
                        try
                        {
                            Runner.aim = OpenWheelAimingAtSlot1(bRef, wearer);
                        }
                        finally { Ctx.Enter(1); }
                        yield return new WaitForSeconds(2.5f);
                        var got = taker.data.currentItem;
                        // Passes only when the taker holds an item and the bag lost exactly one.
                        // For example, takeBefore = 1 needs a count of 0.
                        note($"player {q} takes an item out of player {p}'s backpack",
                             got && BagCount() == takeBefore - 1,
                             $"player {q} holds {(got ? got.name : "nothing")}, backpack items {takeBefore} -> {BagCount()}");
                        // Repeats the same hold-and-aim sequence while the taker holds the item.
                        // Only a failure is reported, which happens when the count has not
                        // returned to takeBefore.
                        if (got)
                        {
                            Runner.aim = Vector2.zero;
                            StartCoroutine(HoldAim(pads[q], 1.5f, GamepadButton.X));
                            yield return new WaitForSeconds(0.25f);
                            Ctx.Enter(q);
                            try
                            {
                                Runner.aim = OpenWheelAimingAtSlot1(bRef, wearer);
                            }
                            finally { Ctx.Enter(1); }
                            yield return new WaitForSeconds(2.2f);
                            if (BagCount() != takeBefore)
                                note($"player {q} puts it back in player {p}'s backpack", false,
                                     $"backpack items {BagCount()} (expected {takeBefore})");
                        }
                    }
                }
            }
            LogBackpack = false;
        }

        /// <summary>
        /// Every per-player array is sized n + 1 and indexed from 1. Index 0 is unused. The wall's
        /// stands and faces are the exception: FindClimbWall fills them from 0.
        /// </summary>
        private IEnumerator ClimbRounds(List<Gamepad> pads, int n, Action<string, bool, string> note, string dir, Character[] cs, InputControl[] climb, InputControl[] jump, InputControl[] sprint, string where)
        {
            // Searches for the wall from player 1's center. If none is found, every climbing round
            // is skipped.
            if (!Runner.FindClimbWall(cs[1].Center, n, out var stands, out var faces, out string wallInfo))
            {
                note(string.Concat("climbing wall found (", where, ")"), false, "no tall climbable wall with room for everyone within 90 m");
                yield break;
            }
            else
            {
                note(string.Concat("climbing wall found (", where, ")"), true, wallInfo);
            }
            // Warps each player p to stands[p - 1] and turns them to face faces[p - 1] with zero
            // pitch, then waits 1.5 s. It runs before each round so every round starts from the
            // same spots.
            IEnumerator BackToTheWall()
            {
                for (int p = 1; p <= n; p++)
                {
                    cs[p].photonView.RPC("WarpPlayerRPC", RpcTarget.All, stands[p - 1], false);
                    cs[p].data.lookValues = new Vector2(Mathf.Atan2(faces[p - 1].x, faces[p - 1].z) * Mathf.Rad2Deg, 0f);
                }
                yield return new WaitForSeconds(1.5f);
            }
            // Records the injury status before any round so the final report can show the change.
            var injury0 = new float[n + 1];
            for (int p = 1; p <= n; p++)
                injury0[p] = cs[p].refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            yield return BackToTheWall();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "splitscreen-test-climb-" + where + "-0.png"));
            // y0 holds the starting height and y1 the highest height seen while climbing. Both
            // start equal, so a player who never climbs shows 0 m.
            float[] y0 = new float[n + 1], y1 = new float[n + 1];
            bool[] wasClimbing = new bool[n + 1];
            var minStamina = new float[n + 1];
            for (int p = 1; p <= n; p++)
            {
                y0[p] = y1[p] = cs[p].Center.y;
                minStamina[p] = 1f;
            }
            // Sends up-stick together with the climb controls to all n players. The 4.1 s frame
            // loop then samples each player.
            WantAll(n, Vector2.up, climb);
            bool shotTaken = false;
            for (float t = 0f; t < 4.1f; t += Time.deltaTime)
            {
                for (int p = 1; p <= n; p++)
                {
                    // The flag is ORed each frame, so a single climbing frame counts as a grab.
                    // Stamina keeps its lowest value, starting from 1.
                    wasClimbing[p] |= cs[p].data.isClimbing;
                    if (cs[p].data.isClimbing) y1[p] = Mathf.Max(y1[p], cs[p].Center.y);
                    minStamina[p] = Mathf.Min(minStamina[p], cs[p].data.currentStamina);
                }
                // Takes a single mid-climb screenshot on the first frame after 2.5 s.
                if (!shotTaken && t > 2.5f)
                {
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "splitscreen-test-climb-" + where + "-1.png"));
                    shotTaken = true;
                }
                yield return null;
            }
            WantAll(n, Vector2.zero);
            for (int p = 1; p <= n; p++)
                note(string.Format("player {0} grabs the wall and climbs ({1})", p, where), wasClimbing[p] && y1[p] - y0[p] > 1f,
                     string.Format("grabbed {0}, climbed {1:0.0} m in 4 s, stamina down to {2:0.00}", wasClimbing[p], y1[p] - y0[p], minStamina[p]));
            yield return new WaitForSeconds(0.1f);
            // Climbing is sampled about 1.1 s after input is zeroed and again 2 s later. Passing
            // requires being off the wall at both samples.
            var stillOnAfter1s = new bool[n + 1];
            yield return new WaitForSeconds(1f);
            for (int p = 1; p <= n; p++) stillOnAfter1s[p] = cs[p].data.isClimbing;
            yield return new WaitForSeconds(2f);
            for (int p = 1; p <= n; p++)
                note(string.Format("player {0} lets go of the wall ({1})", p, where), wasClimbing[p] && !stillOnAfter1s[p] && !cs[p].data.isClimbing,
                     wasClimbing[p]
                         ? string.Format("1 s after letting go: {0}; after 3 s: {1}, grounded {2}",
                             stillOnAfter1s[p] ? "STILL ON THE WALL" : "off the wall",
                             cs[p].data.isClimbing ? "STILL ON THE WALL" : "off",
                             cs[p].data.isGrounded)
                         : "never grabbed the wall");
            yield return BackToTheWall();
            WantAll(n, Vector2.up, climb);
            // A player counts as jumping off only if they were climbing after 2 s of climb input,
            // and then stopped climbing during the 0.3 s when jump is added.
            var wasClimbingBeforeJump = new bool[n + 1];
            var jumpedOff = new bool[n + 1];
            yield return new WaitForSeconds(2f);
            for (int p = 1; p <= n; p++) wasClimbingBeforeJump[p] = cs[p].data.isClimbing;
            WantAll(n, Vector2.up, climb, jump);
            for (float t = 0f; t < 0.3f; t += Time.deltaTime)
            {
                for (int p = 1; p <= n; p++)
                    jumpedOff[p] |= wasClimbingBeforeJump[p] && !cs[p].data.isClimbing;
                yield return null;
            }
            WantAll(n, Vector2.zero);
            for (int p = 1; p <= n; p++)
                note(string.Format("player {0} jumps off the wall ({1})", p, where), wasClimbingBeforeJump[p] && jumpedOff[p],
                     wasClimbingBeforeJump[p] ? (jumpedOff[p] ? "off the wall right after pressing jump" : "STILL ON THE WALL after pressing jump") : "was not on the wall before jumping");
            yield return new WaitForSeconds(2.5f);
            yield return BackToTheWall();
            WantAll(n, Vector2.up, climb);
            yield return new WaitForSeconds(1.85f);
            // Stamina is refilled so that the 0.7 s sprint window starts from full stamina,
            // whatever the first 1.85 s of climbing used.
            for (int p = 1; p <= n; p++)
                cs[p].data.currentStamina = 1f;
            WantAll(n, Vector2.up, climb, sprint);
            var lunged = new bool[n + 1];
            var onWall = new bool[n + 1];
            for (float t = 0f; t < 0.7f; t += Time.deltaTime)
            {
                for (int p = 1; p <= n; p++)
                {
                    onWall[p] |= cs[p].data.isClimbing;
                    // A lunge counts on any frame where the player is climbing and sinceClimbJump
                    // is under 0.3 s.
                    lunged[p] |= cs[p].data.isClimbing && cs[p].data.sinceClimbJump < 0.3f;
                }
                yield return null;
            }
            WantAll(n, Vector2.zero);
            for (int p = 1; p <= n; p++)
                note(string.Format("player {0} climb-jumps (sprint on the wall) ({1})", p, where), lunged[p],
                     onWall[p]
                         ? (lunged[p] ? "lunged up the wall" : string.Format("no lunge (time since last climb-jump {0:0.0} s)", cs[p].data.sinceClimbJump))
                         : "was not on the wall");
            yield return new WaitForSeconds(3f);
            yield return BackToTheWall();
            // Takes a snapshot of each seat's shake count. Index 0, a seat with no shake object
            // and a seat missing from ShakeCount all read 0.
            int[] shakes0 = Enumerable.Range(0, n + 1)
                .Select(k => k > 0 && Runner.seatShake[k] && Runner.ShakeCount.TryGetValue(Runner.seatShake[k], out int x) ? x : 0)
                .ToArray();
            WantAll(n, Vector2.up, climb);
            float camOff = 0f;
            bool[] startedTired = new bool[n + 1];
            for (float t = 0f; t < 5.1f; t += Time.deltaTime)
            {
                // From 1.5 s on, players 2 to n who are climbing have their stamina forced to 0
                // every frame. Player 1 is held at full stamina, and camOff keeps player 1's
                // largest camera offset.
                for (int p = 2; p <= n; p++)
                {
                    if (t > 1.5f && cs[p].data.isClimbing)
                    {
                        cs[p].data.currentStamina = 0f;
                        startedTired[p] = true;
                    }
                }
                cs[1].data.currentStamina = 1f;
                if (t > 1.5f) camOff = Mathf.Max(camOff, Runner.CamOff(1));
                yield return null;
            }
            WantAll(n, Vector2.zero);
            int[] shakes1 = Enumerable.Range(0, n + 1)
                .Select(k => k > 0 && Runner.seatShake[k] && Runner.ShakeCount.TryGetValue(Runner.seatShake[k], out int y) ? y : 0)
                .ToArray();
            // Passes when player 1's count is unchanged and every player who was made tired shook
            // at least once. Players who never climbed after 1.5 s are not required to shake. With
            // n = 1 the range is empty, so only player 1 is checked.
            note(string.Concat("tired climbers shake only their own camera (", where, ")"),
                 shakes1[1] - shakes0[1] == 0 && Enumerable.Range(2, n - 1).Where(k => startedTired[k]).All(k => shakes1[k] - shakes0[k] > 0),
                 string.Concat(string.Join(", ", Enumerable.Range(1, n).Select(k => string.Format("player {0} shakes {1}", k, shakes1[k] - shakes0[k]))),
                               string.Format("; player 1's camera off by up to {0:0.0} degrees", camOff)));
            yield return new WaitForSeconds(3f);
            // After a 3 s settle, each player passes if off the wall and not passed out. The
            // injury change is only reported.
            for (int p = 1; p <= n; p++)
            {
                float injury = cs[p].refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
                note(string.Format("player {0} after the climbing rounds ({1})", p, where), !cs[p].data.isClimbing && !cs[p].data.passedOut,
                     string.Format("injury {0:0.00} -> {1:0.00}, {2}, passed out {3}", injury0[p], injury,
                                   cs[p].data.isClimbing ? "STILL ON THE WALL" : "off the wall", cs[p].data.passedOut));
            }
            // Takes the last screenshot after all rounds, then waits one second before the
            // coroutine ends.
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "splitscreen-test-climb-" + where + "-2.png"));
            yield return new WaitForSeconds(1f);
        }
    }
}
