// Stand-in for Jotunn (Jötunn, the Valheim modding library): Jotunn.Main, the plugin that drives the managers each frame.
using BepInEx;
using Jotunn.Managers;

namespace Jotunn;

[BepInPlugin(ModGuid, ModName, Version)]
public class Main : BaseUnityPlugin
{
    public const string ModGuid = "com.jotunn.jotunn";
    public const string ModName = "Jotunn";
    public const string Version = "2.20.0";

    // Start runs before any plugin's first Update, so the mods' tables added in their Awake are
    // in the game's table before other plugins look at it.
    private void Start()
    {
        Update();
    }

    private void Update()
    {
        LocalizationManager.Instance.Update();
        PrefabManager.Instance.Update();
    }
}
