/*
 * Keeps one setup panel alive across scene loads: Show creates it on first use and afterwards only
 * updates the page, joined pads and layout choice it draws, and Hide destroys it. Each OnGUI pass
 * paints a dark box over the middle of the screen and fills it with either the joining lines or
 * the layout lines.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakSplitScreen;

// The setup screen the pads join on, drawn with IMGUI like the controller prompt. Page 1 is
// joining, page 2 the layout. Runner shows it every frame the setup runs and hides it otherwise.
internal class SetupScreen : MonoBehaviour
{
    /// <summary>
    /// Tested with Unity's destroyed-object check, so Show builds a new panel once the old one is
    /// gone.
    /// </summary>
    private static SetupScreen shown;
    private int page;
    private List<Gamepad> joined;
    private bool vertical;
    private GUIStyle style;

    internal static void Show(int page, List<Gamepad> joined, bool vertical)
    {
        if (!shown)
        {
            var go = new GameObject("SplitScreen setup");
            DontDestroyOnLoad(go);
            shown = go.AddComponent<SetupScreen>();
        }
        shown.page = page;
        // Kept by reference, so pads the caller adds to this list appear on the next repaint
        // without another Show.
        shown.joined = joined;
        shown.vertical = vertical;
    }

    internal static void Hide()
    {
        if (shown) Destroy(shown.gameObject);
        shown = null;
    }

    private void OnGUI()
    {
        style ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
        // Scales with screen height but never goes below 16: at 1080 pixels high, 1080 / 30 gives
        // 36.
        style.fontSize = Mathf.Max(16, Screen.height / 30);
        var box = new Rect(Screen.width * 0.25f, Screen.height * 0.2f, Screen.width * 0.5f, Screen.height * 0.6f);
        GUI.color = new Color(0, 0, 0, 0.85f);
        GUI.DrawTexture(box, Texture2D.whiteTexture);
        GUI.color = Color.white;
        GUI.Label(box, string.Join("\n", page == 1 ? Joining() : Layout()), style);
    }

    private List<string> Joining()
    {
        var lines = new List<string> { "SPLIT THE SCREEN" };
        for (int seat = 1; seat <= Split.MaxPlayers; seat++)
            lines.Add(seat <= joined.Count ? $"Player {seat}: {joined[seat - 1].displayName}" : $"Player {seat}: press A to join");
        lines.Add(joined.Count >= 2 ? "Player 1: press Start to continue" : "Two players are needed");
        lines.Add("B or Escape: close");
        return lines;
    }

    private List<string> Layout()
    {
        // Three pads get the three-way wording, and any other count gets the two-way wording.
        var (first, second) = joined.Count == 3 ? ("Three columns", "One on top") : ("Side by side", "One above the other");
        return new List<string>
        {
            "CHOOSE THE LAYOUT",
            (vertical ? "> " : "  ") + first + (vertical ? " <" : ""),
            (!vertical ? "> " : "  ") + second + (!vertical ? " <" : ""),
            "Left / right: choose, A: start",
            "B or Escape: close",
        };
    }
}
