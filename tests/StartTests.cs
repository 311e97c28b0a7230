/*
 * Drives the title scene through the World helper to check that loading the plugin patches
 * MainMenu.Start and keeps a Runner alive across scene loads. It also checks that a split-screen
 * button is inserted right after the solo button, with its label, visible icons, position,
 * navigation links and click behaviour checked. Clicking must show the join prompt without
 * entering a network room.
 */
using System.Linq;
using HarmonyLib;
using PeakSplitScreen;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class StartTests
{
    [Fact]
    public void TheLoaderStartsThePlugin()
    {
        World.Title();
        // patched, the Runner added and kept across scenes
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(MainMenu) && m.Name == "Start");
        Assert.True(Runner.I);
        // Loading another scene proves the Runner outlives the title scene, both through Runner.I
        // and as an object still found in the scene.
        SceneManager.LoadScene(GameScenes.Airport);
        Assert.True(Runner.I);
        Assert.True(Object.FindAnyObjectByType<Runner>());
    }

    [Fact]
    public void TheMenuGetsASplitButtonAfterTheSoloSign()
    {
        World.Title();
        var solo = World.Solo;
        var split = solo.transform.parent.Find("SplitTheScreenButton").GetComponent<Button>();
        Assert.Equal(solo.transform.GetSiblingIndex() + 1, split.transform.GetSiblingIndex());
        Assert.All(split.GetComponentsInChildren<TMP_Text>(true), t => Assert.Equal("SPLIT THE SCREEN", t.text));
        var icons = split.GetComponentsInChildren<HorizontalLayoutGroup>(true).First(g => g.name == "Icons")
            .GetComponentsInChildren<Image>(true).Where(i => i.transform.parent.name == "Icons").ToList();
        // Only the first two icons under the Icons group stay active, and every later one must be
        // hidden.
        Assert.Equal(new[] { true, true }, icons.Take(2).Select(i => i.gameObject.activeSelf));
        Assert.All(icons.Skip(2), i => Assert.False(i.gameObject.activeSelf));
        // room made: ours takes the sign's old place and the sign moves up
        Assert.True(solo.transform.position.y > split.transform.position.y);
        // navigation relinked both ways, the old neighbour below pointed at ours
        var below = split.navigation.selectOnDown;
        Assert.Equal(solo, split.navigation.selectOnUp);
        Assert.Equal(split, solo.navigation.selectOnDown);
        Assert.Equal(split, below.navigation.selectOnUp);
        // clicking it opens the setup, not solo play
        split.onClick.Invoke();
        // Two frames pass so the setup can draw its prompt before GUI.Drawn is read.
        World.Frames(2);
        Assert.Contains("Player 1: press A to join", GUI.Drawn);
        Assert.False(Photon.Pun.PhotonNetwork.InRoom);
    }

    [Fact]
    public void AMixedCaseSignGivesAMixedCaseLabel()
    {
        World.Title();
        SceneManager.LoadScene(GameScenes.Title);
        // The sign's text is changed after the reload, so the label must follow its case: "Play
        // solo" gives "Split the screen" rather than the uppercase label.
        World.Solo.GetComponentInChildren<TMP_Text>().text = "Play solo";
        World.Frames(2);
        var split = World.Solo.transform.parent.Find("SplitTheScreenButton");
        Assert.Equal("Split the screen", split.GetComponentInChildren<TMP_Text>().text);
    }
}
