/*
 * Turns a cloned small longship prefab into the motor boat. It first checks that the timber
 * material, mast, rudder and float collider exist, then removes the sail and builds a drive
 * housing and a paddle wheel out of cube timbers. When a graphics device exists it also tunes the
 * wake and adds two engine audio sources and a lantern. Every position is measured from the rudder
 * and the float collider in hull-local space, so the parts follow the hull's own shape. It
 * finishes by adding the lantern and motor components and tells its caller whether it succeeded.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace MiveRix.Valheim;

internal static class MotorKarvePiece
{
    /// <summary>
    /// Returns false before changing anything when a needed part is missing. The caller then logs
    /// the failure and abandons the clone.
    /// </summary>
    internal static bool Configure(GameObject prefab, GameObject timberFloor)
    {
        var ship = prefab.GetComponent<Ship>();
        var timber = timberFloor.GetComponent<WearNTear>()?.m_new;
        // Takes the first material with a main texture from the meshes of the floor's new-state
        // visual, so every timber shares the floor's wood look.
        var material = timber
            ? timber.GetComponentsInChildren<MeshRenderer>().Select(
                renderer => renderer.sharedMaterial).FirstOrDefault(
                material => material && material.mainTexture)
            : null;
        if (!ship || !material || !ship.m_mastObject || !ship.m_rudderObject ||
            !ship.m_floatCollider)
        {
            return false;
        }

        var hull = prefab.transform;
        var rudder = hull.InverseTransformPoint(ship.m_rudderObject.transform.position);
        // The float collider's centre is converted from its own space through world space into
        // hull space. Its y value sets the height of the wheel and the housing.
        var hullCenter = hull.InverseTransformPoint(
            ship.m_floatCollider.transform.TransformPoint(ship.m_floatCollider.center));
        ship.m_mastObject.SetActive(false);
        var ropes = ship.m_mastObject.transform.parent.Find("ropes");
        if (ropes) ropes.gameObject.SetActive(false);
        if (ship.m_sailObject) ship.m_sailObject.SetActive(false);
        ship.m_hasSail = false;
        ship.m_backwardForce = 0f;
        ship.m_sailForceOffset = 0f;

        var effects = prefab.GetComponentInChildren<ShipEffects>(true);
        // The sail sound is muted rather than removed, so the engine tones below can still borrow
        // its mixer group.
        if (effects && effects.m_sailSound) effects.m_sailSound.mute = true;

        var pivot = new GameObject(MotorKarve.PaddleWheelName) { layer = prefab.layer };
        pivot.transform.SetParent(hull, false);
        // The wheel hub sits 0.64 behind the rudder along z, at the collider's centre height. The
        // axle, paddles and spokes all hang from this pivot.
        pivot.transform.localPosition = new Vector3(
            0f, hullCenter.y, rudder.z - 0.64f);
        // Wake, audio and lantern work is skipped when there is no graphics device, as on a
        // headless server, but the timbers are still built.
        if (effects && effects.m_speedWakeRoot &&
            SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
        {
            // The vanilla wake then uses the same 1.25 threshold that MotorKarveWake applies.
            effects.m_minimumWakeVel = MotorKarveWake.MinimumSpeed;
            var wakeRoot = effects.m_speedWakeRoot.transform;
            var aftWake = wakeRoot.Find("aft_particles");
            if (aftWake)
            {
                var localPosition = aftWake.localPosition;
                // Moves the aft wake to 0.35 behind the wheel hub, measured in the wake root's
                // space, so that only its z value changes.
                localPosition.z = wakeRoot.InverseTransformPoint(
                    pivot.transform.position).z - 0.35f;
                aftWake.localPosition = localPosition;
            }
            effects.gameObject.AddComponent<MotorKarveWake>();
        }
        var housing = TimberModel.AddTimber(
            hull, MotorKarve.DriveHousingName, new Vector3(
                0f, hullCenter.y + 0.51f, rudder.z - 0.2f),
            new Vector3(0.66f, 0.29f, 0.55f), material, prefab.layer);
        // Tilted 8 degrees about x, so the housing pitches instead of sitting flat.
        housing.transform.localRotation = Quaternion.Euler(8f, 0f, 0f);

        if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
        {
            for (var engine = 0; engine < 2; engine++)
            {
                // Two looping 3D sources sit on the housing and differ in pitch (0.72 and 0.85)
                // and in reach (32 and 48, with linear rolloff from 3.5). They start stopped, at
                // zero volume and with no Doppler shift. When a sail sound exists they take its
                // mixer group.
                var tone = housing.AddComponent<AudioSource>();
                tone.playOnAwake = false;
                tone.loop = true;
                tone.volume = 0f;
                tone.pitch = engine == 0 ? 0.72f : 0.85f;
                tone.spatialBlend = 1f;
                tone.rolloffMode = AudioRolloffMode.Linear;
                tone.minDistance = 3.5f;
                tone.maxDistance = engine == 0 ? 32f : 48f;
                tone.dopplerLevel = 0f;
                if (effects && effects.m_sailSound)
                {
                    tone.outputAudioMixerGroup =
                        effects.m_sailSound.outputAudioMixerGroup;
                }
            }
        }
        TimberModel.AddTimber(
            hull, "Paddle wheel support", new Vector3(
                0f, hullCenter.y + 0.18f, rudder.z - 0.41f),
            new Vector3(0.24f, 0.38f, 0.5f), material, prefab.layer);
        TimberModel.AddTimber(
            pivot.transform, "Paddle axle", Vector3.zero,
            new Vector3(0.82f, 0.11f, 0.11f), material, prefab.layer);
        // Builds eight paddles at 45 degree steps, each pushed 0.39 out along its rotated up axis.
        // For i = 2 the 90 degree x rotation turns up into forward, giving (0, 0, 0.39). Each even
        // paddle also gets a spoke pair at x = -0.26 and 0.26, about half as far out, making eight
        // spokes.
        for (var i = 0; i < 8; i++)
        {
            var angle = i * 45f;
            var rotation = Quaternion.Euler(angle, 0f, 0f);
            var paddle = TimberModel.AddTimber(
                pivot.transform, "Paddle", rotation * Vector3.up * 0.39f,
                new Vector3(0.7f, 0.17f, 0.065f), material, prefab.layer);
            paddle.transform.localRotation = rotation;
            if (i % 2 == 0)
            {
                foreach (var side in new[] { -0.26f, 0.26f })
                {
                    var spoke = TimberModel.AddTimber(
                        pivot.transform, "Wheel spoke",
                        Vector3.right * side + rotation * Vector3.up * 0.2f,
                        new Vector3(0.055f, 0.39f, 0.055f), material, prefab.layer);
                    spoke.transform.localRotation = rotation;
                }
            }
        }
        if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
        {
            var collider = ship.m_floatCollider;
            // Finds the centre of the float collider's +z face in hull space. The lantern goes
            // 0.35 inside that face and 0.65 above the hull centre.
            var center = hull.InverseTransformPoint(collider.transform.TransformPoint(
                collider.center + Vector3.forward * (collider.size.z * 0.5f)));
            MotorKarveLantern.Build(
                hull, new Vector3(0f, hullCenter.y + 0.65f, center.z - 0.35f),
                material, prefab.layer);
        }

        // These components are added even without a graphics device, so they are present on
        // headless builds too.
        prefab.AddComponent<MotorKarveLantern>();
        prefab.AddComponent<MotorKarve>();
        return true;
    }
}
