/*
 * Drives the split-screen setup screen from the title menu with simulated pads and the keyboard,
 * checking the text drawn through GUI.Drawn. The tests cover joining, picking the layout, closing,
 * the two-player minimum and pads that press as a pair. OpenSetup clicks the split button next to
 * the solo button and runs two frames, and every test begins there.
 */
using System.Linq;
using PeakSplitScreen;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace Tests;

public class SetupTests
{
    /// <summary>
    /// With fresh false the title is not reloaded, so state such as a switched-off pad carries into
    /// the reopened setup.
    /// </summary>
    static void OpenSetup(bool fresh = true)
    {
        if (fresh) World.Title();
        World.Solo.transform.parent.Find("SplitTheScreenButton").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        World.Frames(2);
    }

    [Fact]
    public void PadsJoinThenTheLayoutIsPickedAndTheSessionStarts()
    {
        OpenSetup();
        // While setup is open the UI input module is off, so pad presses reach only the setup;
        // closing turns it back on.
        Assert.False(EventSystem.current.currentInputModule.enabled);
        var a = World.Pad("PadA");
        var b = World.Pad("PadB");
        World.Press(a, GamepadButton.A);
        World.Press(b, GamepadButton.A);
        // Joined seats show the pad's name, and the next free seat prompts to join.
        Assert.Contains("Player 1: PadA\nPlayer 2: PadB\nPlayer 3: press A to join", GUI.Drawn);
        Assert.Contains("Player 1: press Start to continue", GUI.Drawn);
        World.Press(a, GamepadButton.Start);
        World.Frames(2);
        Assert.Contains("> Side by side <", GUI.Drawn);
        // D-pad right changes side by side to one above the other; A then confirms, and the
        // session starts with a horizontal split.
        World.Press(a, GamepadButton.DpadRight);
        Assert.Contains("> One above the other <", GUI.Drawn);
        World.Press(a, GamepadButton.A);
        Assert.True(World.Until(() => Split.ViewsReady));
        Assert.Contains(World.Log, l => l.StartsWith("[SplitScreen] started: 2 players") && l.EndsWith("horizontal split"));
        Assert.DoesNotContain("LAYOUT", GUI.Drawn);
    }

    [Fact]
    public void AFourthJoinStartsAtOnceWithoutTheLayoutPage()
    {
        OpenSetup();
        // Pressing A on MaxPlayers pads fills every seat, which starts the session without any
        // Start press or layout page.
        foreach (var pad in Enumerable.Range(1, Split.MaxPlayers).Select(i => World.Pad("P" + i)).ToList()) World.Press(pad, GamepadButton.A);
        Assert.True(World.Until(() => Split.ViewsReady));
        Assert.Equal(Split.MaxPlayers, Split.Count);
    }

    [Fact]
    public void BOnAnyPadOrEscapeClosesTheSetup()
    {
        OpenSetup();
        var a = World.Pad("PadA");
        World.Press(a, GamepadButton.B);
        // An empty Drawn string means nothing is drawn, so the setup has closed.
        Assert.Equal("", GUI.Drawn);
        Assert.True(EventSystem.current.currentInputModule.enabled);
        OpenSetup();
        // Escape is pressed and released over two frames.
        InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState(Key.Escape));
        World.Frames(1);
        InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState());
        World.Frames(1);
        Assert.Equal("", GUI.Drawn);
    }

    [Fact]
    public void StartNeedsTwoPlayers()
    {
        OpenSetup();
        var a = World.Pad("PadA");
        World.Press(a, GamepadButton.A);
        World.Press(a, GamepadButton.Start);
        // Start with one joined player keeps the setup open and shows this message.
        Assert.Contains("Two players are needed", GUI.Drawn);
    }

    // RealPads: a controller seen as two pads presses on both in the same frame; it takes one seat.
    [Fact]
    public void APadPressingWithTheClaimingOneInTheSameFrameTakesNoSeat()
    {
        OpenSetup();
        var real = World.Pad("Real");
        var mirror = World.Pad("Mirror");
        // Both A presses are queued before a single frame, so they arrive together.
        InputSystem.QueueStateEvent(real, new GamepadState().WithButton(GamepadButton.A));
        InputSystem.QueueStateEvent(mirror, new GamepadState().WithButton(GamepadButton.A));
        World.Frames(1);
        Assert.Contains("Player 1: Real\nPlayer 2: press A to join", GUI.Drawn);
        // The mirror pad is switched off instead of seated.
        Assert.False(mirror.enabled);
        // it closes nothing while switched off
        InputSystem.QueueStateEvent(mirror, new GamepadState().WithButton(GamepadButton.B));
        World.Frames(2);
        Assert.Contains("Player 1: Real", GUI.Drawn);
        // the next setup's watch switches it back on
        OpenSetup(fresh: false);
        Assert.True(mirror.enabled);
    }
}
