/*
 * Drives whole split-screen sessions through World and checks, per seat, what Split exposes: pads,
 * characters, network identity, cameras, HUDs, pad repair, outfits and teardown. Each test starts
 * with World.Session(n), which returns the pads in seat order and leaves seat 1 current. Tests
 * that switch seats with Ctx.Enter go back to seat 1 in a finally block, so a failing assert never
 * leaves another seat current for the checks that follow. Frames only advance through
 * World.Frames, so anything that reacts per frame is checked after such a call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PeakSplitScreen;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests;

public class SessionTests
{
    [Fact]
    public void ASessionStartsWithEachSeatOnItsOwnPad()
    {
        // pads is zero-based, so seat k's pad is pads[k - 1].
        var pads = World.Session(3);
        // The log line must start with the player count and end with the layout; with no layout
        // argument, three players give three columns.
        Assert.Contains(World.Log, l => l.StartsWith("[SplitScreen] started: 3 players") && l.EndsWith("three columns"));
        Assert.Equal(3, PhotonNetwork.CurrentRoom.PlayerCount);
        // player one pinned to their pad; each extra seat its own asset holding its pad alone
        Assert.Equal(new InputDevice[] { pads[0] }, InputSystem.actions.devices.Value.ToArray());
        for (int seat = 2; seat <= 3; seat++)
        {
            Assert.NotSame(InputSystem.actions, Split.ActionsOf(seat));
            Assert.Equal(new InputDevice[] { pads[seat - 1] }, Split.ActionsOf(seat).devices.Value.ToArray());
        }
        // the per-seat statics follow the seat that runs
        Ctx.Enter(2);
        try
        {
            // Inside seat 2, the local character, the Photon local player and the move action's
            // asset all resolve to seat 2's values.
            Assert.Equal(Split.CharOf(2), Character.localCharacter);
            Assert.Equal(Split.PlayerOf(2), PhotonNetwork.LocalPlayer);
            Assert.Same(Split.ActionsOf(2), CharacterInput.action_move.actionMap.asset);
        }
        finally { Ctx.Enter(1); }
        // Back in seat 1 the move action belongs to the global asset again, so the seat switch is
        // undone and not just applied.
        Assert.Same(InputSystem.actions, CharacterInput.action_move.actionMap.asset);
    }

    [Fact]
    public void EachExtraSeatGetsItsOwnCharacterAndElevatorSpot()
    {
        World.Session(3);
        // Three distinct positions mean no two seats share a spawn spot.
        var spots = Enumerable.Range(1, 3).Select(k => Split.CharOf(k).transform.position).ToList();
        Assert.Equal(3, spots.Distinct().Count());
        Assert.Contains(World.Log, l => l.StartsWith("[SplitScreen] player 2 arrives in"));
        Assert.Contains(World.Log, l => l.StartsWith("[SplitScreen] player 3 arrives in"));
        Assert.Equal(900_000_002UL, Split.CharOf(2).player.userID);
        Assert.Equal(900_000_003UL, Split.CharOf(3).player.userID);
        // Seat 2's character must be owned over the network by the actor number Split records for
        // that seat.
        Assert.True(Split.CharOf(2).photonView.OwnerActorNr == Split.Actor[2]);
    }

    [Fact]
    public void TheMasterCheckIsPerSeatAndHostRightsCanBeLent()
    {
        World.Session(2);
        // Seat 1 hosts, so it is master; seat 2 becomes master only once Net.HostRights is raised
        // above zero.
        Assert.True(PhotonNetwork.IsMasterClient);
        Ctx.Enter(2);
        try
        {
            Assert.False(PhotonNetwork.IsMasterClient);
            // HostRights is a counter that is reset to 0 in finally, so a failed assert cannot
            // leave seat 2 counted as master.
            Net.HostRights++;
            Assert.True(PhotonNetwork.IsMasterClient);
        }
        finally { Net.HostRights = 0; Ctx.Enter(1); }
    }

    /// <summary>
    /// Rects read (x, y, width, height) in viewport units, one per seat in order. For example,
    /// three columns give widths of 0.33 at x 0, 0.33 and 0.67. Horizontal with two players puts
    /// seat 1 on top at y 0.50; with three, seat 1 takes the full top and seats 2 and 3 split the
    /// bottom; four players form a two-by-two grid with seats 1 and 2 on top.
    /// </summary>
    [Theory]
    [InlineData(2, true, "(0.00, 0.00, 0.50, 1.00) (0.50, 0.00, 0.50, 1.00)")]
    [InlineData(2, false, "(0.00, 0.50, 1.00, 0.50) (0.00, 0.00, 1.00, 0.50)")]
    [InlineData(3, true, "(0.00, 0.00, 0.33, 1.00) (0.33, 0.00, 0.33, 1.00) (0.67, 0.00, 0.33, 1.00)")]
    [InlineData(3, false, "(0.00, 0.50, 1.00, 0.50) (0.00, 0.00, 0.50, 0.50) (0.50, 0.00, 0.50, 0.50)")]
    [InlineData(4, true, "(0.00, 0.50, 0.50, 0.50) (0.50, 0.50, 0.50, 0.50) (0.00, 0.00, 0.50, 0.50) (0.50, 0.00, 0.50, 0.50)")]
    public void EachSeatsCameraTakesItsPartOfTheScreen(int n, bool vertical, string rects)
    {
        World.Session(n, vertical);
        Assert.Equal(rects, string.Join(" ", Enumerable.Range(1, n).Select(k => Split.CamOf(k).rect)
            .Select(r => $"({r.x:0.00}, {r.y:0.00}, {r.width:0.00}, {r.height:0.00})")));
        // No two seats may render through the same camera.
        Assert.Equal(n, Enumerable.Range(1, n).Select(k => Split.CamOf(k)).Distinct().Count());
    }

    [Fact]
    public void EachExtraSeatGetsItsOwnHudFittedIntoItsPart()
    {
        World.Session(2);
        // Every GUIManager in the scene is gathered and their owner seats are compared sorted, so
        // there is exactly one HUD per seat and no extras.
        var huds = UnityEngine.Object.FindObjectsByType<GUIManager>(FindObjectsSortMode.None);
        Assert.Equal(new[] { 1, 2 }, huds.Select(g => Owners.Of(g)).OrderBy(s => s));
        Ctx.Enter(2);
        GUIManager mine;
        // GUIManager.instance is read while seat 2 is current and then compared with what seat 1
        // sees.
        try { mine = GUIManager.instance; }
        finally { Ctx.Enter(1); }
        Assert.Equal(2, Owners.Of(mine));
        Assert.NotSame(GUIManager.instance, mine);
        // the copy's contents sit in a box on the right half, at the half's scale
        var box = (RectTransform)mine.GetComponentsInChildren<Canvas>(true).Select(c => c.transform.Find("SplitView")).First(b => b);
        var corners = new Vector3[4];
        // Corners come back bottom-left, top-left, top-right, bottom-right, so [0].x is the left
        // edge and [2].x the right edge; at 1920 wide the right half spans 960 to 1920.
        box.GetWorldCorners(corners);
        Assert.Equal(960f, corners[0].x, 1f);
        Assert.Equal(1920f, corners[2].x, 1f);
        // a side-by-side view is narrow: the stamina bar stands upright
        Assert.Equal(90f, mine.bar.transform.parent.localEulerAngles.z, 0.1f);
        // a resized window refits the boxes
        Screen.width = 1280;
        try
        {
            // Two frames are allowed for the refit; at 1280 wide the right half spans 640 to 1280.
            World.Frames(2);
            box.GetWorldCorners(corners);
            Assert.Equal(640f, corners[0].x, 1f);
            Assert.Equal(1280f, corners[2].x, 1f);
        }
        finally { Screen.width = 1920; }
        // players one and two trading halves take their HUDs along
        Split.SwapRects = true;
        try
        {
            World.Frames(2);
            box.GetWorldCorners(corners);
            Assert.Equal(0f, corners[0].x, 1f);
            Assert.Equal(960f, corners[2].x, 1f);
        }
        finally { Split.SwapRects = false; }
    }

    [Fact]
    public void ALostPadAsksThePlayerToPressA()
    {
        var pads = World.Session(2);
        // Removing seat 2's pad and running two frames starts repair; the prompt appears in
        // RepairText and is drawn under a CONTROLLERS heading.
        InputSystem.RemoveDevice(pads[1]);
        World.Frames(2);
        Assert.Equal("Player 2: press A on your controller", Split.RepairText);
        Assert.Equal("CONTROLLERS\nPlayer 2: press A on your controller", GUI.Drawn);
        // player one's pad is held by a seat that is not waiting: it takes nothing
        World.Press(pads[0], GamepadButton.A);
        Assert.NotNull(Split.RepairText);
        // A pad that no seat holds answers the prompt and becomes seat 2's only device.
        var fresh = World.Pad("Fresh");
        World.Press(fresh, GamepadButton.A);
        Assert.Null(Split.RepairText);
        Assert.Equal(new InputDevice[] { fresh }, Split.ActionsOf(2).devices.Value.ToArray());
    }

    [Fact]
    public void SelectHeldTwoSecondsAsksEveryPlayerInTurn()
    {
        var pads = World.Session(2);
        // Select is held on seat 2's pad for 140 frames and then released, and the prompt is only
        // checked after the release frame.
        for (int i = 0; i < 140; i++)
        {
            InputSystem.QueueStateEvent(pads[1], new GamepadState().WithButton(GamepadButton.Select));
            World.Frames(1);
        }
        InputSystem.QueueStateEvent(pads[1], new GamepadState());
        World.Frames(1);
        // Repair asks the seats in order, so the first A answers for player 1 and the second for
        // player 2; pressing on each other's pads swaps them.
        Assert.Equal("Player 1: press A on your controller", Split.RepairText);
        World.Press(pads[1], GamepadButton.A);
        Assert.Equal("Player 2: press A on your controller", Split.RepairText);
        World.Press(pads[0], GamepadButton.A);
        Assert.Null(Split.RepairText);
        // the two traded pads
        Assert.Equal(new InputDevice[] { pads[1] }, InputSystem.actions.devices.Value.ToArray());
        Assert.Equal(new InputDevice[] { pads[0] }, Split.ActionsOf(2).devices.Value.ToArray());
    }

    [Fact]
    public void OutfitsKeepEverySeatLookingDifferent()
    {
        World.Session(3);
        var svc = GameHandler.GetService<PersistentPlayerDataService>();
        var first = svc.GetPlayerData(Split.PlayerOf(1));
        // Seats 2 and 3 get seat 1's customization data, so all three look alike before any frame
        // runs.
        foreach (var seat in new[] { 2, 3 }) svc.SetPlayerData(Split.PlayerOf(seat), new PersistentPlayerData { customizationData = first.customizationData });
        // alike as the extra seats start, and the detail names them
        Assert.False(Outfits.AllDifferent(3, out var detail));
        Assert.Contains("players 1 and 2 look the same", detail);
        Assert.Contains("players 2 and 3 look the same", detail);
        // One frame is enough to make the outfits differ again, while seat 1's skin stays as it
        // was, so only the extra seats change.
        World.Frames(1);
        Assert.True(Outfits.AllDifferent(3, out detail), detail);
        Assert.Equal(first.customizationData.currentSkin, svc.GetPlayerData(Split.PlayerOf(1)).customizationData.currentSkin);
    }

    [Fact]
    public void LeavingTheRoomEndsTheSessionAndPutsEverythingBack()
    {
        World.Session(3);
        // Loading the title scene and running one frame stops the session: the room is back to one
        // player, the global asset has no device list, and seat 1 is current.
        SceneManager.LoadScene(GameScenes.Title);
        World.Frames(1);
        Assert.False(Split.Active);
        Assert.Contains("[SplitScreen] stopped", World.Log);
        Assert.Equal(1, PhotonNetwork.CurrentRoom.PlayerCount);
        Assert.Null(InputSystem.actions.devices);
        Assert.Equal(1, Ctx.Cur);
        // leaving the room in the airport ends it as well
        World.Session(2);
        // Seat 1's camera and character are kept so they can be checked after leaving: the
        // character is still the local one and the camera fills the screen again.
        var cam = Split.CamOf(1);
        var p1 = Character.localCharacter;
        PhotonNetwork.LeaveRoom();
        World.Frames(1);
        Assert.False(Split.Active);
        Assert.True(Character.localCharacter == p1);
        Assert.Equal(new Rect(0, 0, 1, 1), cam.rect);
    }

    // The test mode, run as the example runs the game: -setup-shot writes its one-step report.
    [Fact]
    public void TheSetupShotTestModeWritesItsReportAndQuits()
    {
        // The example build is found by putting example/bin in place of tests/bin in this test's
        // own output path, so both projects must build into matching folders.
        var example = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("example", "bin")), "example.dll");
        // A new temp folder for each run keeps a report from an earlier run from being read.
        var dir = Path.Combine(Path.GetTempPath(), "splitscreen-test-" + Guid.NewGuid().ToString("N"));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in new[] { example, "-splitscreen-autotest", "-setup-shot", "-players", "3", "-data", dir }) start.ArgumentList.Add(a);
        using var p = Process.Start(start);
        // Output is read to the end before WaitForExit, so the child cannot stall on a full output
        // pipe.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Contains("[host] the game quit", output);
        var report = File.ReadAllText(Path.Combine(dir, "splitscreen-test.json"));
        // Only the start of the report is checked: version 1, and a passing first step for a
        // three-player setup.
        Assert.StartsWith("{\"version\":1,\"steps\":[{\"step\":\"setup screen with 3 players asks for the layout\",\"passed\":true", report);
    }
}
