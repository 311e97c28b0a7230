using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakSplitScreen;

// The watch over the real controllers at setup: one seat per controller. A controller can show up
// as two pads at once (its own driver and a mirroring one), and both report the same press in the
// same frame. When a pad claims a seat, every other pad that pressed A in that frame is such a
// mirror: it is switched off, so it takes no seat, closes no setup and steals no repair
// (Runner.Pairing, Split.WatchControllers). A new watch switches the mirrors back on.
internal static class RealPads
{
    private static readonly List<Gamepad> claimed = new();
    private static readonly List<Gamepad> mirrors = new();

    internal static void Watch()
    {
        foreach (var pad in mirrors) if (pad.added) InputSystem.EnableDevice(pad);
        mirrors.Clear();
        claimed.Clear();
    }

    internal static void Claim(Gamepad pad)
    {
        claimed.Add(pad);
        foreach (var other in Gamepad.all.Where(p => p != pad && !claimed.Contains(p) && p.buttonSouth.wasPressedThisFrame).ToList())
        {
            InputSystem.DisableDevice(other);
            mirrors.Add(other);
            Debug.Log($"[SplitScreen] {other.displayName} pressed with {pad.displayName}: the same controller, switched off");
        }
        Debug.Log($"[SplitScreen] player {claimed.Count} joins on {pad.displayName}");
    }
}
