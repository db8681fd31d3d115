/*
 * Applies every Harmony patch class the motor boat needs and registers the boat as a hammer piece.
 * Register must run after the vanilla prefabs are loaded. It clones the karve and rebuilds the
 * clone through MotorKarvePiece. It then gives the new piece the karve's category, crafting
 * station and resources, so it is placed and paid for like the original.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace MiveRix.Valheim;

internal static class MotorKarveRegistration
{
    /// <summary>
    /// Each class is patched by its type rather than by scanning the assembly, so a patch class
    /// left off this list is never applied.
    /// </summary>
    internal static void Patch(Harmony harmony)
    {
        harmony.CreateClassProcessor(typeof(MotorKarve.ThrustPatch)).Patch();
        harmony.CreateClassProcessor(typeof(MotorKarve.SailPatch)).Patch();
        harmony.CreateClassProcessor(typeof(MotorKarve.ShiftUpPatch)).Patch();
        harmony.CreateClassProcessor(typeof(MotorKarve.ShiftDownPatch)).Patch();
        harmony.CreateClassProcessor(typeof(MotorKarve.GearHudPatch)).Patch();
        harmony.CreateClassProcessor(typeof(MotorKarveWake.WakePatch)).Patch();
        harmony.CreateClassProcessor(typeof(MotorKarveWaveDamage)).Patch();
        harmony.CreateClassProcessor(typeof(MotorKarveHelm.InputPatch)).Patch();
        harmony.CreateClassProcessor(typeof(MotorKarveHelm.HintPatch)).Patch();
        harmony.CreateClassProcessor(typeof(MotorKarvePersistence)).Patch();
    }

    internal static void Register(ManualLogSource logger)
    {
        var prefabManager = PrefabManager.Instance;
        var karve = prefabManager.GetPrefab("Karve");
        var wood = prefabManager.GetPrefab("wood_floor");
        // Both prefabs and the karve's Piece component must exist before anything is cloned. If
        // any is missing, the method logs an error and returns without registering.
        if (!karve || !wood || !karve.TryGetComponent(out Piece original))
        {
            logger.LogError(
                "Cannot register the motor karve because the karve or wooden floor prefab was not found.");
            return;
        }

        // If Configure fails, the clone already exists but is never passed to PieceManager.
        var prefab = prefabManager.CreateClonedPrefab(MotorKarve.PrefabName, karve);
        if (!MotorKarvePiece.Configure(prefab, wood))
        {
            logger.LogError("Could not configure the motor karve.");
            return;
        }

        var configuration = new PieceConfig
        {
            Name = "$ve_motor_karve",
            Description = "$ve_motor_karve_description",
            PieceTable = "Hammer",
            Category = original.m_category.ToString()
        };
        // The icon is rendered from the finished prefab only when a graphics device exists;
        // without one the piece has no icon.
        if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
        {
            configuration.Icon = RenderManager.Instance.Render(prefab);
        }
        var piece = new CustomPiece(prefab, false, configuration);
        piece.Piece.m_craftingStation = original.m_craftingStation;
        piece.Piece.m_resources = original.m_resources;
        if (PieceManager.Instance.AddPiece(piece))
        {
            logger.LogInfo("Registered VE_MotorKarve.");
        }
        else
        {
            logger.LogError("Could not register VE_MotorKarve.");
        }
    }
}
