// Stand-in for the game's own types: items, backpacks, inventory slots and item actions.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public enum ItemState { Ground, Held, InBackpack }

// Something that can be picked up, held, used and put in a backpack.
public class Item : MonoBehaviour
{
    public ushort itemID;
    public ItemState itemState;
    public Character holderCharacter;
    public ItemUIData UIData = new ItemUIData();
    public SFX_Instance pickUpSound, throwSound;

    [NonSerialized] private PhotonView view;
    public PhotonView photonView => view ? view : view = GetComponent<PhotonView>();

    // The item's prefab in the item database: what an inventory or backpack slot holds.
    protected Item Prefab => ItemDatabase.Instance.itemLookup[itemID];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Interact(Character interactor) => RequestPickup(interactor.photonView);

    // Into a free slot and the hand, whatever was in the hand put away first; the pick-up sound
    // plays from the hand.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestPickup(PhotonView characterView)
    {
        var character = characterView ? characterView.GetComponent<Character>() : null;
        if (!character || !character.player.HasEmptySlot(itemID))
        {
            DenyPickupRPC();
            return;
        }
        var slot = (byte)Array.FindIndex(character.player.itemSlots, s => s.IsEmpty());
        character.refs.items.OnPickupAccepted(slot);
        character.player.itemSlots[slot].prefab = Prefab;
        holderCharacter = character;
        itemState = ItemState.Held;
        character.data.currentItem = this;
        transform.SetParent(character.transform, false);
        transform.localPosition = new Vector3(0.3f, 1f, 0.5f);
        SFX_Player.PlaySFX(pickUpSound, transform.position);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DenyPickupRPC() => holderCharacter = null;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PutInBackpackRPC(byte slotID, BackpackReference backpackReference)
    {
        if (holderCharacter) holderCharacter.refs.items.EmptyHand();
        itemState = ItemState.InBackpack;
        backpackReference.GetData().itemSlots[slotID].prefab = Prefab;
        backpackReference.GetVisuals().RefreshVisuals();
        PhotonNetwork.Destroy(gameObject);
    }
}

// How an item shows in the HUD and what it allows.
[Serializable]
public class ItemUIData
{
    public bool canBackpack = true;
    public bool hasMainInteract = true;
}

// Every item there is, by id.
public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();
}

// An inventory slot.
[Serializable]
public class ItemSlot
{
    public Item prefab;

    public bool IsEmpty() => prefab == null;
}

// The slot a worn backpack takes.
[Serializable]
public class BackpackSlot : ItemSlot
{
    public int backpackType;
}

// A backpack item: stash things in it, or wear it. Interacting with it while interact is held
// opens the backpack wheel on it.
public class Backpack : Item
{
    public override void Interact(Character interactor)
    {
        if (interactor.input.interactIsPressed)
            GUIManager.instance.OpenBackpackWheel(BackpackReference.GetFromBackpackItem(this), 4, 0);
        else base.Interact(interactor);
    }

    public void Stash(Character character, byte slotID)
    {
        var held = character.data.currentItem;
        if (!held) return;
        held.PutInBackpackRPC(slotID, BackpackReference.GetFromBackpackItem(this));
    }

    // Its contents go onto the wearer's back and the pack leaves the ground.
    public void Wear(Character character)
    {
        var onBack = BackpackReference.GetFromEquippedBackpack(character).GetVisuals();
        onBack.data = BackpackReference.GetFromBackpackItem(this).GetData();
        character.player.backpackSlot.prefab = Prefab;
        PhotonNetwork.Destroy(gameObject);
        onBack.RefreshVisuals();
    }
}

// The contents of a backpack.
[Serializable]
public class BackpackData
{
    public ItemSlot[] itemSlots = { new ItemSlot(), new ItemSlot(), new ItemSlot(), new ItemSlot() };
}

// Points at a backpack, whether lying around or worn.
public struct BackpackReference
{
    private Backpack backpack;
    private Character wearer;

    public bool exists => backpack || wearer && !wearer.player.backpackSlot.IsEmpty();

    // The pack lying around that this points at (none for a worn one).
    internal Backpack item => backpack;

    public static BackpackReference GetFromBackpackItem(Backpack item) => new BackpackReference { backpack = item };

    public static BackpackReference GetFromEquippedBackpack(Character character) => new BackpackReference { wearer = character };

    public BackpackData GetData()
    {
        var visuals = GetVisuals();
        return visuals ? visuals.data : new BackpackData();
    }

    public BackpackVisuals GetVisuals() => backpack
        ? backpack.GetComponentInChildren<BackpackVisuals>(true)
        : wearer ? wearer.GetComponentInChildren<BackpackVisuals>(true) : null;
}

// The items shown inside a backpack.
public class BackpackVisuals : MonoBehaviour
{
    public BackpackData data = new BackpackData();
    private readonly Dictionary<byte, Item> spawned = new Dictionary<byte, Item>();

    public bool TryGetSpawnedItem(byte slotID, out Item item) => spawned.TryGetValue(slotID, out item) && item;

    // The host makes a room item inside the pack for every filled slot and removes those of
    // emptied ones.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshVisuals()
    {
        if (!PhotonNetwork.IsMasterClient) return;
        for (byte i = 0; i < data.itemSlots.Length; i++)
        {
            var slot = data.itemSlots[i];
            if (TryGetSpawnedItem(i, out var shown) == !slot.IsEmpty()) continue;
            if (shown) PhotonNetwork.Destroy(shown.gameObject);
            spawned.Remove(i);
            if (slot.IsEmpty()) continue;
            var inside = PhotonNetwork.InstantiateItemRoom(slot.prefab.name, transform.position, transform.rotation, true).GetComponent<Item>();
            inside.itemState = ItemState.InBackpack;
            inside.transform.SetParent(transform);
            spawned[i] = inside;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveVisuals()
    {
        foreach (var shown in spawned.Values) if (shown) PhotonNetwork.Destroy(shown.gameObject);
        spawned.Clear();
    }
}

// A pack shown on a character's back.
public class BackpackOnBackVisuals : BackpackVisuals
{
    public Character character;
    public GameObject view;

    public bool IsInteractible(Character interactor) => interactor && view && view.activeInHierarchy;
}

// An item's use.
public class ItemAction : MonoBehaviour
{
    public virtual void RunAction() { }
}

// Gives an affliction to everyone around: each character gets its own copy.
public class Action_ApplyMassAffliction : ItemAction
{
    public Affliction affliction;
    public float radius = 5f;

    public override void RunAction() => TryAddAfflictionToLocalCharacter(false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryAddAfflictionToLocalCharacter(bool force)
    {
        var me = Character.localCharacter;
        if (me && affliction != null && (force || Vector3.Distance(me.Center, transform.position) <= radius))
            me.refs.afflictions.AddAffliction(affliction.Copy(), false);
    }
}

// Looking through the binoculars: switches the item's renderer feature on and off.
public class Action_ShowBinocularOverlay : ItemAction
{
    public bool showing;

    public override void RunAction()
    {
        showing = !showing;
        GetComponent<ItemRenderFeatureManager>().setFeatureActive(showing);
    }
}

// Eating it poisons whoever holds it.
public class Action_InflictPoison : ItemAction
{
    public float amount = 0.3f;

    public override void RunAction() => GetComponent<Item>().holderCharacter.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, amount);
}

// A ball of thorns: its CollisionModifier sticks thorns in whoever it touches.
public class CactusBall : MonoBehaviour
{
}
