using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakSplitScreen;

// The main menu gets one new button: a copy of the "play solo" sign that starts the split-screen setup.
// Everything else about the sign (its sprites, sounds, navigation) is copied from it.
internal static class Menu
{
    /// <summary>
    /// Runs on every main-menu start; the button is added once per sign and the test flow once per
    /// process.
    /// </summary>
    internal static void AfterMenuStart(MainMenu __instance)
    {
        // A failure building the button is only logged, so the test flow below still starts.
        try { Add(__instance.playSoloButton); }
        catch (System.Exception e) { Debug.LogError("[SplitScreen] menu button: " + e); }
        // in test mode, drive the whole flow once from the title screen;
        // -nosplit runs the solo test instead
        if (Runner.AutoTestWanted && !autoTestStarted)
        {
            autoTestStarted = true;
            Runner.I.StartCoroutine(
                System.Environment.GetCommandLineArgs().Contains("-nosplit")
                    ? Runner.I.AutoTestSolo(__instance.playSoloButton)
                    : Runner.I.AutoTest(__instance.playSoloButton));
        }
    }

    private static bool autoTestStarted;

    private static void Add(Button solo)
    {
        // Skips a sign that already has the copy, so returning to the menu adds no second button.
        if (!solo || solo.transform.parent.Find("SplitTheScreenButton"))
        {
            return;
        }
        // the game's own button, placed right after the sign, with a label naming the mode
        var go = Object.Instantiate(solo.gameObject, solo.transform.parent);
        go.name = "SplitTheScreenButton";
        go.transform.SetSiblingIndex(solo.transform.GetSiblingIndex() + 1);

        // the copy carries the sign's localization component, which would reset the text set below
        foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour.GetType().Name.StartsWith("Locali"))
            {
                // DestroyImmediate, since Destroy waits until frame end and the component could
                // rewrite the label first.
                Object.DestroyImmediate(behaviour);
            }
        }

        // same lettering as the button it was copied from
        string baseLabel = solo.GetComponentInChildren<TMP_Text>(true)?.text ?? "";
        // "PLAY SOLO" gives "SPLIT THE SCREEN"; an empty or mixed-case label gives the mixed-case
        // text.
        string mode = baseLabel.Length > 0 && baseLabel == baseLabel.ToUpperInvariant()
            ? "SPLIT THE SCREEN" : "Split the screen";
        foreach (var label in go.GetComponentsInChildren<TMP_Text>(true))
        {
            label.text = mode;
        }

        AddSecondHiker(go);

        var button = go.GetComponent<Button>();
        // Instantiate copies the sign's click listeners; a fresh event keeps the copy from also
        // starting solo play.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => Runner.I.BeginSetup(solo));

        if (!solo.transform.parent.GetComponent<LayoutGroup>())
        {
            // no layout group places the buttons: make room in the column by hand
            MakeRoom(solo, go.transform);
        }
        Navigate(solo, button);
    }

    // Show the first two icons of the sign's "Icons" row side by side and centred, hide the rest,
    // and narrow the text to make room for them.
    private static void AddSecondHiker(GameObject sign)
    {
        var row = sign.GetComponentsInChildren<HorizontalLayoutGroup>(true)
            .FirstOrDefault(group => group.name == "Icons");
        var icons = row
            ? row.GetComponentsInChildren<Image>(true).Where(i => i.transform.parent == row.transform).ToList()
            : new System.Collections.Generic.List<Image>();
        // With fewer than two icons the sign keeps its icons and only the label changes.
        if (icons.Count < 2)
        {
            Debug.LogWarning("[SplitScreen] hiker icons not found on the sign");
            return;
        }
        for (int i = 0; i < icons.Count; i++)
        {
            icons[i].gameObject.SetActive(i < 2);
        }
        row.childForceExpandWidth = false;   // layout group children expand by default:
        row.childControlWidth = false;       // otherwise the pair keeps the band's whole width
        row.childAlignment = TextAnchor.MiddleCenter; // and floats at the band's left edge
        row.spacing = -6f;                   // the two hikers overlap slightly
        foreach (var text in sign.GetComponentsInChildren<TMP_Text>(true))
        {
            var rt = (RectTransform)text.transform;
            // With a centred pivot, 34 narrower and 17 to the left keeps the left edge and frees
            // 34 units on the right.
            rt.sizeDelta -= new Vector2(34f, 0f);
            rt.anchoredPosition -= new Vector2(17f, 0f);
        }
    }

    // Move the solo and every button level with or above it in its column up by one step,
    // and put ours at the solo's old position.
    private static void MakeRoom(Button solo, Transform ours)
    {
        var buttons = Object.FindObjectsByType<Button>(FindObjectsSortMode.None);
        var soloPos = solo.transform.position;
        float soloWidth = ((RectTransform)solo.transform).rect.width * solo.transform.lossyScale.x;
        // The column is every active button within one and a half solo widths horizontally, the
        // solo included.
        var column = buttons.Where(x => x.transform != ours && x.gameObject.activeInHierarchy
            && Mathf.Abs(x.transform.position.x - soloPos.x) < soloWidth * 1.5f).ToList();
        var above = column.Select(x => x.transform.position.y - soloPos.y).Where(dy => dy > 1f).ToList();
        // the step is the distance to the nearest button above, else the solo's own height plus a margin
        float step = above.Count > 0
            ? above.Min()
            : ((RectTransform)solo.transform).rect.height * solo.transform.lossyScale.y * 1.1f;
        // One unit of tolerance catches buttons level with the solo. Solo at y 100 and nearest
        // above at 160: step 60, everything from 100 up moves 60, and ours takes 100.
        foreach (var other in column.Where(x => x.transform.position.y >= soloPos.y - 1f))
        {
            other.transform.position += Vector3.up * step;
        }
        ours.position = soloPos;
    }

    // point the two newly-adjacent buttons at each other (the copy inherited the sign's exits;
    // everything further away is untouched)
    private static void Navigate(Button solo, Button b)
    {
        var nav = solo.navigation;
        // Other navigation modes are left as they are.
        if (nav.mode != Navigation.Mode.Explicit)
        {
            return;
        }
        var below = nav.selectOnDown;
        // Navigation is a struct: the copy keeps the sign's left and right exits and must be
        // assigned back.
        var navB = nav;
        navB.selectOnUp = solo;
        navB.selectOnDown = below;
        b.navigation = navB;

        // The old down target was read above, before being overwritten here.
        nav.selectOnDown = b;
        solo.navigation = nav;
        if (below && below.navigation.mode == Navigation.Mode.Explicit)
        {
            var n = below.navigation;
            n.selectOnUp = b;
            below.navigation = n;
        }
    }
}
