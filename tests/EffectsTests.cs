/*
 * Engine sounds, the scaled wake and the dropped wave damage, on boats placed by the example's host.
 */
using MotorKarveExample;
using UnityEngine;
using Xunit;
using static MotorKarveMod.Tests.DriveTests;

namespace MotorKarveMod.Tests;

public sealed class EffectsTests
{
    [Fact]
    public void TheEngineFadesWithTheGearAndTheHighThrottleLoopJoinsInTheOceanGear()
    {
        using var host = new MotorKarveHost();
        var boat = host.Launch();
        // The test takes the first source on the housing as the engine and the second as the
        // high-throttle loop.
        var sources = boat.transform.Find("Drive housing").GetComponents<AudioSource>();
        AudioSource engine = sources[0], highThrottle = sources[1];
        host.Wait(1f);
        Assert.False(engine.isPlaying || highThrottle.isPlaying);

        // Three presses reach Full; the fourth leaves it there.
        for (var press = 0; press < 4; press++) host.Play("forward");
        host.Wait(1f);
        Assert.True(engine.isPlaying);
        // 24000 samples at 24000 Hz make a one-second engine clip. The high-throttle clip below is
        // likewise one second at 32000 Hz.
        Assert.Equal((24000, 24000, 0.34f), (engine.clip.frequency, engine.clip.samples, engine.volume));
        Assert.False(highThrottle.isPlaying);

        SailTo(host, boat, 30f);
        host.Play("forward");
        host.Wait(2.5f);
        Assert.True(highThrottle.isPlaying);
        Assert.Equal((32000, 32000), (highThrottle.clip.frequency, highThrottle.clip.samples));
        Assert.InRange(engine.volume, 0.09f, 0.1f);

        // The first back press returns from the ocean gear to Full, and the other three step down
        // through Half and Slow to Stop. The engine must still be playing right after Stop and
        // fall silent within 2 s.
        for (var press = 0; press < 4; press++) host.Play("back");
        Assert.Equal(Ship.Speed.Stop, boat.GetSpeedSetting());
        Assert.True(engine.isPlaying);
        host.Wait(2f);
        Assert.False(engine.isPlaying || highThrottle.isPlaying);
    }

    [Fact]
    public void TheWakeIsOffWhenSlowAndScalesWithSpeedWithoutCompounding()
    {
        using var host = new MotorKarveHost();
        var boat = host.Launch();
        var systems = boat.GetComponentsInChildren<ParticleSystem>();
        host.Wait(0.5f);
        Assert.All(systems, system => Assert.False(system.emission.enabled));
        Assert.All(systems, system => Assert.Equal(1600, system.main.maxParticles));

        for (var press = 0; press < 4; press++) host.Play("forward");
        SailTo(host, boat, 30f);
        host.Wait(1f);
        Assert.All(systems, system => Assert.True(system.emission.enabled));
        // At Full the emission rate must be between 15 and 17, and in the ocean gear it must be
        // 25. In both cases maxParticles stays at 1600, so repeated scaling must not multiply it
        // again.
        Assert.All(systems, system => Assert.InRange(system.emission.rateOverTimeMultiplier, 15f, 17f));

        host.Play("forward");
        host.Wait(3f);
        Assert.Equal(25f, systems[0].emission.rateOverTimeMultiplier, 0.01f);
        Assert.All(systems, system => Assert.Equal(1600, system.main.maxParticles));
    }

    [Fact]
    public void RoughWaterDamagesTheKarveButNotTheMotorKarveWhileThePluginIsLoaded()
    {
        using var host = new MotorKarveHost();
        host.StartScene();
        var karve = host.Place("Karve", new Vector3(30f, 0f, 0f));
        var motorKarve = host.Place(MotorKarveHost.MotorKarve, Vector3.zero);
        void Slam()
        {
            foreach (var ship in new[] { karve, motorKarve })
            {
                // The velocity is set before every step because the stub's water step zeroes the
                // vertical velocity each step. A fall of 8 exceeds the impact speed of 4, so the
                // vanilla Karve loses 10 and goes from 100 to 90 health.
                ship.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, -8f, 0f);
            }
            host.Wait(0.02f);
        }

        Slam();
        Assert.Equal(90f, karve.GetComponent<WearNTear>().m_health);
        Assert.Equal(100f, motorKarve.GetComponent<WearNTear>().m_health);
        // After the host is disposed, the motor Karve takes the same 10 damage as the vanilla
        // Karve.
        host.Dispose();
        Slam();
        Assert.Equal(90f, motorKarve.GetComponent<WearNTear>().m_health);
    }
}
