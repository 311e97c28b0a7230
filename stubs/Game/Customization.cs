// Stand-in for the game's own types: services, the saved per-player data and the character's look.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zorro.Core;

// Where the game's services are found.
public static class GameHandler
{
    private static readonly Dictionary<Type, GameService> services = new Dictionary<Type, GameService>();

    public static T GetService<T>() where T : GameService, new()
    {
        if (!services.TryGetValue(typeof(T), out var service)) services[typeof(T)] = service = new T();
        return (T)service;
    }
}

public abstract class GameService
{
}

// Each network player's saved data, by actor number. A player without data of their own gets a fresh
// copy of the saved defaults, so every player of one machine starts out looking alike.
public class PersistentPlayerDataService : GameService
{
    private readonly Dictionary<int, PersistentPlayerData> byActor = new Dictionary<int, PersistentPlayerData>();

    public PersistentPlayerData GetPlayerData(Photon.Realtime.Player player) => GetPlayerData(player.ActorNumber);

    public PersistentPlayerData GetPlayerData(int actorNumber)
    {
        if (!byActor.TryGetValue(actorNumber, out var data))
            byActor[actorNumber] = data = new PersistentPlayerData { customizationData = new CharacterCustomizationData() };
        return data;
    }

    public void SetPlayerData(Photon.Realtime.Player player, PersistentPlayerData data) => byActor[player.ActorNumber] = data;
}

[Serializable]
public class PersistentPlayerData
{
    public CharacterCustomizationData customizationData;
}

// The chosen index in each customization list.
[Serializable]
public class CharacterCustomizationData
{
    public int currentSkin;
    public int currentAccessory;
    public int currentEyes;
    public int currentMouth;
    public int currentOutfit;
    public int currentHat;
    public int currentSash;
    public int currentMedal;
}

// What there is to choose from, per kind.
public class Customization : SingletonAsset<Customization>
{
    public enum Type { Skin, Accessory, Eyes, Mouth, Outfit, Hat, Sash, Medal }

    private static readonly System.Random random = new System.Random();
    private readonly Dictionary<Type, CustomizationOption[]> lists = new Dictionary<Type, CustomizationOption[]>();

    private void Awake()
    {
        foreach (var (type, count) in new[] { (Type.Skin, 8), (Type.Accessory, 6), (Type.Eyes, 6), (Type.Mouth, 6),
                     (Type.Outfit, 8), (Type.Hat, 8), (Type.Sash, 3), (Type.Medal, 2) })
            lists[type] = Enumerable.Range(0, count).Select(i =>
            {
                var option = CreateInstance<CustomizationOption>();
                option.name = type + " " + i;
                return option;
            }).ToArray();
    }

    public CustomizationOption[] GetList(Type type) => lists.TryGetValue(type, out var list) ? list : new CustomizationOption[0];

    public int GetRandomUnlockedIndex(Type type)
    {
        var unlocked = GetList(type).Select((o, i) => (o, i)).Where(x => !x.o.IsLocked).Select(x => x.i).ToArray();
        return unlocked.Length == 0 ? 0 : unlocked[random.Next(unlocked.Length)];
    }
}

public class CustomizationOption : ScriptableObject
{
    public bool IsLocked;
}

// How a character looks: the choices in its owner's saved data.
public class CharacterCustomization : MonoBehaviour
{
    public Character character;

    private CharacterCustomizationData Look =>
        GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(character.photonView.OwnerActorNr).customizationData
        ?? new CharacterCustomizationData();

    public int currentSkin => Look.currentSkin;
    public int currentAccessory => Look.currentAccessory;
    public int currentEyes => Look.currentEyes;
    public int currentMouth => Look.currentMouth;
    public int currentOutfit => Look.currentOutfit;
    public int currentHat => Look.currentHat;
    public int currentSash => Look.currentSash;
    public int currentMedal => Look.currentMedal;
}
