/*
 * End-to-end tests on a hosted session: each starts the game, switches to bird form with the bound
 * key, and steps it with Run while naming any held key such as space, shift or ctrl. Each then
 * checks height, drawn models, the HUD energy text and bar, and saved energy.
 */
using HearthBird.Host;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace HearthBird.Tests;

public class FlightTests
{
    /// <summary>
    /// Reads the one HUD text, such as "98%", as 98, and fails unless exactly one text shows.
    /// </summary>
    static int Percent(Session session) => int.Parse(Assert.Single(session.HudTexts()).TrimEnd('%'));
    /// <summary>
    /// Height 0 is ground for Character.IsOnGround, which tests y at or below 0.
    /// </summary>
    static void Ground(Player player) => player.transform.position = new Vector3(player.transform.position.x, 0f, player.transform.position.z);

    [Fact]
    public void SpaceTakesOffFlightHoldsItsHeightAndCtrlLands()
    {
        using var session = Game.Start().Run(1).Toggle().Run(10, "space");
        Transform player = session.Player.transform;
        Assert.Equal(["CrowFlying"], session.Player.Draws());
        Assert.True(player.position.y > .3f);
        session.Run(100);
        float height = player.position.y;
        Assert.True(height > 1f && player.position.z > 15f);
        // Level flight must hold its height to two decimals over 50 more steps.
        Assert.Equal(height, session.Run(50).Player.transform.position.y, 2);
        session.Run(150, "ctrl");
        Assert.Equal(0f, player.position.y);
        Assert.Equal(["CrowLanded"], session.Player.Draws());
        Assert.Equal(0f, session.Player.m_moveDir.z);
    }

    [Fact]
    public void EnergyDrainsOnTheHudFasterSprintingAndEndsTheFormWhenEmpty()
    {
        using var session = Game.Start();
        // Scaling the stamina root lets the test check that the energy bar copies that root's
        // scale and parent.
        session.Hud.m_staminaBar2Root.localScale = new Vector3(2f, 2f, 1f);
        session.Run(1).Toggle();
        Assert.Empty(session.HudTexts());
        session.Run(10, "space");
        Assert.Equal(98, Percent(session));
        RectTransform bar = session.Hud.GetComponentsInChildren<RectTransform>().Single(r => r.name == "HearthBird Flight Energy");
        Assert.Equal(session.Hud.m_staminaBar2Root.parent, bar.parent);
        Assert.Equal(2f, bar.localScale.x);
        int before = Percent(session.Run(100));
        int gliding = before - Percent(session.Run(100));
        int sprinting = Percent(session) - Percent(session.Run(100, "shift"));
        // Gliding costs 13 points per 100 steps, and holding shift costs more.
        Assert.True(gliding == 13 && sprinting > gliding, $"{gliding} {sprinting}");
        Image fill() => session.Hud.GetComponentsInChildren<Image>().Single(i => i.name == "Energy");
        // The fill's red channel is .35 normally and .94 when energy is low, here at 20 percent or
        // less.
        Assert.Equal(.35f, fill().color.r);
        session.Run(400);
        Assert.True(Percent(session) <= 20);
        Assert.Equal(.94f, fill().color.r);
        session.Run(200);
        // Running out of energy restores the Viking model, shows one message and removes the HUD
        // text.
        Assert.Equal(["Viking"], session.Player.Draws());
        Assert.Equal("Flight energy depleted.", Assert.Single(MessageHud.instance.m_messages));
        Assert.Empty(session.HudTexts());
    }

    [Fact]
    public void EnergyIsSavedPerPlayerAndStartsFromTheCurrentOrOlderSave()
    {
        using var session = Game.Start().Run(1).Toggle().Run(10, "space").Run(50);
        Player first = session.Player;
        first.Save();
        string saved = first.m_customData["HearthBird.flightEnergy"];
        Assert.InRange(double.Parse(saved, System.Globalization.CultureInfo.InvariantCulture), 90.0, 99.0);

        // The second player has only the legacy key, and saving must copy its 30 to the current
        // key; saving the first player while the second is local must not overwrite the first's
        // value.
        Player second = session.Spawn(session.Net.m_uid, 2002L);
        second.m_customData["HearthSort.flightEnergy"] = "30";
        Player.m_localPlayer = second;
        second.Save();
        first.Save();
        Assert.Equal("30", second.m_customData["HearthBird.flightEnergy"]);
        Assert.Equal(saved, first.m_customData["HearthBird.flightEnergy"]);
        Player.m_localPlayer = first;
        first.Save();
        Assert.Equal(saved, first.m_customData["HearthBird.flightEnergy"]);
    }

    [Fact]
    public void TakeoffNeedsAFreshPressAndLandingNeedsAirtime()
    {
        using var session = Game.Start().Run(1).Toggle();
        Player player = session.Player;
        // A press that began while the inventory was open must not take off once it closes.
        InventoryGui.s_visible = true;
        session.Run(5, "space");
        InventoryGui.s_visible = false;
        session.Run(5, "space");
        Assert.Equal(["CrowLanded"], player.Draws());

        session.Run(1).Run(3, "space");
        // Touching ground after only a few steps of flight keeps the bird flying; after 30 more
        // steps it lands.
        Ground(player);
        session.Run(1);
        Assert.Equal(["CrowFlying"], player.Draws());
        session.Run(30);
        Ground(player);
        session.Run(1);
        Assert.Equal(["CrowLanded"], player.Draws());

        // Lifting a landed bird into the air makes it fly with gravity off.
        player.transform.position = new Vector3(0f, 5f, 0f);
        session.Run(1);
        Assert.Equal(["CrowFlying"], player.Draws());
        Assert.False(player.GetComponent<Rigidbody>().useGravity);
    }
}
