using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakSplitScreen;

// The watch over the real controllers at setup.
internal static class RealPads
{
    private static readonly List<Gamepad> claimed = new();

    internal static void Watch()
    {
        claimed.Clear();
    }

    internal static void Claim(Gamepad pad)
    {
        claimed.Add(pad);
        Debug.Log($"[SplitScreen] player {claimed.Count} joins on {pad.displayName}");
    }
}
