using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace PeakSplitScreen;

// The test mode's -ui-probe: logs where the probed UI stands on the screen.
internal static class UiProbe
{
    // The main menu's buttons around the solo sign and its split copy.
    internal static void Menu()
    {
        var menu = Object.FindAnyObjectByType<MainMenu>();
        var solo = menu ? menu.playSoloButton : null;
        if (!solo)
        {
            Debug.Log("[SplitScreen] ui probe: no main menu");
            return;
        }
        foreach (var b in solo.transform.parent.GetComponentsInChildren<Button>(true).Where(b => b.transform.parent == solo.transform.parent))
            Debug.Log($"[SplitScreen] ui probe menu: {b.name} at {Runner.ScreenRect((RectTransform)b.transform)}");
        Debug.Log("[SplitScreen] ui probe menu tree:" + Runner.ChildTree(solo.transform.parent, 0));
    }

    // Each seat's HUD, with its parts' screen rectangles.
    internal static void Hud()
    {
        foreach (var gui in Object.FindObjectsByType<GUIManager>(FindObjectsSortMode.None).OrderBy(g => Owners.Of(g)))
            Debug.Log($"[SplitScreen] ui probe hud of player {Owners.Of(gui)}: {gui.name}" + Runner.ChildTree(gui.transform, 0));
    }
}
