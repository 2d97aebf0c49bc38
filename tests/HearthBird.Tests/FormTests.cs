/*
 * Tests of switching forms in a hosted session: the crow's model, light, colliders, sound,
 * crow-sized collider and eye, and their restoration; the message given when the switch is
 * refused; and the states that force a return to Viking.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace HearthBird.Tests;

public class FormTests
{
    [Fact]
    public void BoundKeyTurnsThePlayerIntoACrowAndBack()
    {
        using var session = Game.Start().Run(5).Toggle();
        Player player = session.Player;
        Assert.Equal(["CrowLanded"], player.Draws());
        Assert.False(player.GetComponentInChildren<Light>().enabled);
        Assert.Single(player.GetComponentsInChildren<Collider>(true));
        Assert.Empty(player.GetComponentsInChildren<AudioSource>(true));
        // The crow's collider has radius .22 and height .55, centred at half its height, with the
        // eye at .65; after toggling back, the Viking values .5, 2, 1 and 1.6 must return.
        Assert.Equal((.22f, .55f, .275f, .65f), (player.GetCollider().radius, player.GetCollider().height, player.GetCollider().center.y, player.m_eye.localPosition.y));

        session.Run(20).Toggle();
        Assert.Equal(["Viking"], player.Draws());
        Assert.DoesNotContain(player.GetComponentsInChildren<Renderer>(true), r => r.name.StartsWith("Crow"));
        Assert.True(player.GetComponentInChildren<Light>().enabled);
        Assert.Equal((.5f, 2f, 1f, 1.6f), (player.GetCollider().radius, player.GetCollider().height, player.GetCollider().center.y, player.m_eye.localPosition.y));
    }

    [Fact]
    public void BirdFormIsRefusedWithAReasonWhileBusyOrWithoutAModel()
    {
        const string busy = "Land and finish your current action first.";
        // Each case starts its own session, sets one state, presses the key and expects exactly
        // that message and no crow model.
        var cases = new (Action<Player> set, string message)[]
        {
            (p => p.m_debugFly = true, "Turn off debug flight before using bird form."),
            (p => p.m_dead = true, busy), (p => p.m_inIntro = true, busy), (p => p.m_inCutscene = true, busy),
            (p => p.m_teleporting = true, busy), (p => p.m_attached = true, busy), (p => p.m_inAttack = true, busy),
            (p => p.m_swimming = true, busy),
            (p => ZNetScene.instance.GetPrefab("Crow").GetComponent<RandomFlyingBird>().m_flyingModel = null, "Bird model is unavailable in this game version."),
        };
        foreach (var (set, message) in cases)
        {
            // The using declaration disposes each session at the end of its iteration, before the
            // next one starts.
            using var session = Game.Start().Run(1);
            set(session.Player);
            session.Toggle();
            Assert.Equal(message, Assert.Single(MessageHud.instance.m_messages));
            Assert.DoesNotContain(session.Player.GetComponentsInChildren<Renderer>(true), r => r.name.StartsWith("Crow"));
        }
    }

    [Fact]
    public void SwimmingAttachingOrDebugFlightEndTheBirdForm()
    {
        // Each of these states must end the form within two steps.
        foreach (Action<Player> set in new Action<Player>[] { p => p.m_swimming = true, p => p.m_attached = true, p => p.m_debugFly = true })
        {
            using var session = Game.Start().Run(1).Toggle();
            set(session.Player);
            session.Run(2);
            Assert.Equal(["Viking"], session.Player.Draws());
        }
    }
}
