/*
 * The motor drive and the ocean gear, played at the helm through the same host as the example.
 */
using HarmonyLib;
using MotorKarveExample;
using static MotorKarveExample.MotorKarveHost;
using UnityEngine;
using Xunit;

namespace MotorKarveMod.Tests;

public sealed class DriveTests
{
    /// <summary>
    /// Advances the host in 0.02 s steps and returns only once the boat's z is at least the target,
    /// so the boat must already be heading toward +z.
    /// </summary>
    internal static void SailTo(MotorKarveHost host, Ship ship, float z)
    {
        while (ship.transform.position.z < z) host.Wait(0.02f);
    }

    [Fact]
    public void EachPressStepsTheThrottleAndTheBoatClosesOnItsSpeed()
    {
        using var host = new MotorKarveHost();
        var boat = host.Launch();
        var wheel = boat.transform.Find("Motor paddle wheel");
        // From Stop, each press steps the throttle one gear. After 5 s the forward speed must lie
        // within 0.2 below the gear's speed and never above it, so the boat nears its speed from
        // below without overshooting. For example, Half must read between 6.3 and 6.5.
        foreach (var (gear, speed) in new[] { (Ship.Speed.Slow, 3f), (Ship.Speed.Half, 6.5f), (Ship.Speed.Full, 11f) })
        {
            host.Play("forward");
            Assert.Equal(gear, boat.GetSpeedSetting());
            host.Wait(5f);
            Assert.InRange(Forward(boat), speed - 0.2f, speed);
        }
        // A dot product under 0.99 between the spoke before and after one 0.02 s step means the
        // paddle wheel turned by more than about 8 degrees in that step.
        var spoke = wheel.localRotation * Vector3.up;
        host.Wait(0.02f);
        Assert.True(Vector3.Dot(spoke, wheel.localRotation * Vector3.up) < 0.99f);

        // From Full, four back presses step through Half, Slow and Stop to Back.
        for (var press = 0; press < 4; press++) host.Play("back");
        Assert.Equal(Ship.Speed.Back, boat.GetSpeedSetting());
        host.Wait(6f);
        Assert.InRange(Forward(boat), -2.6f, -2.4f);
        // In Stop no impulse is given: the boat coasts.
        host.Play("forward");
        host.Wait(1f);
        Assert.InRange(Forward(boat), -2.6f, -2.4f);

        // No player is seated at this boat. The test expects a direct Forward() call to leave it
        // at Stop and motionless.
        var unmanned = host.Place(MotorKarveHost.MotorKarve, new Vector3(30f, 0f, 0f));
        unmanned.Forward();
        host.Wait(1f);
        Assert.Equal(Ship.Speed.Stop, unmanned.GetSpeedSetting());
        Assert.Equal(0f, unmanned.GetComponent<Rigidbody>().linearVelocity.magnitude);
    }

    [Fact]
    public void TheOceanGearEngagesInDeepOceanAndDropsInShallowWaterOrOutsideIt()
    {
        using var host = new MotorKarveHost();
        var boat = host.Launch();
        var shown = MessageHud.instance.m_shown;
        // Three presses reach Full and the fourth and fifth leave it there. No message may appear
        // before the boat reaches deep water.
        for (var press = 0; press < 5; press++) host.Play("forward");
        Assert.Equal(Ship.Speed.Full, boat.GetSpeedSetting());
        Assert.Empty(shown);

        SailTo(host, boat, 30f);
        host.Wait(1f);
        Assert.Equal(new[] { "Ocean gear available. Increase the throttle once more." }, shown);
        // The press is sent under peer id 2 instead of id 1, the id the boat was created under. It
        // must not engage the ocean gear.
        host.Net.m_uid = 2L;
        host.Play("forward");
        Assert.Equal(Ship.Speed.Full, boat.GetSpeedSetting());
        host.Net.m_uid = 1L;
        host.Play("forward");
        Assert.Equal(MiveRix.Valheim.MotorKarve.OceanGear, boat.GetSpeedSetting());
        Assert.Equal("Ocean gear", shown[^1]);
        host.Wait(2.5f);
        Assert.InRange(Forward(boat), 17f, 18f);
        // A dot product above 0.02 means the bow is raised by more than about 1.15 degrees.
        Assert.True(Vector3.Dot(boat.transform.forward, Vector3.up) > 0.02f);
        // Traverse reads the Hud's private indicators. Both must show in the ocean gear as well as
        // at Full.
        var hud = Traverse.Create(Hud.instance);
        Assert.True(hud.Field<GameObject>("m_rudderFastForward").Value.activeSelf &&
            hud.Field<GameObject>("m_fullSail").Value.activeSelf);

        host.Play("back");
        Assert.Equal(Ship.Speed.Full, boat.GetSpeedSetting());
        Assert.Equal("Full throttle", shown[^1]);
        host.Play("forward");
        SailTo(host, boat, 151f);
        Assert.Equal(Ship.Speed.Full, boat.GetSpeedSetting());
        Assert.Equal("Ocean gear disengaged in shallow water.", shown[^1]);

        // After re-engaging past the shallows, the test expects the gear to drop again, with its
        // own message, by z 301.
        SailTo(host, boat, 180f);
        host.Play("forward");
        SailTo(host, boat, 301f);
        Assert.Equal(Ship.Speed.Full, boat.GetSpeedSetting());
        Assert.Equal("Ocean gear disengaged outside the Ocean.", shown[^1]);
    }
}
