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

    [NonSerialized] private PhotonView view;
    public PhotonView photonView => view ? view : view = GetComponent<PhotonView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor) => RequestPickup(interactor.photonView);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestPickup(PhotonView characterView)
    {
        var character = characterView ? characterView.GetComponent<Character>() : null;
        if (!character || !character.player.HasEmptySlot(itemID))
        {
            DenyPickupRPC();
            return;
        }
        holderCharacter = character;
        itemState = ItemState.Held;
        character.data.currentItem = this;
        character.refs.items.OnPickupAccepted(0);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DenyPickupRPC() => holderCharacter = null;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PutInBackpackRPC(byte slotID, BackpackReference backpackReference)
    {
        itemState = ItemState.InBackpack;
        holderCharacter = null;
    }
}

// How an item shows in the HUD and what it allows.
[Serializable]
public class ItemUIData
{
    public string itemName;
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

// A backpack item: stash things in it, or wear it.
public class Backpack : Item
{
    public void Stash(Character character, byte slotID)
    {
        var held = character.data.currentItem;
        if (!held) return;
        character.data.currentItem = null;
        held.PutInBackpackRPC(slotID, BackpackReference.GetFromBackpackItem(this));
    }

    public void Wear(Character character)
    {
        character.player.backpackSlot.prefab = this;
        itemState = ItemState.InBackpack;
        holderCharacter = character;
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshVisuals() => spawned.Clear();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveVisuals() => spawned.Clear();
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

// Gives an affliction to everyone around.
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
            me.refs.afflictions.AddAffliction(affliction, false);
    }
}

public class Action_ShowBinocularOverlay : ItemAction
{
    public bool showing;

    public override void RunAction() => showing = !showing;
}

public class Action_InflictPoison : ItemAction
{
}

public class CactusBall : MonoBehaviour
{
}
