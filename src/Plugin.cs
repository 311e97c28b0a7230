using BepInEx;

namespace PeakSplitScreen;

// The class the loader starts.
[BepInPlugin("peak.splitscreen", "Split Screen", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    private void Awake() => Entry.Init();
}
