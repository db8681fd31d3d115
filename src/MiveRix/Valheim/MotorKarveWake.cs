/*
 * Scales a ship's speed-wake particles with horizontal speed and is attached only to the motor
 * boat's effects object. Awake records each particle system's original emission, size and
 * lifetime. Every wake update, the SetWake prefix calls UpdateWake, which may switch the wake off
 * below the minimum speed. It then eases two blends toward their targets and rescales every system
 * from its recorded values.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MiveRix.Valheim;

internal sealed class MotorKarveWake : MonoBehaviour
{
    internal const float MinimumSpeed = 1.25f;

    private Rigidbody body;
    private Ship ship;
    private WakeParticle[] particles = System.Array.Empty<WakeParticle>();
    private float speedBlend;
    private float oceanBlend;

    /// <summary>
    /// Keeps the multipliers read at creation, so Scale always multiplies the original values and
    /// repeated calls never compound.
    /// </summary>
    private sealed class WakeParticle
    {
        private readonly ParticleSystem system;
        private readonly float rateOverTime;
        private readonly float rateOverDistance;
        private readonly Vector3 startSize;
        private readonly float startLifetime;

        internal WakeParticle(ParticleSystem system)
        {
            this.system = system;
            var emission = system.emission;
            rateOverTime = emission.rateOverTimeMultiplier;
            rateOverDistance = emission.rateOverDistanceMultiplier;
            var main = system.main;
            startSize = new Vector3(
                main.startSizeXMultiplier, main.startSizeYMultiplier,
                main.startSizeZMultiplier);
            startLifetime = main.startLifetimeMultiplier;
            // Doubles the particle cap up to a limit of 1600 and never lowers it: 500 becomes
            // 1000, 1000 becomes 1600 and 2000 stays 2000.
            main.maxParticles = Mathf.Max(
                main.maxParticles, Mathf.Min(main.maxParticles * 2, 1600));
        }

        internal void Scale(float density, float size, float lifetime)
        {
            var emission = system.emission;
            emission.rateOverTimeMultiplier = rateOverTime * density;
            emission.rateOverDistanceMultiplier = rateOverDistance * density;
            var main = system.main;
            main.startSizeXMultiplier = startSize.x * size;
            // The Y and Z sizes apply only when the system uses separate sizes per axis; otherwise
            // X alone sets the size.
            if (main.startSize3D)
            {
                main.startSizeYMultiplier = startSize.y * size;
                main.startSizeZMultiplier = startSize.z * size;
            }
            main.startLifetimeMultiplier = startLifetime * lifetime;
        }
    }

    private void Awake()
    {
        body = GetComponentInParent<Rigidbody>();
        ship = GetComponentInParent<Ship>();
        var root = GetComponent<ShipEffects>().m_speedWakeRoot;
        if (root)
        {
            particles = root.GetComponentsInChildren<ParticleSystem>()
                .Select(system => new WakeParticle(system)).ToArray();
        }
    }

    private void UpdateWake(ref bool emitting, float timeStep)
    {
        var flattenedVelocity = body.linearVelocity;
        flattenedVelocity.y = 0f;
        // Vertical motion is ignored. Below a horizontal speed of 1.25 the flag is cleared, and
        // because it is passed by reference the vanilla wake code sees the wake as off.
        emitting = emitting && flattenedVelocity.sqrMagnitude > MinimumSpeed * MinimumSpeed;
        var speed = emitting ? flattenedVelocity.magnitude : 0f;
        // The ocean boost rises only at the full speed setting and in the ocean gear, going from 0
        // at speed 6 to 1 at speed 16; at 11 it is 0.5.
        var oceanTarget = ship.GetSpeedSetting() is Ship.Speed.Full or MotorKarve.OceanGear
            ? Mathf.InverseLerp(6f, 16f, speed)
            : 0f;
        // The blends move at most 2 and 1.6 per second, so a full swing takes 0.5 and 0.625
        // seconds. When neither blend changes, the method returns early and rewrites no particle
        // modules.
        var nextSpeedBlend = Mathf.MoveTowards(
            speedBlend, Mathf.InverseLerp(
                MinimumSpeed, 17f, speed), 2f * timeStep);
        var nextOceanBlend = Mathf.MoveTowards(oceanBlend, oceanTarget,
            1.6f * timeStep);
        if (nextSpeedBlend == speedBlend && nextOceanBlend == oceanBlend) return;
        speedBlend = nextSpeedBlend;
        oceanBlend = nextOceanBlend;
        // With a speed blend of 0.5 and an ocean blend of 0, this gives density 0.99, size 0.91
        // and lifetime 0.91. With both blends at 1 it gives 2.5, 1.32 and 1.5.
        var density = 0.58f + (0.82f * speedBlend) + (1.1f * oceanBlend);
        var size = 0.82f + (0.18f * speedBlend) + (0.32f * oceanBlend);
        var lifetime = 0.72f + (0.38f * speedBlend) + (0.40f * oceanBlend);
        foreach (var wake in particles) wake.Scale(density, size, lifetime);
    }

    [HarmonyPatch(typeof(ShipEffects), "SetWake")]
    internal static class WakePatch
    {
        /// <summary>
        /// __0 is SetWake's emitting flag and __1 its time step. Ships without this component pass
        /// through unchanged.
        /// </summary>
        private static void Prefix(ShipEffects __instance, ref bool __0, float __1)
        {
            if (__instance.TryGetComponent(out MotorKarveWake motorWake))
                motorWake.UpdateWake(ref __0, __1);
        }
    }
}
