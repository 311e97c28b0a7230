// Stand-in for the game's own types: the character, its parts, its input and the player behind it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

// A player's body in the world. Characters are looked up by their view's owner (PlayerHandler);
// the one owned by the local player is Character.localCharacter.
public class Character : MonoBehaviour
{
    public static Character localCharacter;

    public CharacterData data;
    public CharacterRefs refs;
    public CharacterInput input;
    public Player player;

    [NonSerialized] private PhotonView view;
    public PhotonView photonView => view ? view : view = GetComponent<PhotonView>();
    [NonSerialized] private PlayerGhost ghost;

    public bool IsLocal => photonView && photonView.IsMine;
    public Vector3 Center => transform.position + Vector3.up;

    private void Awake() => PlayerHandler.Register(this);

    private void Start()
    {
        if (IsLocal) localCharacter = this;
    }

    private void Update()
    {
        if (!IsLocal) return;
        if (data.dead && !ghost) Haunt();
        input.Sample();
        data.lookDirection = Quaternion.Euler(-data.lookValues.y, data.lookValues.x, 0f) * Vector3.forward;
        // While the backpack wheel is open the stick picks a slice instead of walking.
        var move = data.usingBackpackWheel ? Vector2.zero : input.movementInput;
        transform.position += new Vector3(move.x, 0f, move.y) * (4f * Time.deltaTime);
    }

    private void OnDestroy()
    {
        PlayerHandler.Unregister(this);
        if (localCharacter == this) localCharacter = null;
    }

    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof) => transform.position = position - Vector3.up;

    public void PassOutInstantly()
    {
        data.passedOut = data.fullyPassedOut = true;
        data.passOutValue = 1f;
        data.lastPassedOut = Time.time;
        data.isClimbing = false;
    }

    [PunRPC]
    public void RPCA_Die() => data.dead = true;

    // A dead local character leaves its ghost, which everyone sets up to watch that character.
    private void Haunt()
    {
        ghost = PhotonNetwork.Instantiate(GameScenes.GhostPrefab, Center, transform.rotation).GetComponent<PlayerGhost>();
        ghost.GetComponent<PhotonView>().RPC("RPCA_InitGhost", RpcTarget.All, photonView, photonView);
    }
}

// What the character's parts are.
[Serializable]
public class CharacterRefs
{
    public CharacterAfflictions afflictions;
    public CharacterBackpackHandler backpackHandler;
    public CharacterCarrying carriying;
    public CharacterItems items;
    public CharacterMovement movement;
    public CharacterCustomization customization;
}

// The character's state.
public class CharacterData : MonoBehaviour
{
    public Character carriedPlayer;
    public Character carrier;
    public Item currentItem;
    public float currentStamina = 1f;
    public bool dead;
    public float fallSeconds;
    public bool passedOut;
    public bool fullyPassedOut;
    public float passOutValue;
    public float lastPassedOut;
    public Vector3 groundPos;
    public bool isCarried;
    public bool isClimbing;
    public bool isGrounded = true;
    public bool isInFog;
    public Vector3 lookDirection = Vector3.forward;
    public Vector2 lookValues;
    public float sinceClimbJump = 10f;
    public bool usingBackpackWheel;
    public bool usingEmoteWheel;
}

// The player's controls. The actions are shared statics taken from the game's action asset by Init;
// Sample reads them into this character's inputs every frame.
public class CharacterInput : MonoBehaviour
{
    public static InputAction action_move;
    public static InputAction action_interact;
    public static InputAction action_drop;
    public static InputAction action_usePrimary;
    public static InputAction action_ping;
    public static InputAction[] action_selectSlot;

    public Vector2 movementInput;
    public bool interactIsPressed;
    public bool interactWasPressed;
    public bool dropIsPressed;
    public bool usePrimaryWasPressed;
    public bool pingIsPressed;

    private void Start() => Init();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init()
    {
        var actions = InputSystem.actions;
        if (!actions) return;
        action_move = actions.FindAction("Move");
        action_interact = actions.FindAction("Interact");
        action_drop = actions.FindAction("Drop");
        action_usePrimary = actions.FindAction("UsePrimary");
        action_ping = actions.FindAction("Ping");
        action_selectSlot = new[] { actions.FindAction("Slot1"), actions.FindAction("Slot2"), actions.FindAction("Slot3") };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample()
    {
        movementInput = action_move != null ? action_move.ReadValue<Vector2>() : Vector2.zero;
        interactIsPressed = action_interact != null && action_interact.IsPressed();
        interactWasPressed = action_interact != null && action_interact.WasPressedThisFrame();
        dropIsPressed = action_drop != null && action_drop.IsPressed();
        usePrimaryWasPressed = action_usePrimary != null && action_usePrimary.WasPressedThisFrame();
        pingIsPressed = action_ping != null && action_ping.IsPressed();
    }
}

// The game's player (not the network's): inventory slots and the platform user id. The one owned by
// the local player is Player.localPlayer.
public class Player : MonoBehaviour
{
    public static Player localPlayer;
    // Tells those who wait for it (the voice client) which player is the local one.
    public static event Action<Player> OnLocalPlayerAssigned;

    public ItemSlot[] itemSlots = { new ItemSlot(), new ItemSlot(), new ItemSlot() };
    public BackpackSlot backpackSlot = new BackpackSlot();
    public ulong userID;

    [NonSerialized] private PhotonView view;
    public PhotonView photonView => view ? view : view = GetComponent<PhotonView>();

    private void Start()
    {
        if (!photonView.IsMine) return;
        localPlayer = this;
        AssignUserID((ulong)photonView.OwnerActorNr);
        OnLocalPlayerAssigned?.Invoke(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AssignUserID(ulong userID) => this.userID = userID;

    public bool HasEmptySlot(ushort itemID) => itemSlots.Any(s => s.IsEmpty());
}

// The characters in the room, by the actor number of their view's owner.
public static class PlayerHandler
{
    private static readonly List<Character> characters = new List<Character>();

    internal static void Register(Character c) => characters.Add(c);
    internal static void Unregister(Character c) => characters.Remove(c);

    public static bool TryGetCharacter(int actorNumber, out Character character)
    {
        characters.RemoveAll(c => !c);
        character = characters.FirstOrDefault(c => c.photonView && c.photonView.OwnerActorNr == actorNumber);
        return character;
    }
}

// Statuses (a level per kind) and afflictions (timed effects). A status that rises with effects
// plays its hurt sound at the character; the local character's afflictions take effect every
// frame and run out after their time.
public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Drowsy, Thorns }

    public Character character;
    public bool canGetHungry = true;
    public List<Affliction> afflictionList = new List<Affliction>();
    public SFX_Instance injurySmall, injuryPoison, injuryIce;

    private readonly Dictionary<STATUSTYPE, float> statuses = new Dictionary<STATUSTYPE, float>();

    public float GetCurrentStatus(STATUSTYPE statusType) => statuses.TryGetValue(statusType, out var v) ? v : 0f;

    public void SetStatus(STATUSTYPE statusType, float amount, bool pushStatus = true) => statuses[statusType] = Mathf.Clamp01(amount);

    public void AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool playEffects = true,
        bool notify = true, bool ignoreImmunity = false, bool ignoreLimit = false)
    {
        SetStatus(statusType, GetCurrentStatus(statusType) + amount);
        if (playEffects && amount > 0f)
            SFX_Player.PlaySFX(statusType == STATUSTYPE.Poison ? injuryPoison : statusType == STATUSTYPE.Cold ? injuryIce : injurySmall, character.Center);
    }

    public void AddAffliction(Affliction affliction, bool fromRPC)
    {
        affliction.character = character;
        afflictionList.Add(affliction);
    }

    private void Update()
    {
        if (!character || !character.IsLocal) return;
        foreach (var affliction in afflictionList.ToList())
        {
            affliction.UpdateEffectNetworked();
            affliction.timeElapsed += Time.deltaTime;
            if (affliction.timeElapsed >= affliction.totalTime) afflictionList.Remove(affliction);
        }
    }
}

// The held item and the inventory slot in hand. The local character's interact picks up the
// nearest item in reach (with none, held interact opens a worn pack in reach), use runs the held
// item's actions, and holding drop charges a throw that letting go makes.
public class CharacterItems : MonoBehaviour
{
    public Character character;
    public Optionable<byte> currentSelectedSlot;
    public float lastEquippedSlotTime;
    public float throwChargeLevel;

    private void Update()
    {
        if (!character.IsLocal) return;
        var input = character.input;
        if (input.interactWasPressed)
        {
            var near = FindObjectsByType<Item>(FindObjectsSortMode.None)
                .Where(i => i.itemState == ItemState.Ground && Vector3.Distance(i.transform.position, character.Center) <= 2.5f)
                .OrderBy(i => Vector3.Distance(i.transform.position, character.Center)).FirstOrDefault();
            if (near) near.Interact(character);
            else OpenWornPack();
        }
        var held = character.data.currentItem;
        if (held && input.usePrimaryWasPressed)
            foreach (var action in held.GetComponents<ItemAction>()) action.RunAction();
        if (held && input.dropIsPressed) throwChargeLevel = Mathf.Min(1f, throwChargeLevel + Time.deltaTime);
        else if (held && throwChargeLevel > 0f) Throw(held);
        else throwChargeLevel = 0f;
    }

    // Held interact near characters wearing a pack (this one too) opens the backpack wheel on
    // the nearest pack that answers it may be used by this character.
    private void OpenWornPack()
    {
        var pack = FindObjectsByType<Character>(FindObjectsSortMode.None)
            .Where(c => !c.player.backpackSlot.IsEmpty() && Vector3.Distance(c.Center, character.Center) <= 2.5f)
            .OrderBy(c => Vector3.Distance(c.Center, character.Center))
            .Select(c => c.refs.backpackHandler.backpackVisuals)
            .FirstOrDefault(v => v && v.IsInteractible(character));
        if (pack) GUIManager.instance.OpenBackpackWheel(BackpackReference.GetFromEquippedBackpack(pack.character), 4, 0);
    }

    // The item flies ahead, further the longer drop was held, and lands on the ground (flat at
    // height 0 in the stand-in's scenes).
    private void Throw(Item held)
    {
        SFX_Player.PlaySFX(held.throwSound, held.transform.position);
        var ahead = Vector3.ProjectOnPlane(character.data.lookDirection, Vector3.up).normalized;
        var landing = character.transform.position + ahead * (1f + 5f * throwChargeLevel);
        throwChargeLevel = 0f;
        EmptyHand();
        held.transform.position = new Vector3(landing.x, 0f, landing.z);
        held.itemState = ItemState.Ground;
    }

    // The held item leaves the hand and its slot.
    public void EmptyHand()
    {
        var held = character.data.currentItem;
        character.data.currentItem = null;
        if (currentSelectedSlot.IsSome) character.player.itemSlots[currentSelectedSlot.Value].prefab = null;
        currentSelectedSlot = Optionable<byte>.None;
        held.holderCharacter = null;
        held.transform.SetParent(null);
    }

    // What is in the hand goes back into its slot.
    private void EquipSlot(Optionable<byte> slotID)
    {
        if (character.data.currentItem)
        {
            PhotonNetwork.Destroy(character.data.currentItem.gameObject);
            character.data.currentItem = null;
        }
        currentSelectedSlot = slotID;
        lastEquippedSlotTime = Time.time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPickupAccepted(byte slotID) => EquipSlot(Optionable<byte>.Some(slotID));
}

public class CharacterMovement : MonoBehaviour
{
    public bool rocketActive;
}

// Carrying another (passed out) character.
public class CharacterCarrying : MonoBehaviour
{
    public Character character;

    private void StartCarry(Character target)
    {
        character.data.carriedPlayer = target;
        target.data.isCarried = true;
        target.data.carrier = character;
    }

    private void Drop(Character target)
    {
        character.data.carriedPlayer = null;
        target.data.isCarried = false;
        target.data.carrier = null;
    }
}

// The packs worn on the character's back, hidden from their own wearer's view.
public class CharacterBackpackHandler : MonoBehaviour
{
    public Character character;
    public BackpackOnBackVisuals backpackVisuals, fannypackVisuals, jetpackVisuals, rocketpackVisuals;

    private void LateUpdate()
    {
        bool shown = !character.photonView.IsMine;
        if (backpackVisuals && backpackVisuals.view)
            backpackVisuals.view.SetActive(shown && !character.player.backpackSlot.IsEmpty());
    }
}

// Hides the local player's own body from their first-person view: its materials are ghosted.
public class HideTheBody : MonoBehaviour
{
    [SerializeField] internal Character character;
    public bool isDummy;
    public Renderer body, headRend, sash, medal;
    public Renderer[] costumes;
    public Transform face;
    public CustomizationRefs refs;
    public GameObject shadowCaster, shadowCasterHat;

    private void Update() => Toggle(character && character.IsLocal);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Toggle(bool hide)
    {
        foreach (var r in new[] { body, headRend })
            if (r) foreach (var m in r.materials) m.SetFloat("_VertexGhost", hide ? 1f : 0f);
    }
}

// The renderers that show a character's look.
public class CustomizationRefs : MonoBehaviour
{
    public Renderer[] playerHats;
}

// A dead player's ghost, watching another character.
public class PlayerGhost : MonoBehaviour
{
    public Character m_owner;
    public Character m_target;
    public Renderer[] PlayerRenderers;
    public Renderer[] EyeRenderers;
    public Renderer mouthRenderer;
    public Renderer accessoryRenderer;
    public GameObject thirdEye;

    [PunRPC]
    public void RPCA_InitGhost(PhotonView owner, PhotonView target)
    {
        m_owner = owner ? owner.GetComponent<Character>() : null;
        m_target = target ? target.GetComponent<Character>() : null;
    }
}

// A tick that bites the character it is attached to: the counter runs while it holds on, and once
// a second it poisons that character a little, with its hurt sound, where that character is local.
public class Bugfix : MonoBehaviour
{
    public static Dictionary<Bugfix, Character> AllAttachedBugs = new Dictionary<Bugfix, Character>();

    [SerializeField] private Character targetCharacter;
    [SerializeField] private float counter;

    public void AttachBug(int targetViewID)
    {
        var view = PhotonView.Find(targetViewID);
        targetCharacter = view ? view.GetComponent<Character>() : null;
        if (targetCharacter) AllAttachedBugs[this] = targetCharacter;
    }

    private void LateUpdate()
    {
        if (!targetCharacter) return;
        var was = counter;
        counter += Time.deltaTime;
        if ((int)counter > (int)was && targetCharacter.photonView.IsMine)
            targetCharacter.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 0.025f);
    }

    private void OnDestroy() => AllAttachedBugs.Remove(this);
}
