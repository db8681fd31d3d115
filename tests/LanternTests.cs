/*
 * The bow lantern switched from the helm, and its saved state on a dedicated server.
 */
using MotorKarveExample;
using UnityEngine;
using Xunit;

namespace MotorKarveMod.Tests;

public sealed class LanternTests
{
    /// <summary>
    /// Key under which the lit flag is stored in the boat's network record, used to build the
    /// records that are fed to Deserialize below.
    /// </summary>
    private const string LitKey = "se.modauthor.miverix.lantern.lit";

    [Fact]
    public void RunAtTheHelmSwitchesTheLanternOnlyForTheHelmPlayer()
    {
        using var host = new MotorKarveHost();
        var boat = host.Launch();
        var glow = boat.transform.Find("Bow lantern/Lantern glow").gameObject;
        var shown = MessageHud.instance.m_shown;
        // Each Play("run") at the helm flips the lantern, shows a matching HUD message and swaps
        // the helm's hover hint to the opposite action.
        host.Play("run");
        Assert.True(glow.activeSelf);
        Assert.Equal("Bow lantern lit.", shown[^1]);
        Assert.EndsWith("Extinguish the lantern from the helm", boat.m_shipControlls.GetHoverText());
        host.Play("run");
        Assert.False(glow.activeSelf);
        Assert.Equal("Bow lantern extinguished.", shown[^1]);
        Assert.EndsWith("Light the lantern from the helm", boat.m_shipControlls.GetHoverText());

        // Holding Run for half a second and then releasing it flips the lantern only once, from
        // extinguished back to lit.
        ZInput.SetButton("Run", true);
        host.Wait(0.5f);
        ZInput.SetButton("Run", false);
        host.Wait(0.1f);
        Assert.True(glow.activeSelf);
        // A karve placed from the same record comes up lit, so the lit state is read from the
        // saved record and not from the scene object.
        var placed = host.Place(MotorKarveHost.MotorKarve, new Vector3(30f, 0f, 0f), boat.GetComponent<ZNetView>().GetZDO());
        Assert.True(placed.transform.Find("Bow lantern/Lantern glow").gameObject.activeSelf);

        // With the player not taking input, the press is ignored and the lantern stays lit.
        host.Player.m_takeInput = false;
        host.Play("run");
        Assert.True(glow.activeSelf);
        host.Player.m_takeInput = true;
        // The request now comes from a peer that does not own the helm user's player.
        host.Player.GetComponent<ZNetView>().GetZDO().SetOwner(2L);
        host.Play("run");
        Assert.True(glow.activeSelf);
    }

    [Fact]
    public void OnADedicatedServerOnlyAFlippedLanternFlagMarksTheSectorDirty()
    {
        using var host = new MotorKarveHost();
        host.StartScene();
        var record = host.Place(MotorKarveHost.MotorKarve, Vector3.zero).GetComponent<ZNetView>().GetZDO();
        var lit = new ZDO();
        lit.Set(LitKey, true);
        var unlit = new ZDO();
        unlit.Set(LitKey, false);
        // Off a dedicated server, receiving a record with the flag set marks no sector dirty.
        record.Deserialize(lit);
        Assert.Empty(ZDOMan.instance.m_dirtySectors);

        host.Net.m_dedicated = true;
        // On a dedicated server, a change of the flag from true to false adds this record to the
        // dirty sectors.
        record.Deserialize(unlit);
        Assert.Equal(new[] { record }, ZDOMan.instance.m_dirtySectors);
        // A second record with the same false value changes nothing, so the list still holds just
        // one entry.
        record.Deserialize(unlit);
        Assert.Single(ZDOMan.instance.m_dirtySectors);
    }
}
