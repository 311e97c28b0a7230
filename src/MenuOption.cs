using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PeakSplitScreen
{
    /// <summary>Adds a 'Play Split-Screen' entry to the main menu: a copy of the
    /// game's solo play button placed right below it, which switches player 2 on
    /// and starts the game the same way the solo button does.</summary>
    internal static class MenuOption
    {
        private const string Label = "Play Split-Screen";
        /// <summary>
        /// Set only after a build completes. It is a Unity object, so once destroyed it compares
        /// equal to null and a reloaded menu builds the button again.
        /// </summary>
        public static Button SplitButton;

        public static void Apply(Harmony h)
        {
            h.Patch(
                AccessTools.Method(typeof(MainMenu), "Start"),
                postfix: new HarmonyMethod(typeof(MenuOption).GetMethod(nameof(MenuStartPostfix), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
        }

        private static void MenuStartPostfix(MainMenu __instance)
        {
            // Errors are logged here instead of propagating out of MainMenu.Start.
            try { Build(__instance); }
            catch (Exception e) { Plugin.Log.LogError("Menu button: " + e); }
        }

        private static void Build(MainMenu menu)
        {
            if (!Plugin.Enabled.Value) return;
            var solo = menu.playSoloButton;
            if (solo == null || SplitButton != null) return;

            // The game's own solo button always starts a one-player game.
            solo.onClick.AddListener(() => Plugin.TwoPlayers.Value = false);

            var parent = solo.transform.parent;
            var copy = UnityEngine.Object.Instantiate(solo, parent);
            copy.name = "PlaySplitScreenButton";
            // Right below the solo button. FixLayout relies on the copy sitting at the solo index
            // + 1.
            copy.transform.SetSiblingIndex(solo.transform.GetSiblingIndex() + 1);

            // Localized label components would put the game's own text back on the copy.
            foreach (var label in copy.GetComponentsInChildren<LocalizedText>(true))
                UnityEngine.Object.DestroyImmediate(label);

            var soloLabel = solo.GetComponentInChildren<TMPro.TMP_Text>(true);
            var copyLabel = copy.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (copyLabel != null)
            {
                // Follow the capitalisation of the game's own label.
                string source = soloLabel != null ? soloLabel.text : "";
                // "PLAY SOLO" gives "PLAY SPLIT-SCREEN". Mixed case or an empty source keeps the
                // label as written.
                bool upper = source.Length > 0 && source == source.ToUpperInvariant();
                bool lower = source.Length > 0 && source == source.ToLowerInvariant();
                copyLabel.text = upper ? Label.ToUpperInvariant() : lower ? Label.ToLowerInvariant() : Label;
            }
            copy.onClick.RemoveAllListeners();
            copy.onClick.AddListener(() =>
            {
                // The flag is set before PlaySoloClicked, so it is in place when the game starts.
                Plugin.TwoPlayers.Value = true;
                menu.PlaySoloClicked();
            });

            // With explicit navigation, the copy is put between the solo button
            // and the entry below it.
            var nav = solo.navigation;
            if (nav.mode == Navigation.Mode.Explicit)
            {
                var below = nav.selectOnDown;
                // Navigation is a struct, so each edited copy must be assigned back to its button.
                var copyNav = nav;
                copyNav.selectOnUp = solo;
                copyNav.selectOnDown = below;
                copy.navigation = copyNav;
                nav.selectOnDown = copy;
                solo.navigation = nav;
                if (below != null)
                {
                    var belowNav = below.navigation;
                    // The entry below is relinked only if its up link pointed at the solo button.
                    if (belowNav.selectOnUp == solo)
                    {
                        belowNav.selectOnUp = copy;
                        below.navigation = belowNav;
                    }
                }
            }

            FixLayout(solo, copy, parent);
            FixIcons(copy, copyLabel);

            SplitButton = copy;
            Plugin.Log.LogInfo("Menu: added split-screen button under '" + solo.name + "' (layout=" +
                (parent.GetComponent<LayoutGroup>() != null ? parent.GetComponent<LayoutGroup>().GetType().Name : "none") + ", " +
                $"nav={solo.navigation.mode}, label='{(copyLabel != null ? copyLabel.text : "?")}')");
        }

        /// <summary>Makes sure at least two player icons are shown on the copy,
        /// switching hidden ones on and cloning one where too few exist, and widens
        /// the button to give them room.</summary>
        private static void FixIcons(Button copy, TMPro.TMP_Text label)
        {
            var icons = copy.transform.Find("Hinge/Icons");
            // Without an icon container there is nothing to do.
            if (icons == null || icons.childCount == 0) return;

            int active = 0;
            Transform template = null;
            for (int i = 0; i < icons.childCount; i++)
            {
                var icon = icons.GetChild(i);
                if (icon.gameObject.activeSelf) { active++; if (template == null) template = icon; }
            }
            // If no icon is active, the first child becomes the template to clone.
            if (template == null) template = icons.GetChild(0);
            for (int i = 0; i < icons.childCount && active < 2; i++)
            {
                var icon = icons.GetChild(i);
                if (!icon.gameObject.activeSelf) { icon.gameObject.SetActive(true); active++; }
            }
            // Clones are added only when switching on hidden icons gave fewer than two.
            for (; active < 2; active++)
            {
                UnityEngine.Object.Instantiate(template, icons).gameObject.SetActive(true);
            }

            // Wider, so both icons have room.
            ((RectTransform)copy.transform).sizeDelta += new Vector2(50, 0);
            if (label != null)
                label.rectTransform.offsetMax -= new Vector2(42, 0);

            // Place the added icons right away.
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)icons);
        }

        // Outside a layout group the buttons are moved apart by hand: entries
        // above and at the solo button move up, entries below move down, and the
        // copy sits in the gap between them, slightly shifted and tilted.
        private static void FixLayout(Button solo, Button copy, Transform parent)
        {
            var soloRect = (RectTransform)solo.transform;
            var copyRect = (RectTransform)copy.transform;

            // With a layout group, the sibling index alone places the copy.
            if (parent.GetComponent<LayoutGroup>() == null)
            {
                float spacing = 0;
                int soloIndex = solo.transform.GetSiblingIndex();
                for (int i = 0; i < parent.childCount; i++)
                {
                    // The solo button and the copy are skipped. spacing is the smallest vertical
                    // distance from the solo button to another button. Distances of 1 or less are
                    // ignored, so buttons at the same height do not count.
                    if (i == soloIndex || i == soloIndex + 1) continue;
                    var child = parent.GetChild(i) as RectTransform;
                    if (child == null || child.GetComponent<Button>() == null) continue;
                    float distance = Mathf.Abs(child.anchoredPosition.y - soloRect.anchoredPosition.y);
                    if (distance > 1 && (spacing == 0 || distance < spacing)) spacing = distance;
                }
                // With no other button, the spacing defaults to 1.2 times the solo button's
                // height.
                if (spacing == 0) spacing = soloRect.rect.height * 1.2f;

                float step = spacing * 0.4f, pull = spacing * 0.55f;
                float oldY = soloRect.anchoredPosition.y;
                for (int i = 0; i < parent.childCount; i++)
                {
                    var child = parent.GetChild(i) as RectTransform;
                    if (child == null || child == copyRect || child.GetComponent<Button>() == null) continue;
                    // Buttons more than 1 unit below the solo button move down by pull. All
                    // others, the solo button included, move up by step.
                    if (child.anchoredPosition.y < oldY - 1) child.anchoredPosition -= new Vector2(0, pull);
                    else child.anchoredPosition += new Vector2(0, step);
                }
                // The copy goes halfway between the solo button's new y and the nearest button's
                // new y. With spacing = 100: step 40, pull 55, so the copy sits at oldY - 57.5 inside a
                // gap of 195.
                float yNew = (oldY + step + (oldY - spacing - pull)) * 0.5f;
                copyRect.anchoredPosition = new Vector2(soloRect.anchoredPosition.x - 12f, yNew);
                // The copy is moved 12 units left and tilted 1.6 degrees.
                copyRect.localRotation = Quaternion.Euler(0f, 0f, 1.6f);
            }
        }
    }
}
