/*
 * Rewrites the IL of the patched method so that each hull damage call goes through
 * ApplyWaveDamage, which drops the hit for ships that carry MotorKarve.
 */
using System.Reflection.Emit;
using HarmonyLib;

namespace MiveRix.Valheim;

// Ship.UpdateWaterForce damages the hull in rough water; motor karves skip
// that damage while every other ship still takes it.
[HarmonyPatch(typeof(Ship), "UpdateWaterForce")]
internal static class MotorKarveWaveDamage
{
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        var damage = AccessTools.Method(
            typeof(IDestructible), nameof(IDestructible.Damage));
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(damage))
            {
                // The hull and the hit are already on the stack for the original call. Pushing
                // this adds the Ship, so the stack matches ApplyWaveDamage's three parameters.
                // Labels and exception blocks move to the new first instruction, so jumps that
                // targeted the call still land before it.
                yield return new CodeInstruction(OpCodes.Ldarg_0)
                    .MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                yield return CodeInstruction.Call(typeof(MotorKarveWaveDamage),
                    nameof(ApplyWaveDamage));
            }
            else yield return instruction;
        }
    }

    private static void ApplyWaveDamage(
        IDestructible hull, HitData hit, Ship ship)
    {
        if (!ship.TryGetComponent(out MotorKarve _)) hull.Damage(hit);
    }
}
