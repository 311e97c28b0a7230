/*
 * A coroutine that waits two seconds, logs the layout of player 1's HUD, then takes three
 * screenshots: in the normal state, after each character equips slot 0, and after five statuses
 * are applied to each character. It ends by clearing those statuses. Each per-character step runs
 * between Ctx.Enter(k) and a Ctx.Enter(1) in a finally block, so context 1 is restored even when a
 * step throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace PeakSplitScreen
{
    public partial class Runner : MonoBehaviour
    {
        private IEnumerator HudBars(int n, Action<string, bool, string> note, string dir, Character[] cs)
        {
            // Index k holds the first GUIManager whose Owners.Of value equals k, or null if there
            // is none; index 0 is always null. For n = 2 this gives [null, gui1, gui2]. Only
            // guis[1] is read below.
            GUIManager[] guis = Enumerable.Range(0, n + 1).Select(k => k == 0 ? null : UnityEngine.Object.FindObjectsByType<GUIManager>(FindObjectsSortMode.None)
        .FirstOrDefault(g => Owners.Of(g) == k)).ToArray();
            void Report(string what) => note(what, true, string.Empty);
            yield return new WaitForSeconds(2f);
            // Unity's bool conversion skips the layout logging when no manager was found for
            // player 1.
            if (guis[1])
            {
                // Requires items to have at least one entry; that entry's parent is treated as the
                // bar row.
                Transform row = guis[1].items[0].transform.parent;
                // Falls back to the row itself when it has no parent.
                Transform hudRoot = row.parent ? row.parent : row;
                Debug.Log("[SplitScreen] hud tree under " + hudRoot.name + " (row " + row.name + "):" + Runner.ChildTree(hudRoot, 0));
                Vector3[] corners = new Vector3[4];
                foreach (InputIcon ico in guis[1].GetComponentsInChildren<InputIcon>(true))
                {
                    ((RectTransform)ico.transform).GetWorldCorners(corners);
                    TMP_Text label = ico.GetComponent<TMP_Text>();
                    // GetWorldCorners puts the bottom-left corner at index 0 and the top-right at
                    // index 2, so the log shows each icon's world x and y ranges.
                    Debug.Log(string.Format("[SplitScreen] hud input icon {0} active {1} text '{2}' enabled {3} x {4:0}-{5:0} y {6:0}-{7:0} parent layout {8} {9}", Runner.PathOf(ico.transform), ico.gameObject.activeInHierarchy, label?.text, label?.enabled, corners[0].x, corners[2].x, corners[0].y, corners[2].y, ico.transform.parent.GetComponent<LayoutGroup>()?.GetType().Name, ico.transform.parent.GetComponent<LayoutGroup>() ? ico.transform.parent.GetComponent<LayoutGroup>().enabled.ToString() : ""));
                }
            }
            Report("normal");
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-hudbars.png"));
            yield return new WaitForSeconds(1f);
            // Looked up by name through reflection, so the method is called whatever its access
            // level.
            MethodInfo equipSlot = AccessTools.Method(typeof(CharacterItems), "EquipSlot");
            for (int k = 1; k <= n; k++)
            {
                Ctx.Enter(k);
                try
                {
                    // cs is indexed from 1 to n, so it needs at least n + 1 entries. The empty
                    // catch means one character failing to equip does not stop the others.
                    equipSlot.Invoke(cs[k].refs.items, new object[] { Zorro.Core.Optionable<byte>.Some(0) });
                }
                catch
                {
                }
                finally
                {
                    Ctx.Enter(1);
                }
            }
            yield return new WaitForSeconds(3f);
            Report("holding an item");
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-hudbars-holding.png"));

            yield return new WaitForSeconds(10f);
            Report("10 s later");
            CharacterAfflictions.STATUSTYPE[] debuffs = new CharacterAfflictions.STATUSTYPE[]
            {
                CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Hunger, CharacterAfflictions.STATUSTYPE.Cold, CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Drowsy
            };
            // Paired with debuffs by index: Poison gets 0.45, Hunger 0.3, and so on. Both arrays
            // must keep the same length.
            float[] amounts = new float[] { 0.45f, 0.3f, 0.2f, 0.25f, 0.2f };
            for (int k = 1; k <= n; k++)
            {
                Ctx.Enter(k);
                try
                {
                    for (int i = 0; i < debuffs.Length; i++)
                    {
                        // Unlike the equip loop, there is no catch here. An exception ends the
                        // coroutine once finally has restored context 1.
                        cs[k].refs.afflictions.SetStatus(debuffs[i], amounts[i], true);
                    }
                }
                finally
                {
                    Ctx.Enter(1);
                }
            }
            yield return new WaitForSeconds(2.5f);
            Report("full of statuses");
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-hudbars-statuses.png"));
            yield return new WaitForSeconds(1f);
            for (int k = 1; k <= n; k++)
            {
                Ctx.Enter(k);
                try
                {
                    foreach (CharacterAfflictions.STATUSTYPE t in debuffs)
                    {
                        // Sets every status applied above back to 0 for each character.
                        cs[k].refs.afflictions.SetStatus(t, 0f, true);
                    }
                }
                finally
                {
                    Ctx.Enter(1);
                }
            }
        }
    }
}
