// The host's part for the tests, as the example does it: one engine, the stand-in game and the
// plug-in added as the loader adds it, shared by every test (the plug-in starts once per process).
using System;
using System.Collections.Generic;
using System.Linq;
using PeakSplitScreen;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

internal static class World
{
    internal static readonly List<string> Log = new();
    static bool started;

    // The title scene with the plug-in running, no session and no pads.
    internal static void Title()
    {
        if (!started)
        {
            started = true;
            Application.Printer = (m, t) => Log.Add(m);
            GUI.Shown = null;
            SceneManager.sceneBuilder = GameScenes.Build;
            SceneManager.LoadScene(GameScenes.Title);
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            loader.AddComponent<Plugin>();
        }
        // a setup left open by an earlier test is closed with Escape
        Frames(2);
        InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState(Key.Escape));
        Frames(1);
        InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState());
        if (Photon.Pun.PhotonNetwork.InRoom) Photon.Pun.PhotonNetwork.LeaveRoom();
        foreach (var pad in Gamepad.all.ToList()) InputSystem.RemoveDevice(pad);
        SceneManager.LoadScene(GameScenes.Title);
        Frames(3);
        Log.Clear();
    }

    internal static void Frames(int n)
    {
        for (int i = 0; i < n; i++) EngineLoop.Frame();
    }

    internal static bool Until(Func<bool> done, int max = 600)
    {
        for (int i = 0; i < max && !done(); i++) EngineLoop.Frame();
        return done();
    }

    internal static Button Solo => UnityEngine.Object.FindAnyObjectByType<MainMenu>().playSoloButton;

    internal static Gamepad Pad(string name) => InputSystem.AddDevice<Gamepad>(name);

    // Presses a pad's button for a frame and lets it go the next.
    internal static void Press(Gamepad pad, GamepadButton b, Vector2 stick = default)
    {
        InputSystem.QueueStateEvent(pad, new GamepadState { leftStick = stick }.WithButton(b));
        Frames(1);
        InputSystem.QueueStateEvent(pad, new GamepadState());
        Frames(1);
    }

    // A session of n players started as the test mode starts it: Split.Request and the solo click,
    // run until every seat has its view.
    internal static List<Gamepad> Session(int n, bool vertical = true)
    {
        Title();
        var pads = Enumerable.Range(1, n).Select(i => Pad("TestPad" + i)).ToList();
        Split.Request(pads, vertical);
        Solo.onClick.Invoke();
        Assert.True(Until(() => Split.ViewsReady), "the views were not made: " + string.Join("\n", Log));
        return pads;
    }
}
