/*
 * Replaces the sail physics of a boat prefab with a motor drive and adds a bow lantern that can be
 * switched from the helm. Harmony prefixes on the ship's throttle RPCs, sail update and sail force
 * send each frame's speed setting into MotorKarve, which computes the thrust, spins the paddle
 * wheel, mixes two engine sounds and posts gear messages. The extra gear is a speed value one step
 * above Full. It engages only at least 6 units deep in the Ocean biome and holds until the depth
 * drops below 5. The lantern keeps its on or off state in the boat's network record. Only a
 * request from the player at the helm, handled on the record's owner, changes it, and every client
 * turns the glow on or off when it sees the change.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MiveRix.Valheim
{
    /// <summary>
    /// Added to the boat prefab next to its Ship, Rigidbody and ZNetView, all looked up in Awake.
    /// The Harmony patches nested in this class find the component on a Ship and skip boats that
    /// lack it.
    /// </summary>
    public sealed class MotorKarve : MonoBehaviour
    {
        internal const string PrefabName = "VE_MotorKarve";
        internal const string PaddleWheelName = "Motor paddle wheel";
        internal const string DriveHousingName = "Drive housing";
        /// <summary>
        /// Cast one step past the game's speed values. Every switch below lists it by name so that
        /// it never falls into a default case.
        /// </summary>
        internal const Ship.Speed OceanGear = (Ship.Speed)5;
        private const float OceanSpeedBonus = 7f;
        private const float OceanShiftRate = 3.5f;
        private const float OceanBowLift = 5.5f;
        /// <summary>
        /// Engaging needs 6 units of depth but holding needs only 5, so a boat riding near one
        /// depth does not flip between gears every frame.
        /// </summary>
        private const float OceanGearEngageDepth = 6f;
        private const float OceanGearHoldDepth = 5f;
        private const float SpeedResponse = 2.8f;
        private const float MaximumAcceleration = 7.5f;

        private Rigidbody body;
        private ZNetView view;
        private Transform wheel;
        private AudioSource engineSound;
        private AudioSource highThrottleSound;
        private float rotationSpeed;
        private float oceanSpeedBonus;
        private Ship.Speed previousSpeed;
        private bool oceanGearReady;

        private void Awake()
        {
            body = GetComponent<Rigidbody>();
            view = GetComponent<ZNetView>();
            wheel = transform.Find(PaddleWheelName);
            // Needs exactly two sources on the drive housing, the first for the engine and the
            // second for the high throttle. With any other count both stay null and
            // UpdateEngineSound does nothing.
            AudioSource[] sounds = transform.Find(DriveHousingName)?.GetComponents<AudioSource>();
            if (sounds is { Length: 2 })
            {
                engineSound = sounds[0];
                highThrottleSound = sounds[1];
            }
        }

        /// <summary>
        /// Water depth under the hull is the global water level minus the terrain height at the
        /// hull's position. It returns 0, and so never passes either gear threshold, outside the
        /// Ocean biome or when the height can't be read. Example: water level 30 and ground at 22
        /// give a depth of 8.
        /// </summary>
        private float OceanDepth(out bool inOcean)
        {
            Vector3 position = transform.position;
            WorldGenerator world = WorldGenerator.instance;
            inOcean = world != null && world.GetBiomeSector(position, false).Biome == Heightmap.Biome.Ocean;
            ZoneSystem zones = ZoneSystem.instance;
            if (!inOcean || !zones || !Heightmap.GetHeight(position, out float ground))
            {
                return 0f;
            }

            return zones.m_waterLevel - ground;
        }

        [HarmonyPatch(typeof(Ship), "RPC_Forward")]
        internal static class ShiftUpPatch
        {
            private static void Prefix(Ship __instance, ref Ship.Speed ___m_speed)
            {
                // Runs before the original forward handler and only steps Full up to the ocean
                // gear. It does this only when this client owns the boat, someone holds the helm
                // and the depth is at least 6. Otherwise the value is left as it was. In both
                // cases the original still runs afterwards with the value this leaves.
                if (___m_speed != Ship.Speed.Full || !__instance.TryGetComponent(out MotorKarve karve) || !karve.view.IsOwner() || !__instance.m_shipControlls.HaveValidUser() || karve.OceanDepth(out _) < OceanGearEngageDepth)
                {
                    return;
                }

                ___m_speed = OceanGear;
            }
        }

        [HarmonyPatch(typeof(Ship), "RPC_Backward")]
        internal static class ShiftDownPatch
        {
            private static bool Prefix(Ship __instance, ref Ship.Speed ___m_speed)
            {
                // Skips the original only when stepping down from the ocean gear, which lands on
                // Full. Every other gear goes through the game's own backward step.
                if (___m_speed != OceanGear || !__instance.TryGetComponent(out MotorKarve karve) || !karve.view.IsOwner())
                {
                    return true;
                }

                ___m_speed = Ship.Speed.Full;
                return false;
            }
        }

        private float TargetSpeed(Ship.Speed speed)
        {
            // Speeds are in the units of the rigidbody's velocity. Full and the ocean gear share
            // one line, and the difference between them comes only from oceanSpeedBonus. That
            // bonus ramps from 0 to 7, so top speed moves from 11 to 18.
            return speed switch
            {
                Ship.Speed.Back => -2.6f,
                Ship.Speed.Slow => 3.0f,
                Ship.Speed.Half => 6.5f,
                Ship.Speed.Full or OceanGear => 11.0f + oceanSpeedBonus,
                _ => 0.0f
            };
        }

        private void UpdateDrive(Ship ship, Ship.Speed speed, float timeStep, float oceanDepth, bool inOcean)
        {
            // The bonus rises or falls by 3.5 per second, so a full change takes two seconds.
            // Dropping back to Full lets it decay smoothly, while any lower gear clears it at
            // once.
            oceanSpeedBonus = speed switch
            {
                OceanGear => Mathf.MoveTowards(oceanSpeedBonus, OceanSpeedBonus, OceanShiftRate * timeStep),
                Ship.Speed.Full => Mathf.MoveTowards(oceanSpeedBonus, 0f, OceanShiftRate * timeStep),
                _ => 0f
            };

            if (wheel)
            {
                // The wheel's target spin is the gear's speed times 100 degrees per second, for
                // example Half gives 650. Spin changes by at most 900 degrees per second each
                // second, so reversing from Full at 1100 to Back at −260 takes about 1.5 seconds.
                float target = TargetSpeed(speed) * 100f;
                rotationSpeed = Mathf.MoveTowards(rotationSpeed, target, 900f * timeStep);
                wheel.Rotate(Vector3.right, rotationSpeed * timeStep, Space.Self);
            }

            UpdateEngineSound(speed, timeStep);
            UpdateGearMessages(ship, speed, oceanDepth, inOcean);
        }

        private void UpdateGearMessages(Ship ship, Ship.Speed speed, float oceanDepth, bool inOcean)
        {
            Player player = Player.m_localPlayer;
            // Messages go only to the player steering this boat. The previous gear and the ready
            // flag are still updated on every client, so the edges below stay correct when a
            // player takes the helm.
            bool local = player && player.GetControlledShip() == ship;
            bool ready = local && speed == Ship.Speed.Full && oceanDepth >= OceanGearEngageDepth;
            if (local)
            {
                string token = null;
                // Edge triggered: a message appears once on the frame the gear changes, not while
                // it stays the same.
                if (speed == OceanGear && previousSpeed != OceanGear)
                {
                    token = "$ve_motor_ocean_gear";
                }
                else if (previousSpeed == OceanGear && speed == Ship.Speed.Full)
                {
                    // Chooses the reason for leaving the ocean gear. If the depth is still at
                    // least 5, the player shifted down. Otherwise the boat is either in shallow
                    // Ocean or outside the Ocean biome.
                    token = oceanDepth >= OceanGearHoldDepth
                        ? "$ve_motor_full_throttle"
                        : inOcean
                            ? "$ve_motor_ocean_shallow"
                            : "$ve_motor_ocean_exit";
                }
                else if (ready && !oceanGearReady)
                {
                    token = "$ve_motor_ocean_ready";
                }
                if (token != null)
                {
                    player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(token));
                }
            }
            oceanGearReady = ready;
            previousSpeed = speed;
        }

        private Vector3 MotorImpulse(Ship.Speed speed, float timeStep)
        {
            // The value returned is a velocity change for one step, taken along the hull's heading
            // flattened onto the horizontal. Stop yields no impulse at all, so the boat coasts.
            float targetSpeed = TargetSpeed(speed);
            if (targetSpeed == 0f)
            {
                return Vector3.zero;
            }

            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            float forwardSpeed = Vector3.Dot(body.linearVelocity, forward);
            ApplyBowLift(forwardSpeed);
            // Closes the gap to the target speed at 2.8 per second, capped at ±7.5. Example: at
            // Full from rest, (11 − 0) × 2.8 = 30.8 is capped to 7.5. At 10 the gap gives 2.8, so
            // the approach slows as the target nears.
            float acceleration = Mathf.Clamp((targetSpeed - forwardSpeed) * SpeedResponse,
                -MaximumAcceleration, MaximumAcceleration);
            return forward * (acceleration * timeStep);
        }

        private void ApplyBowLift(float forwardSpeed)
        {
            // Lift applies only while the ocean bonus is present and the boat moves faster than 9.
            // Example: a bonus of 7 at speed 12 gives 1 × 0.5 = 0.5.
            float authority = oceanSpeedBonus / OceanSpeedBonus *
                Mathf.InverseLerp(9f, 15f, forwardSpeed);
            if (authority <= 0f)
            {
                return;
            }

            Vector3 pitchAxis = -transform.right;
            // The dot of forward with up is the sine of the bow's pitch, so it compares directly
            // with the sine of the 5.5 degree target.
            float pitch = Vector3.Dot(transform.forward, Vector3.up);
            float target = Mathf.Sin(OceanBowLift * Mathf.Deg2Rad) * authority;
            float rotation = Vector3.Dot(body.angularVelocity, pitchAxis);
            // A spring toward the target with damping on the pitch rate. The clamp at 0 means it
            // only ever raises the bow and never pushes it down, and the upper limit scales with
            // authority.
            float torque = Mathf.Clamp((target - pitch) * 9f - rotation * 2.5f,
                0f, 1.15f * authority);
            body.AddTorque(pitchAxis * torque, ForceMode.Acceleration);
        }

        private void UpdateEngineSound(Ship.Speed speed, float timeStep)
        {
            if (!engineSound || !highThrottleSound)
            {
                return;
            }

            (float volume, float pitch) = speed switch
            {
                Ship.Speed.Back => (0.19f, 0.90f),
                Ship.Speed.Slow => (0.18f, 0.83f),
                Ship.Speed.Half => (0.25f, 1.13f),
                Ship.Speed.Full => (0.34f, 1.47f),
                OceanGear => (0.39f, 1.78f),
                _ => (0f, 0.72f)
            };
            // Cross-fades the two loops as the ocean bonus builds. Example: a bonus of 3.5 gives
            // authority 0.5, so at Full the engine plays at 0.34 × 0.62 ≈ 0.21 and the
            // high-throttle loop at 0.32.
            float authority = Mathf.SmoothStep(0f, 1f, oceanSpeedBonus / OceanSpeedBonus);
            float forward = Vector3.Dot(body.linearVelocity, transform.forward);
            // The pitch of the high-throttle loop follows the actual forward speed, not the gear,
            // rising from 0.85 at 11 to 1.12 at 16.
            float highPitch = Mathf.Lerp(0.85f, 1.12f, Mathf.InverseLerp(11f, 16f, forward));
            MotorKarveAudio.Update(engineSound, volume * Mathf.Lerp(1f, 0.24f, authority),
                pitch, timeStep, false);
            MotorKarveAudio.Update(highThrottleSound, 0.64f * authority, highPitch,
                timeStep, true);
        }

        [HarmonyPatch(typeof(Ship), "GetSailForce")]
        internal static class ThrustPatch
        {
            private static bool Prefix(Ship __instance, float __1, ref Vector3 __result)
            {
                if (!__instance.TryGetComponent(out MotorKarve karve))
                {
                    return true;
                }

                // Replaces the sail force with the motor impulse. The second argument is the step
                // length, so the result stays a per-step velocity change.
                __result = karve.MotorImpulse(__instance.GetSpeedSetting(), __1);
                return false;
            }
        }

        [HarmonyPatch(typeof(Ship), "UpdateSail")]
        internal static class SailPatch
        {
            private static bool Prefix(Ship __instance, float __0, bool __1, ref Ship.Speed ___m_speed)
            {
                if (!__instance.TryGetComponent(out MotorKarve karve))
                {
                    return true;
                }

                // When the second argument is false, the drive runs as if in Stop.
                Ship.Speed speed = __1 ? ___m_speed : Ship.Speed.Stop;
                bool inOcean = false;
                // The depth query runs only in Full and the ocean gear, the only gears where depth
                // matters. In other gears depth is 0 and inOcean stays false.
                float depth = speed is >= Ship.Speed.Full and <= OceanGear ? karve.OceanDepth(out inOcean) : 0f;
                // Only the owner writes the stored speed, including the drop from the ocean gear
                // to Full below 5 units. Other clients animate from the value they already hold.
                if (karve.view.IsOwner())
                {
                    if (speed == OceanGear && depth < OceanGearHoldDepth)
                    {
                        speed = Ship.Speed.Full;
                    }
                    ___m_speed = speed;
                }
                karve.UpdateDrive(__instance, speed, __0, depth, inOcean);
                return false;
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateShipHud")]
        internal static class GearHudPatch
        {
            private static void Postfix(Hud __instance, Player __0, GameObject ___m_rudderFastForward, GameObject ___m_fullSail)
            {
                Ship ship = __0.GetControlledShip();
                // Turns on both full-speed HUD indicators while this boat is in the ocean gear and
                // the HUD is visible.
                if (ship && ship.GetSpeedSetting() == OceanGear && ship.TryGetComponent(out MotorKarve _) && __instance.IsVisible())
                {
                    ___m_rudderFastForward.SetActive(true);
                    ___m_fullSail.SetActive(true);
                }
            }
        }
    }

    internal static class MotorKarveAudio
    {
        private const int EngineSampleRate = 24000;
        private const int HighThrottleSampleRate = 32000;
        private const string HighThrottleResource =
            "MiveRix.Valheim.MotorKarveOcean.pcm";
        private static AudioClip engineLoop;
        private static AudioClip highThrottleLoop;

        internal static void Update(AudioSource source, float volume, float pitch,
            float timeStep, bool highThrottle)
        {
            // Volume moves at 0.65 per second and pitch at 1.8 per second, so a new gear fades in.
            // For example, reaching 0.34 from silence takes about half a second.
            source.volume = Mathf.MoveTowards(source.volume, volume, 0.65f * timeStep);
            source.pitch = Mathf.MoveTowards(source.pitch, pitch, 1.8f * timeStep);
            // The clip is assigned just before playing, on first start or restart. A source stops
            // only once both its target and its current volume have reached 0, so the fade-out
            // finishes before it is cut.
            if (volume > 0f && !source.isPlaying)
            {
                source.clip = highThrottle ? GetHighThrottleLoop() : GetEngineLoop();
                source.Play();
            }
            else if (volume == 0f && source.volume == 0f && source.isPlaying)
            {
                source.Stop();
            }
        }

        private static AudioClip GetHighThrottleLoop()
        {
            if (highThrottleLoop)
            {
                return highThrottleLoop;
            }

            // The resource is read as raw signed 16-bit mono samples. Dividing by 32768 maps them
            // into −1 to just under 1. Its length in bytes is halved to get the sample count, and
            // an odd last byte is not read. If the resource is missing, this throws instead of
            // returning an empty clip.
            using var resource = typeof(MotorKarveAudio).Assembly.GetManifestResourceStream(HighThrottleResource) ??
                throw new InvalidOperationException("The motor karve recording is missing.");
            using var reader = new System.IO.BinaryReader(resource);
            float[] samples = new float[resource.Length / sizeof(short)];
            for (int index = 0; index < samples.Length; index++)
            {
                samples[index] = reader.ReadInt16() / 32768f;
            }
            // Cached in a static field, so the resource is decoded at most once and the clip is
            // shared by every boat.
            return highThrottleLoop = CreateClip("Motor karve high throttle", samples,
                HighThrottleSampleRate);
        }

        private static AudioClip GetEngineLoop()
        {
            if (engineLoop)
            {
                return engineLoop;
            }

            // Builds one second of engine sound in code. Every frequency used is a whole number of
            // cycles per second, so the last sample runs straight into the first.
            float[] samples = new float[EngineSampleRate];
            for (int index = 0; index < samples.Length; index++)
            {
                float time = index / (float)EngineSampleRate;
                float cycle = Mathf.Repeat(time * 22f, 1f);
                // A 22 Hz firing pulse. It is zero at the start and end of each cycle, peaks early
                // and decays through the exponential, and it gates the exhaust and noise tones.
                float cam = 28f * cycle * (1f - cycle) * Mathf.Exp(-8f * cycle);
                float engineFundamental = 0.22f * Mathf.Sin(44f * Mathf.PI * 2f * time) +
                                          0.12f * Mathf.Sin(66f * Mathf.PI * 2f * time);
                float exhaust = 0.42f * Mathf.Sin(88f * Mathf.PI * 2f * time) +
                                0.20f * Mathf.Sin(154f * Mathf.PI * 2f * time);
                float streamNoise = 0.07f * Mathf.Sin(293f * Mathf.PI * 2f * time) +
                                   0.05f * Mathf.Sin(421f * Mathf.PI * 2f * time);
                // Slow 11 Hz swell between 0.66 and 1.0 that scales the pulsed part.
                float swell = 0.83f + 0.17f * Mathf.Cos(11f * Mathf.PI * 2f * time);
                samples[index] = engineFundamental +
                    swell * cam * (exhaust + streamNoise);
            }
            return engineLoop = CreateClip("Motor karve engine", samples, EngineSampleRate);
        }

        private static AudioClip CreateClip(string name, float[] samples, int sampleRate)
        {
            // Creates a mono, non-streamed clip. SetData is called by reflection on the float
            // array and offset overload, always writing from offset 0.
            AudioClip clip = AudioClip.Create(name, samples.Length, 1, sampleRate, false);
            typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) })
                .Invoke(clip, new object[] { samples, 0 });
            return clip;
        }
    }

    internal static class MotorKarveHelm
    {
        /// <summary>
        /// MotorKarve.PrefabName, hashed so it can be compared with network records.
        /// </summary>
        private static readonly int PrefabHash = MotorKarve.PrefabName.GetStableHashCode();
        /// <summary>
        /// Delegate bound to the player's non-public TakeInput method, so the helm check follows
        /// the game's own input gating.
        /// </summary>
        private static readonly Func<Player, bool> CanTakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(
            AccessTools.Method(typeof(Player), "TakeInput"));

        /// <summary>
        /// Allows a lantern change only on the owner of the boat's record, only while someone holds
        /// the helm, and only when the RPC sender owns that helm user's player object.
        /// </summary>
        internal static bool IsAuthorized(Ship ship, ZNetView view, long sender) =>
            view.IsValid() && view.IsOwner() && ship.m_shipControlls.HaveValidUser() &&
            Player.GetPlayer(ship.m_shipControlls.GetUser()) is { } player && player && player.GetOwner() == sender;

        internal static bool IsLocal(Ship ship) =>
            Player.m_localPlayer && Player.m_localPlayer.GetControlledShip() == ship;

        /// <summary>
        /// Checks the prefab first, so lantern flags are read only from this boat's records.
        /// </summary>
        internal static bool ReadSavedLantern(ZDO record) =>
            record.GetPrefab() == PrefabHash && MotorKarveLantern.ReadSavedState(record);

        [HarmonyPatch(typeof(ShipControlls), "ApplyControlls")]
        internal static class InputPatch
        {
            private static void Prefix(ShipControlls __instance)
            {
                Ship ship = __instance.m_ship;
                if (!ship.TryGetComponent(out MotorKarveLantern lantern) || !IsLocal(ship))
                {
                    return;
                }
                // Sends the current held state of the run button every control frame, and the
                // lantern turns that into a single toggle on the press. Input is reported as not
                // held whenever the player can't take input.
                lantern.ApplyHelmInput(CanTakeInput(Player.m_localPlayer) &&
                    (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun")));
            }
        }

        [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
        internal static class HintPatch
        {
            private static void Postfix(ShipControlls __instance, ref string __result)
            {
                // Adds the hint only when the helm already shows hover text, and picks the wording
                // from the shared lit state.
                if (string.IsNullOrEmpty(__result) ||
                    !__instance.m_ship.TryGetComponent(out MotorKarveLantern lantern))
                {
                    return;
                }

                string token = lantern.IsLit ? "$ve_lantern_off_hint" : "$ve_lantern_on_hint";
                __result += "\n" + Localization.instance.Localize(token);
            }
        }
    }

    internal sealed class MotorKarveLantern : MonoBehaviour
    {
        private const string LitKey = "se.modauthor.miverix.lantern.lit";
        private const string SetLanternRpc = "se.modauthor.miverix.lantern.set";
        private const string LanternName = "Bow lantern";
        private const string GlowName = "Lantern glow";

        private Ship ship;
        private ZNetView view;
        private GameObject glow;
        /// <summary>
        /// The state last shown by the glow. LateUpdate compares it with the network record to find
        /// changes.
        /// </summary>
        private bool lit;
        /// <summary>
        /// The run state from the previous helm frame, used to detect a press.
        /// </summary>
        private bool runHeld;

        /// <summary>
        /// Always read from the network record, so every client sees the same state. An invalid
        /// view reads as unlit.
        /// </summary>
        internal bool IsLit => view.IsValid() && ReadSavedState(view.GetZDO());
        internal static bool ReadSavedState(ZDO record) => record.GetBool(LitKey);

        private void Awake()
        {
            ship = GetComponent<Ship>();
            view = GetComponent<ZNetView>();
            glow = transform.Find(LanternName + "/" + GlowName)?.gameObject;
            if (view.IsValid())
            {
                // The handler is registered only with a valid view. Without one, neither requests
                // nor the saved state are available.
                view.Register<bool>(SetLanternRpc, ApplyRequest);
                lit = IsLit;
            }
            if (glow)
            {
                glow.SetActive(lit);
            }
            // Disables the component when the glow model is missing, so LateUpdate never runs
            // against a null glow.
            enabled = glow != null;
        }

        private void ApplyRequest(long sender, bool turnOn)
        {
            // Valheim's mount-control ownership is the helm-operator authority signal.
            if (MotorKarveHelm.IsAuthorized(ship, view, sender))
            {
                // Only writes to the record. Each client, this one included, then sees the change
                // in LateUpdate.
                view.GetZDO().Set(LitKey, turnOn);
            }
        }

        internal void ApplyHelmInput(bool run)
        {
            // Only the frame the button goes down counts, so holding it toggles once. The request
            // asks for the opposite of the shared state rather than the local cache.
            bool pressed = run && !runHeld;
            runHeld = run;
            if (pressed && view.IsValid())
            {
                view.InvokeRPC(SetLanternRpc, !IsLit);
            }
        }

        private void LateUpdate()
        {
            bool state = IsLit;
            if (state == lit)
            {
                return;
            }
            lit = state;
            glow.SetActive(lit);
            // Every client switches the glow, but only the player at the helm gets the message.
            if (MotorKarveHelm.IsLocal(ship))
            {
                var text = lit ? "$ve_lantern_lit" : "$ve_lantern_unlit";
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Localization.instance.Localize(text));
            }
        }

        internal static void Build(Transform boat, Vector3 position, Material wood, int layer)
        {
            Transform root = new GameObject(LanternName) { layer = layer }.transform;
            root.SetParent(boat, false);
            root.localPosition = position;

            // Falls back to the wood material's shader when the Standard shader can't be found, so
            // the materials still render.
            Shader shader = Shader.Find("Standard");
            if (!shader)
            {
                shader = wood.shader;
            }
            Material metal = new Material(shader) { color = new Color(0.22f, 0.16f, 0.09f) };
            Material amber = new Material(shader) { color = new Color(0.45f, 0.27f, 0.13f) };
            Material flame = new Material(shader) { color = new Color(1f, 0.67f, 0.27f) };
            // The emission keyword has to be enabled for the emission color set next to take
            // effect in the Standard shader.
            flame.EnableKeyword("_EMISSION");
            flame.SetColor("_EmissionColor", new Color(1.7f, 0.82f, 0.23f));

            TimberModel.AddTimber(root, "Lantern post", Vector3.up * 0.15f,
                new Vector3(0.12f, 0.42f, 0.12f), wood, layer);
            TimberModel.AddTimber(root, "Lantern base", Vector3.up * 0.37f,
                new Vector3(0.30f, 0.06f, 0.27f), metal, layer);
            TimberModel.AddTimber(root, "Lantern cap", Vector3.up * 0.69f,
                new Vector3(0.30f, 0.08f, 0.27f), metal, layer);
            foreach (float x in new[] { -0.117f, 0.117f })
            {
                foreach (float z in new[] { -0.104f, 0.104f })
                {
                    TimberModel.AddTimber(root, "Lantern frame", new Vector3(x, 0.53f, z),
                        new Vector3(0.038f, 0.29f, 0.038f), metal, layer);
                }
            }
            TimberModel.AddTimber(root, "Amber lens", Vector3.up * 0.53f,
                new Vector3(0.19f, 0.24f, 0.16f), amber, layer);

            GameObject glow = new GameObject(GlowName) { layer = layer };
            // The glow, with both lights under it, starts inactive. It shows only after Awake or
            // LateUpdate finds a lit record.
            glow.SetActive(false);
            glow.transform.SetParent(root, false);
            TimberModel.AddTimber(glow.transform, "Lit lens", Vector3.up * 0.53f,
                new Vector3(0.20f, 0.25f, 0.17f), flame, layer);

            GameObject beam = new GameObject("Forward beam") { layer = layer };
            beam.transform.SetParent(glow.transform, false);
            beam.transform.localPosition = new Vector3(0f, 0.54f, 0.16f);
            // The spot beam points forward, tilted 13 degrees downward toward the water ahead.
            beam.transform.localRotation = Quaternion.Euler(13f, 0f, 0f);
            Light beamLight = beam.AddComponent<Light>();
            beamLight.type = LightType.Spot;
            beamLight.color = new Color(1f, 0.77f, 0.48f);
            beamLight.range = 18f;
            beamLight.spotAngle = 90f;
            beamLight.intensity = 3.2f;

            GameObject deck = new GameObject("Deck light") { layer = layer };
            deck.transform.SetParent(glow.transform, false);
            deck.transform.localPosition = new Vector3(0f, 0.59f, -0.15f);
            Light bounce = deck.AddComponent<Light>();
            bounce.type = LightType.Point;
            bounce.color = new Color(1f, 0.65f, 0.33f);
            bounce.range = 5f;
            bounce.intensity = 0.75f;
        }
    }

    internal static class MotorKarveLocalization
    {
        internal static void Register()
        {
            // Both languages register the same set of keys, and the game code looks them up with a
            // leading $.
            var localization = LocalizationManager.Instance.GetLocalization();
            string language = "English";
            localization.AddTranslation(ref language, new Dictionary<string, string>
            {
                ["ve_motor_karve"] = "Motor karve",
                ["ve_motor_karve_description"] = "A small wooden boat with a powered paddle wheel. Use the rudder and throttle to navigate in any wind.",
                ["ve_motor_ocean_gear"] = "Ocean gear",
                ["ve_motor_full_throttle"] = "Full throttle",
                ["ve_lantern_lit"] = "Bow lantern lit.",
                ["ve_lantern_unlit"] = "Bow lantern extinguished.",
                ["ve_lantern_on_hint"] = "[<color=yellow><b>$KEY_Run</b></color>] Light the lantern from the helm",
                ["ve_lantern_off_hint"] = "[<color=yellow><b>$KEY_Run</b></color>] Extinguish the lantern from the helm",
                ["ve_motor_ocean_ready"] = "Ocean gear available. Increase the throttle once more.",
                ["ve_motor_ocean_shallow"] = "Ocean gear disengaged in shallow water.",
                ["ve_motor_ocean_exit"] = "Ocean gear disengaged outside the Ocean."
            });
            language = "Swedish";
            localization.AddTranslation(ref language, new Dictionary<string, string>
            {
                ["ve_motor_karve"] = "Motorkarv",
                ["ve_motor_karve_description"] = "En liten träbåt med motordrivet skovelhjul. Styr med rodret och reglera farten oavsett vind.",
                ["ve_motor_ocean_gear"] = "Oceanväxel",
                ["ve_motor_full_throttle"] = "Full gas",
                ["ve_lantern_lit"] = "Lanternan tänd.",
                ["ve_lantern_unlit"] = "Lanternan släckt.",
                ["ve_lantern_on_hint"] = "[<color=yellow><b>$KEY_Run</b></color>] Tänd lanternan från rodret",
                ["ve_lantern_off_hint"] = "[<color=yellow><b>$KEY_Run</b></color>] Släck lanternan från rodret",
                ["ve_motor_ocean_ready"] = "Oceanväxel tillgänglig. Gasa ett steg till.",
                ["ve_motor_ocean_shallow"] = "Oceanväxeln kopplades ur på grundare vatten.",
                ["ve_motor_ocean_exit"] = "Oceanväxeln kopplades ur när du lämnade Ocean."
            });
        }
    }

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
    internal static class MotorKarvePersistence
    {
        private static void Prefix(ZDO __instance, out bool __state)
        {
            ZNet server = ZNet.instance;
            // Runs only on a dedicated server. It notes whether this boat's lantern flag was on
            // before the record is overwritten by the incoming data.
            __state = server && server.IsDedicated() && MotorKarveHelm.ReadSavedLantern(__instance);
        }

        private static void Postfix(ZDO __instance, bool __state)
        {
            ZNet server = ZNet.instance;
            // When the incoming data changed the lantern flag on a persistent record, and this
            // object is the manager's registered instance of that id, the record's sector is
            // marked dirty.
            if (ZDOMan.instance is { } manager && server &&
                server.IsDedicated() && __instance.Persistent &&
                MotorKarveHelm.ReadSavedLantern(__instance) != __state && manager.GetZDO(__instance.m_uid) == __instance)
            {
                manager.SetDirtySector(__instance);
            }
        }
    }
}
