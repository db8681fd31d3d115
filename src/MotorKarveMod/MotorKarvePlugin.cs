/*
 * BepInEx entry point. On load it registers localization, waits for the vanilla prefabs before
 * registering the boat, and applies all Harmony patches; on unload it undoes the subscription and
 * the patches.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using MiveRix.Valheim;

namespace MotorKarveMod;

/// <summary>
/// Every client and the server must run the mod, with versions matched down to patch level.
/// </summary>
[BepInPlugin(PluginId, "Motor Karve", "1.0.0")]
[BepInDependency(Jotunn.Main.ModGuid)]
[BepInIncompatibility("se.dalmelia.miverix")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,
    VersionStrictness.Patch)]
public sealed class MotorKarvePlugin : BaseUnityPlugin
{
    /// <summary>
    /// Also names the Harmony instance, so UnpatchSelf removes only the patches made under this ID.
    /// </summary>
    private const string PluginId = "se.dalmelia.motorkarve";
    private Harmony harmony;

    private void Awake()
    {
        MotorKarveLocalization.Register();
        PrefabManager.OnVanillaPrefabsAvailable += RegisterPiece;
        harmony = new Harmony(PluginId);
        MotorKarveRegistration.Patch(harmony);
    }

    private void OnDestroy()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
        harmony?.UnpatchSelf();
    }

    private void RegisterPiece()
    {
        // Unsubscribes first, so registration runs only once even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
        MotorKarveRegistration.Register(Logger);
    }
}
