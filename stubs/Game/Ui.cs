// Stand-in for the game's own types: the main menu, the pause menu with its way back to the title,
// the HUD (GUIManager and its parts, the backpack wheel), menu windows, screen effects and transitions.
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;

// The title screen's menu: "play solo" opens an offline room and goes to the airport.
public class MainMenu : MonoBehaviour
{
    public Button playSoloButton;

    private void Start() => playSoloButton.onClick.AddListener(PlaySoloClicked);

    public void PlaySoloClicked()
    {
        PhotonNetwork.OfflineMode = true;
        PhotonNetwork.CreateRoom("solo");
        SceneManager.LoadScene(GameScenes.Airport);
    }
}

// The pause menu's way back: leaves the room and loads the title, as the game's menu does.
public class PauseMenu : MonoBehaviour
{
    public Button returnToTitleButton;

    private void Start() => returnToTitleButton.onClick.AddListener(ReturnToTitle);

    public void ReturnToTitle()
    {
        PhotonNetwork.LeaveRoom();
        SceneManager.LoadScene(GameScenes.Title);
    }
}

// The player's HUD.
public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public StaminaBar bar;
    public InventoryItemUI[] items;
    public BoardingPass boardingPass;
    public BackpackWheel backpackWheel;
    public ScreenVFX injurySVFX;

    private void Awake() => instance = this;

    public void OpenBackpackWheel(BackpackReference backpackReference, int slotCount, int backpackType)
    {
        foreach (var slice in backpackWheel.slices) slice.data.backpackReference = backpackReference;
        backpackWheel.chosenSlice = Optionable<BackpackWheelSlice.SliceData>.None;
        backpackWheel.gameObject.SetActive(true);
        if (Character.localCharacter) Character.localCharacter.data.usingBackpackWheel = true;
    }
}

// The local character's stamina, with a part per status.
public class StaminaBar : MonoBehaviour
{
    public BarAffliction[] afflictions;

    private void Update() => ChangeBar();

    public void ChangeBar()
    {
        var me = Character.localCharacter;
        if (afflictions == null || !me) return;
        foreach (var part in afflictions)
            if (part) part.size = me.refs.afflictions.GetCurrentStatus(part.afflictionType);
    }
}

// One status's part of the stamina bar.
public class BarAffliction : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE afflictionType;
    public float size;
}

// An inventory slot in the HUD.
public class InventoryItemUI : MonoBehaviour
{
}

// A key or button hint.
public class InputIcon : MonoBehaviour
{
}

// A radial menu picked with the stick.
public class UIWheel : MonoBehaviour
{
    protected virtual void Update() => TestGamepadInput();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TestGamepadInput()
    {
        var wheel = InputSystem.actions ? InputSystem.actions.FindAction("NavigateWheel") : null;
        TestSelectSliceGamepad(wheel != null ? wheel.ReadValue<Vector2>() : Vector2.zero);
    }

    protected virtual void TestSelectSliceGamepad(Vector2 direction)
    {
    }
}

// The wheel for a backpack's slots: open while the local character holds interact; letting go
// does what the chosen slice says.
public class BackpackWheel : UIWheel
{
    public BackpackWheelSlice[] slices;
    public Optionable<BackpackWheelSlice.SliceData> chosenSlice;

    protected override void Update()
    {
        base.Update();
        var me = Character.localCharacter;
        if (!me || !me.input.interactIsPressed) Choose();
    }

    protected override void TestSelectSliceGamepad(Vector2 direction)
    {
        if (direction.magnitude < 0.5f || slices == null || slices.Length == 0) return;
        var best = slices.Where(s => s).OrderBy(s => Vector2.Angle(direction, s.GetUpVector())).FirstOrDefault();
        if (best) chosenSlice = Optionable<BackpackWheelSlice.SliceData>.Some(best.data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Choose()
    {
        gameObject.SetActive(false);
        var me = Character.localCharacter;
        if (me)
        {
            me.data.usingBackpackWheel = false;
            if (chosenSlice.IsSome) Use(chosenSlice.Value, me);
        }
        chosenSlice = Optionable<BackpackWheelSlice.SliceData>.None;
    }

    // Wear the pack; put the held item in (the stash slice: the first free slot); or take the
    // slot's item out into the hand.
    private static void Use(BackpackWheelSlice.SliceData slice, Character me)
    {
        var bag = slice.backpackReference;
        var slots = bag.GetData().itemSlots;
        var held = me.data.currentItem;
        var slotID = slice.isStashSlice ? (byte)System.Array.FindIndex(slots, s => s.IsEmpty()) : slice.slotID;
        if (slice.isBackpackWear)
        {
            if (bag.item) bag.item.Wear(me);
        }
        else if (held)
        {
            if (held.UIData.canBackpack && slotID < slots.Length && slots[slotID].IsEmpty()) held.PutInBackpackRPC(slotID, bag);
        }
        else if (!slice.isStashSlice && !slots[slotID].IsEmpty())
        {
            var prefab = slots[slotID].prefab;
            slots[slotID].prefab = null;
            bag.GetVisuals().RefreshVisuals();
            PhotonNetwork.InstantiateItemRoom(prefab.name, me.Center, Quaternion.identity, true).GetComponent<Item>().RequestPickup(me.photonView);
        }
    }
}

// One slice of the backpack wheel.
public class BackpackWheelSlice : MonoBehaviour
{
    [System.Serializable]
    public struct SliceData
    {
        public bool isStashSlice;
        public bool isBackpackWear;
        public byte slotID;
        public BackpackReference backpackReference;
    }

    public SliceData data;

    public Vector2 GetUpVector() => transform.up;
}

// A window of the menus.
public class MenuWindow : MonoBehaviour
{
    public bool isOpen;

    public void Open()
    {
        isOpen = true;
        gameObject.SetActive(true);
    }
}

// The boarding pass shown at the check-in kiosk.
public class BoardingPass : MenuWindow
{
}

// The settings window.
public class CustomOptionsWindow : MenuWindow
{
}

// A full-screen effect (injury edge and the like).
public class ScreenVFX : MonoBehaviour
{
    public Renderer renderer;

    public void Play(float intensity, bool fromOthers)
    {
        if (renderer) renderer.enabled = intensity > 0f;
    }
}

// Fades between scenes.
public class Transitions : MonoBehaviour
{
    public static Transitions instance;

    private void Awake() => instance = this;
}
