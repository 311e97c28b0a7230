using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace PeakSplitScreen;

// Every seat's character looks different. The extra seats are this machine's own, so left alone
// they take player one's saved look; each is given another skin, kept for the session.
internal static class Outfits
{
    // The skin each extra seat was given, by seat; -1 while none was chosen.
    private static readonly int[] chosen = Enumerable.Repeat(-1, Split.MaxPlayers + 1).ToArray();

    internal static void Keep()
    {
        var svc = GameHandler.GetService<PersistentPlayerDataService>();
        var skins = Customization.Instance ? Customization.Instance.GetList(Customization.Type.Skin) : null;
        if (svc == null || skins == null || skins.Length == 0) return;
        var taken = new HashSet<string>();
        for (int seat = 1; seat <= Split.Count; seat++)
        {
            var player = Split.PlayerOf(seat);
            if (player == null) continue;
            var data = svc.GetPlayerData(player);
            var look = data.customizationData ?? new CharacterCustomizationData();
            if (seat >= 2 && (taken.Contains(Describe(look)) || chosen[seat] >= 0 && look.currentSkin != chosen[seat]))
            {
                // A copy, so player one's saved look is left as it is.
                look = AccessTools.MakeDeepCopy<CharacterCustomizationData>(look);
                int start = chosen[seat] >= 0 ? chosen[seat] : look.currentSkin + seat - 1;
                for (int i = 0; i < skins.Length; i++)
                {
                    int skin = (start + i) % skins.Length;
                    if (skins[skin] && skins[skin].IsLocked) continue;
                    look.currentSkin = skin;
                    if (!taken.Contains(Describe(look))) break;
                }
                chosen[seat] = look.currentSkin;
                data.customizationData = look;
                svc.SetPlayerData(player, data);
            }
            taken.Add(Describe(look));
        }
    }

    internal static void Reset()
    {
        for (int i = 0; i < chosen.Length; i++) chosen[i] = -1;
    }

    // Whether the n seats' characters all look different; the detail names each seat's look.
    internal static bool AllDifferent(int n, out string detail)
    {
        var svc = GameHandler.GetService<PersistentPlayerDataService>();
        var looks = Enumerable.Range(1, n).Select(k =>
        {
            var c = Split.CharOf(k);
            var player = c && c.photonView ? c.photonView.Owner : Split.PlayerOf(k);
            return player == null || svc == null ? "none" : Describe(svc.GetPlayerData(player).customizationData);
        }).ToList();
        var same = Enumerable.Range(0, n).SelectMany(a => Enumerable.Range(a + 1, n - a - 1).Where(b => looks[a] == looks[b])
            .Select(b => $"players {a + 1} and {b + 1} look the same")).ToList();
        detail = string.Join(", ", looks.Select((l, i) => $"player {i + 1}: {l}")) + (same.Count > 0 ? "; " + string.Join(", ", same) : "");
        return same.Count == 0 && !looks.Contains("none");
    }

    private static string Describe(CharacterCustomizationData d) => d == null ? "none"
        : $"skin {d.currentSkin}, accessory {d.currentAccessory}, eyes {d.currentEyes}, mouth {d.currentMouth}, outfit {d.currentOutfit}, hat {d.currentHat}, sash {d.currentSash}";
}
