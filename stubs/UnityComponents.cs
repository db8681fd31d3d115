/*
 * Stand-in for Unity's built-in components and assets (no physics engine, renderer or audio
 * device): Rigidbody, colliders, renderer, material, shader, texture, sprite, audio source and
 * clip, particle system with its emission and main modules, and light. Each keeps the values set
 * on it; the frame step moves rigidbodies by their velocities.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        /// <summary>Acceleration changes the angular velocity over one frame step.</summary>
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            // Force is handled as Acceleration and Impulse as VelocityChange here, ignoring the
            // mass and inertia tensor that Unity divides by, and the change lands at once rather
            // than at the next physics step.
            angularVelocity += mode is ForceMode.Acceleration or ForceMode.Force
                ? torque * Engine.DeltaTime
                : torque;
        }
    }

    public class Collider : Component { }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class MeshRenderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader with the given name, whereas Unity returns null for a shader
        /// it cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Texture : Object { }

    public sealed class Sprite : Object { }

    public sealed class Material : Object
    {
        private readonly HashSet<string> keywords = new();
        private readonly Dictionary<string, Color> colors = new();

        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; set; }
        public Color color { get; set; }
        public Texture mainTexture { get; set; }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetColor(string property, Color value) => colors[property] = value;
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private float[] data;

        /// <summary>
        /// Counts every value over all channels in this stub, whereas Unity's samples counts per
        /// channel, which is the lengthSamples given to Create.
        /// </summary>
        public int samples => data.Length;
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, data = new float[lengthSamples * channels], channels = channels, frequency = frequency };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples, Math.Min(values.Length, data.Length - offsetSamples));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public bool loop;
        public bool mute;
        public float volume = 1f;
        public float pitch = 1f;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        public AudioClip clip;

        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true here until Stop is called, whereas in Unity it turns false once a
        /// non-looping clip has played to its end.
        /// </summary>
        public void Play() => isPlaying = clip;
        public void Stop() => isPlaying = false;
    }

    public sealed class ParticleSystem : Component
    {
        private bool emitting = true;
        private float rateOverTime = 10f;
        private float rateOverDistance;
        private Vector3 startSize = Vector3.one;
        private float startLifetime = 5f;
        private int maxParticles = 1000;
        private bool startSize3D;

        public EmissionModule emission => new(this);
        public MainModule main => new(this);

        /// <summary>Like Unity's modules, a copy of the struct still writes to its system.</summary>
        public readonly struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) => this.system = system;

            public bool enabled { get => system.emitting; set => system.emitting = value; }
            public float rateOverTimeMultiplier { get => system.rateOverTime; set => system.rateOverTime = value; }
            public float rateOverDistanceMultiplier { get => system.rateOverDistance; set => system.rateOverDistance = value; }
        }

        public readonly struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) => this.system = system;

            public bool startSize3D { get => system.startSize3D; set => system.startSize3D = value; }
            public int maxParticles { get => system.maxParticles; set => system.maxParticles = value; }
            public float startLifetimeMultiplier { get => system.startLifetime; set => system.startLifetime = value; }
            public float startSizeXMultiplier { get => system.startSize.x; set => system.startSize.x = value; }
            public float startSizeYMultiplier { get => system.startSize.y; set => system.startSize.y = value; }
            public float startSizeZMultiplier { get => system.startSize.z; set => system.startSize.z = value; }
        }
    }

    public enum LightType { Spot, Directional, Point, Area }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new(1f, 1f, 1f);
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float intensity { get; set; } = 1f;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}
