// The host's part for the plug-in: opens the stand-in game's title scene, adds the plug-in's
// component as the loader does and runs engine frames. Without -splitscreen-autotest it reads
// what a person does from standard input, one action a line:
//   pad add NAME | pad remove NAME | press NAME BUTTON | hold NAME BUTTON FRAMES
//   stick NAME X Y | key KEY | click OBJECT | resize W H | frames N | quit
// -data DIR sets the data folder, -frame-budget N the most frames to run.
// BUTTON is a GamepadButton (A, B, X, Y, Start, Select, DpadLeft, ...); KEY is a Key (Escape, ...).
// resize W H makes the window W by H pixels.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

var pads = new Dictionary<string, (Gamepad pad, Vector2 stick)>();
var budget = 200_000;
var budgetArg = Array.IndexOf(args, "-frame-budget");
if (budgetArg >= 0 && budgetArg + 1 < args.Length) budget = int.Parse(args[budgetArg + 1]);
int frames = 0;

void Run(int n)
{
    for (int k = 0; k < n && !EngineLoop.QuitRequested && frames < budget; k++, frames++) EngineLoop.Frame();
}

void Queue(string name, GamepadButton? button)
{
    var (pad, stick) = pads[name];
    var s = new GamepadState { leftStick = stick };
    if (button is { } b) s = s.WithButton(b);
    InputSystem.QueueStateEvent(pad, s);
}

var dataArg = Array.IndexOf(args, "-data");
if (dataArg >= 0 && dataArg + 1 < args.Length) Application.persistentDataPath = args[dataArg + 1];
SceneManager.sceneBuilder = GameScenes.Build;
Console.WriteLine("[host] data folder " + Application.persistentDataPath);
System.IO.Directory.CreateDirectory(Application.persistentDataPath);
SceneManager.LoadScene(GameScenes.Title);
var loader = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(loader);
loader.AddComponent<PeakSplitScreen.Plugin>();

if (args.Contains("-splitscreen-autotest"))
{
    Run(budget);
    Console.WriteLine(EngineLoop.QuitRequested ? $"[host] the game quit after {frames} frames" : $"[host] frame budget of {budget} frames ran out");
    return;
}

Run(2);
string line;
while (!EngineLoop.QuitRequested && (line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith("#")) continue;
    Console.WriteLine("[host] > " + line);
    try
    {
        switch (words[0])
        {
            case "pad" when words[1] == "add": pads[words[2]] = (InputSystem.AddDevice<Gamepad>(words[2]), Vector2.zero); Run(1); break;
            case "pad" when words[1] == "remove": InputSystem.RemoveDevice(pads[words[2]].pad); pads.Remove(words[2]); Run(1); break;
            case "press": Queue(words[1], Enum.Parse<GamepadButton>(words[2], true)); Run(1); Queue(words[1], null); Run(1); break;
            case "hold":
                for (int k = 0; k < int.Parse(words[3]); k++) { Queue(words[1], Enum.Parse<GamepadButton>(words[2], true)); Run(1); }
                Queue(words[1], null); Run(1); break;
            case "stick":
                pads[words[1]] = (pads[words[1]].pad, new Vector2(float.Parse(words[2]), float.Parse(words[3])));
                Queue(words[1], null); Run(1); break;
            case "key": InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState(Enum.Parse<Key>(words[1], true))); Run(1);
                InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState()); Run(1); break;
            case "click":
                var button = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(b => b.name == words[1]);
                if (button) button.onClick.Invoke(); else Console.WriteLine("[host] no button named " + words[1]);
                Run(1); break;
            case "resize": Screen.width = int.Parse(words[1]); Screen.height = int.Parse(words[2]); Run(1); break;
            case "frames": Run(int.Parse(words[1])); break;
            case "quit": Application.Quit(); break;
            default: Console.WriteLine("[host] unknown action: " + words[0]); break;
        }
    }
    catch (Exception e) when (e is IndexOutOfRangeException or KeyNotFoundException or FormatException or ArgumentException)
    {
        Console.WriteLine("[host] could not read that line: " + e.Message);
    }
}
Console.WriteLine($"[host] done after {frames} frames");
