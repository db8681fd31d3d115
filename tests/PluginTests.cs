/*
 * The plugin as BepInEx loads it, and the piece it registers when the scene starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using MiveRix.Valheim;
using MotorKarveExample;
using UnityEngine;
using Xunit;

// Harmony patches and the stand-in world are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MotorKarveMod.Tests;

public sealed class PluginTests
{
    /// <summary>
    /// Counts only methods whose Harmony patches list this owner id, so patches from other owners
    /// do not affect the counts.
    /// </summary>
    private static IEnumerable<MethodBase> PatchedMethods() => Harmony.GetAllPatchedMethods()
        .Where(method => Harmony.GetPatchInfo(method).Owners.Contains("se.dalmelia.motorkarve"));

    [Fact]
    public void LoadingTranslatesAndPatchesAndUnloadingUndoesBoth()
    {
        // Not a using declaration, because the test disposes the host midway to check that
        // unloading happens.
        var host = new MotorKarveHost();
        Assert.Equal("Motor karve", Localization.instance.Localize("$ve_motor_karve"));
        Localization.instance.SetLanguage("Swedish");
        Assert.Equal("Motorkarv", Localization.instance.Localize("$ve_motor_karve"));
        // Loading patches exactly ten methods under the plugin's owner id.
        Assert.Equal(10, PatchedMethods().Count());

        host.Dispose();
        Assert.Empty(PatchedMethods());
        // Reads the private static backing field of the event by reflection; null means no handler
        // is still subscribed after unloading.
        Assert.Null(typeof(PrefabManager).GetField(nameof(PrefabManager.OnVanillaPrefabsAvailable),
            BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
    }

    [Fact]
    public void TheSceneStartRegistersTheRebuiltKarveInTheHammerTable()
    {
        using var host = new MotorKarveHost();
        host.StartScene();
        var prefab = ZNetScene.instance.GetPrefab(MotorKarveHost.MotorKarve);
        var karve = ZNetScene.instance.GetPrefab("Karve");
        Assert.Contains(prefab, ZNetScene.instance.GetPrefab("Hammer").GetComponent<PieceTable>().m_pieces);
        // The new piece reuses the vanilla karve's category, and shares the same crafting station
        // and resource array instances rather than copies.
        Piece piece = prefab.GetComponent<Piece>(), original = karve.GetComponent<Piece>();
        Assert.Equal(original.m_category, piece.m_category);
        Assert.Same(original.m_craftingStation, piece.m_craftingStation);
        Assert.Same(original.m_resources, piece.m_resources);
        Assert.NotNull(piece.m_icon);

        var ship = prefab.GetComponent<Ship>();
        // Mast, sail and ropes are all hidden on the rebuilt prefab.
        Assert.False(ship.m_mastObject.activeSelf || ship.m_sailObject.activeSelf ||
            prefab.transform.Find("ship/ropes").gameObject.activeSelf);
        Assert.Equal(2, prefab.transform.Find("Drive housing").GetComponents<AudioSource>().Length);
        // Only renderers named "Paddle" count, so the axle and other parts of the wheel are
        // excluded; eight are expected.
        Assert.Equal(8, prefab.transform.Find("Motor paddle wheel").GetComponentsInChildren<MeshRenderer>()
            .Count(paddle => paddle.name == "Paddle"));
        Assert.False(prefab.transform.Find("Bow lantern/Lantern glow").gameObject.activeSelf);
        // The search includes inactive children, and the wake component must sit on the same
        // object as ShipEffects.
        Assert.NotNull(prefab.GetComponentInChildren<ShipEffects>(true).GetComponent<MotorKarveWake>());
        Assert.NotNull(prefab.GetComponent<MotorKarve>());
        Assert.NotNull(prefab.GetComponent<MotorKarveLantern>());
        // The vanilla karve keeps its mast, so the rebuild did not change the original prefab.
        Assert.True(karve.GetComponent<Ship>().m_mastObject.activeSelf);
    }

    [Fact]
    public void HeadlessTheTimbersAreBuiltWithoutSoundLanternWakeOrIcon()
    {
        // Without graphics, the structure is still built, but audio sources, the lantern model,
        // the wake component and the icon are left out, while both behaviours are still attached.
        using var host = new MotorKarveHost(graphics: false);
        host.StartScene();
        var prefab = ZNetScene.instance.GetPrefab(MotorKarveHost.MotorKarve);
        Assert.Empty(prefab.transform.Find("Drive housing").GetComponents<AudioSource>());
        Assert.NotNull(prefab.transform.Find("Motor paddle wheel/Paddle axle"));
        Assert.Null(prefab.transform.Find("Bow lantern"));
        Assert.Null(prefab.GetComponentInChildren<ShipEffects>(true).GetComponent<MotorKarveWake>());
        Assert.Null(prefab.GetComponent<Piece>().m_icon);
        Assert.NotNull(prefab.GetComponent<MotorKarve>());
        Assert.NotNull(prefab.GetComponent<MotorKarveLantern>());
    }

    [Fact]
    public void AMissingVanillaPrefabLogsTheErrorAndRegistersNothing()
    {
        using var host = new MotorKarveHost();
        // Console output is captured to read the log, and the previous writer is restored in
        // finally so later tests still write normally.
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            var scene = new GameObject("Scene");
            // The scene object is kept inactive so ZNetScene's Awake does not run until
            // "wood_floor" has been removed; reactivating it then starts the scene without that
            // prefab.
            scene.SetActive(false);
            scene.AddComponent<ZNetScene>().m_prefabs.RemoveAll(prefab => prefab.name == "wood_floor");
            scene.SetActive(true);
        }
        finally
        {
            Console.SetOut(console);
        }
        // The failure is reported as an error under the plugin's log source, and neither the
        // prefab nor a hammer piece is registered.
        Assert.Contains("[Error  :Motor Karve] Cannot register the motor karve", log.ToString());
        Assert.Null(ZNetScene.instance.GetPrefab(MotorKarveHost.MotorKarve));
        Assert.Empty(ZNetScene.instance.GetPrefab("Hammer").GetComponent<PieceTable>().m_pieces);
    }
}
