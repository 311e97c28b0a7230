using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace PeakSplitScreen;

/// <summary>
/// While active, the game's single local player is swapped for player 2's: the local character,
/// player, main camera, spectated character and input actions all point at player 2's, so game code
/// run in between addresses player 2 instead of player 1. Enter and Exit are kept to short scopes.
/// </summary>
internal static class SplitContext
{
    public static bool Active { get; private set; }
    public static MainCamera SavedCamera => _savedCamera;

    /// <summary>Forget the swapped CharacterInput actions so they are looked up against the current asset.</summary>
    public static void ResetInputCache()
    {
        _p2Actions = null;
        _p2Hotbar = null;
    }

    /// <summary>Enters P2 context. Returns false (no-op, do not Exit) if player 2 has no character yet.</summary>
    public static bool Enter()
    {
        // There is no nesting. A failed Enter must not be paired with Exit, or it would end the
        // caller's context.
        if (Active || SplitManager.P2Character == null) return false;
        Active = true;

        // Originals are captured before any swap, so that Exit can restore them.
        _savedCharacter = Character.localCharacter;
        _savedPlayer    = Player.localPlayer;
        _savedCamera    = MainCamera.instance;
        _savedSpec      = MainCameraMovement.specCharacter;

        MainCameraMovement.specCharacter = SplitManager.P2Spec;
        Character.localCharacter = SplitManager.P2Character;
        // Player and camera are swapped only if player 2 has them. Exit restores all four fields
        // regardless, which leaves the unswapped ones at their originals.
        if (SplitManager.P2Player != null)
            Player.localPlayer = SplitManager.P2Player;
        if (SplitManager.P2MainCamera != null)
            MainCamera.instance = SplitManager.P2MainCamera;

        SwapActions(true);
        SplitExtras.EnterSwaps();
        return true;
    }

    public static void Exit()
    {
        if (!Active) return;
        // Exit undoes things in the reverse of Enter's order: extras first, then actions, then the
        // statics.
        SplitExtras.ExitSwaps();
        SwapActions(false);

        Character.localCharacter = _savedCharacter;
        Player.localPlayer       = _savedPlayer;
        MainCamera.instance      = _savedCamera;
        MainCameraMovement.specCharacter = _savedSpec;
        Active = false;
    }

    /// <summary>
    /// Points CharacterInput's static action fields and its hotbar actions at the same-named actions
    /// in player 2's input asset, and puts player 1's back on exit.
    /// </summary>
    private static void SwapActions(bool toP2)
    {
        var asset = SplitManager.P2Actions;
        // Without player 2's asset, neither direction swaps, and Exit has nothing to restore.
        if (asset == null) return;

        if (_actionFields == null)
        {
            // The reflected field list is built once and reused for the rest of the session.
            _actionFields = typeof(CharacterInput).GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.FieldType == typeof(InputAction))
                .ToArray();
            _savedActions = new InputAction[_actionFields.Length];
        }

        if (toP2)
        {
            // Actions are not set up yet; nothing to swap, try again next time.
            if (CharacterInput.action_move == null) return;

            // Player 2's actions are matched by name and cached until ResetInputCache. A name
            // missing from the asset leaves player 1's action in that field.
            if (_p2Actions == null)
            {
                _p2Actions = new InputAction[_actionFields.Length];
                for (var i = 0; i < _actionFields.Length; i++)
                {
                    var a = (InputAction)_actionFields[i].GetValue(null);
                    _p2Actions[i] = a == null ? null : asset.FindAction(a.name);
                }
                var hb = CharacterInput.hotbarActions;
                _p2Hotbar = new InputAction[hb.Length];
                for (var i = 0; i < hb.Length; i++)
                    _p2Hotbar[i] = hb[i] == null ? null : asset.FindAction(hb[i].name);
            }

            for (var i = 0; i < _actionFields.Length; i++)
            {
                // Saved on every Enter, so Exit restores whatever was current at that moment.
                _savedActions[i] = (InputAction)_actionFields[i].GetValue(null);
                if (_p2Actions[i] != null) _actionFields[i].SetValue(null, _p2Actions[i]);
            }

            _savedHotbar = CharacterInput.hotbarActions;
            CharacterInput.hotbarActions = _p2Hotbar;
            return;
        }

        // Null means the Enter swap did not happen, for example because actions were not ready.
        // Restoring then would write stale saved actions.
        if (_savedHotbar == null) return;
        for (var i = 0; i < _actionFields.Length; i++)
            _actionFields[i].SetValue(null, _savedActions[i]);
        CharacterInput.hotbarActions = _savedHotbar;
        // Cleared so that a repeated Exit does not reapply the saved actions.
        _savedHotbar = null;
    }

    private static Character _savedCharacter;
    private static Player _savedPlayer;
    private static MainCamera _savedCamera;
    private static Character _savedSpec;

    private static FieldInfo[] _actionFields;
    private static InputAction[] _savedActions;
    private static InputAction[] _p2Actions;
    private static InputAction[] _savedHotbar;
    private static InputAction[] _p2Hotbar;
}
