/*
 * Drives the bird-form networking end to end on an in-process Session. On the server side, toggle
 * and query calls from peers are answered with State broadcasts. On the client side, the test
 * checks that the client asks the server and applies only the state it gets back. Helpers build a
 * ready peer whose far end the test drives, and decode each State packet into an array of player
 * ids.
 */
using HearthBird.Host;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace HearthBird.Tests;

public class NetworkTests
{
    /// <summary>
    /// RPC names shared by both sides: Query and Toggle go toward the server, and State comes back.
    /// </summary>
    const string Query = "HearthBird_BirdQuery", Toggle = "HearthBird_BirdToggle", State = "HearthBird_BirdState";

    /// <summary>A peer whose player is owned by it; the test holds the far end of its connection.</summary>
    static (ZNetPeer peer, ZRpc far, Player player) Connect(Session session, long uid)
    {
        Player player = session.Spawn(uid, uid * 1000L);
        var far = new ZRpc();
        var peer = new ZNetPeer { m_uid = uid, m_rpc = new ZRpc(far), m_socket = new object(), m_ready = true, m_characterID = player.GetZDOID() };
        session.Net.m_peers.Add(peer);
        return (peer, far, player);
    }

    static ZPackage Pack(params ZDOID[] ids)
    {
        var packet = new ZPackage();
        packet.Write(ids.Length);
        foreach (ZDOID id in ids) packet.Write(id);
        // The layout is a count followed by that many ids, the same shape States reads back;
        // rewinding to zero lets the receiver read from the start instead of from the end of what
        // was written.
        packet.SetPos(0);
        return packet;
    }

    static List<ZDOID[]> States(ZRpc far)
    {
        var states = new List<ZDOID[]>();
        // Each State call becomes one array by reading the count and then that many ZDOIDs, so an
        // empty array means the sender listed no birds.
        far.Register<ZPackage>(State, (_, packet) => states.Add(Enumerable.Range(0, packet.ReadInt()).Select(_ => packet.ReadZDOID()).ToArray()));
        return states;
    }

    [Fact]
    public void ServerTurnsAPeersPlayerIntoACrowForEveryoneAndHidesIt()
    {
        using var session = Game.Start();
        var (peer, far, remote) = Connect(session, 2);
        var states = States(far);
        session.Run(1);
        far.Invoke(Toggle, true);
        // One toggle from the peer brings an immediate State reply naming that peer's own player.
        Assert.Equal([remote.GetZDOID()], states.Last());
        session.Run(2);
        Assert.Equal(["CrowLanded"], remote.Draws());
        // Clearing the landed flag on the player's ZDO is enough to switch the drawn model to the
        // flying crow on the next run.
        remote.GetComponent<ZNetView>().GetZDO().Set("HearthBird.bird.landed".GetStableHashCode(), false);
        session.Run(1);
        Assert.Equal(["CrowFlying"], remote.Draws());

        // As a bird, the player is left out of the public player list, the enemy HUD and hover
        // text, and cannot interact or attack. The host's player keeps its name and can still
        // interact with the bird.
        var players = new List<ZNet.PlayerInfo>();
        session.Net.GetOtherPublicPlayers(players);
        Assert.Empty(players);
        Assert.False(Game.Make<EnemyHud>().TestShow(remote, true));
        Assert.Equal(("", ""), (remote.GetHoverName(), remote.GetHoverText()));
        Assert.Equal("Viking 1001", session.Player.GetHoverName());
        Assert.False(remote.Interact(remote.gameObject, false, false));
        Assert.True(session.Player.Interact(remote.gameObject, false, false));
        remote.m_attack = true;
        remote.PlayerAttackInput(.02f);
        Assert.False(remote.InAttack());

        // A Query is answered with exactly one State packet.
        int count = states.Count;
        far.Invoke(Query);
        Assert.Equal(count + 1, states.Count);
        // Dropping the peer from the peer list clears its bird form on the next run.
        session.Net.m_peers.Remove(peer);
        session.Run(1);
        Assert.Equal(["Viking"], remote.Draws());
    }

    [Fact]
    public void ServerIgnoresTogglesForOthersFromUnconnectedPeersTooSoonOrForAChangedCharacter()
    {
        using var session = Game.Start();
        var (peer, far, player) = Connect(session, 2);
        var (_, _, other) = Connect(session, 3);
        var states = States(far);
        session.Run(1);
        // A toggle while the peer's character id points at another player is answered with an
        // empty state.
        peer.m_characterID = other.GetZDOID();
        far.Invoke(Toggle, true);
        Assert.Empty(states.Last());
        peer.m_characterID = player.GetZDOID();
        // A peer that is not ready gets no reply at all, unlike the other refused cases, which
        // still answer with a state.
        peer.m_ready = false;
        int count = states.Count;
        far.Invoke(Toggle, true);
        Assert.Equal(count, states.Count);
        peer.m_ready = true;
        // With no socket the toggle is refused but still answered with an empty state.
        peer.m_socket = null;
        session.Run(13);
        far.Invoke(Toggle, true);
        Assert.Empty(states.Last());
        peer.m_socket = new object();
        session.Run(13);
        far.Invoke(Toggle, true);
        Assert.Equal([player.GetZDOID()], states.Last());
        count = states.Count;
        // Disabling right after enabling sends no new State packet.
        far.Invoke(Toggle, false);
        Assert.Equal(count, states.Count);
        // Giving the peer a new character id drops the bird for the old one on the next run.
        peer.m_characterID = session.Spawn(2, 2001L).GetZDOID();
        session.Run(1);
        Assert.Empty(states.Last());
    }

    [Fact]
    public void ClientAsksTheServerAndBecomesACrowOnlyWhenTheServerSaysSo()
    {
        using var session = Game.Start();
        // Clearing m_isServer runs the same session as a client, so the far end here plays the
        // server.
        session.Net.m_isServer = false;
        var (_, far, _) = Connect(session, 7);
        int queries = 0;
        var toggles = new List<bool>();
        far.Register(Query, _ => queries++);
        far.Register<bool>(Toggle, (_, enable) => toggles.Add(enable));
        // Before any state has arrived, the first toggle press sends only a Query and no Toggle.
        session.Run(1).Toggle();
        Assert.Equal(1, queries);
        Assert.Empty(toggles);

        ZDOID me = session.Player.GetZDOID();
        far.Invoke(State, Pack());
        // Once a state is known, the press asks for true, but the player stays a Viking until the
        // server's state lists it.
        session.Toggle();
        Assert.Equal([true], toggles);
        Assert.Equal(["Viking"], session.Player.Draws());
        far.Invoke(State, Pack(me));
        Assert.Equal(["CrowLanded"], session.Run(1).Player.Draws());
        // Staying idle long enough sends a second Query.
        session.Run(100);
        Assert.Equal(2, queries);

        // Swimming while a bird turns the player back into a Viking even though the server still
        // lists it, and the client keeps asking to disable; the assertion message shows the count
        // seen.
        session.Player.m_swimming = true;
        session.Run(51);
        session.Player.m_swimming = false;
        far.Invoke(State, Pack(me));
        Assert.Equal(["Viking"], session.Run(1).Player.Draws());
        int asked = toggles.Count(enable => !enable);
        Assert.True(asked >= 3, asked.ToString());
        // Once the server's state no longer lists the player, the disable requests stop.
        far.Invoke(State, Pack());
        session.Run(50);
        Assert.Equal(asked, toggles.Count(enable => !enable));

        // After a long wait, a press sends exactly one more toggle.
        session.Run(400).Toggle();
        Assert.Equal(asked + 1, toggles.Count);
    }

    [Fact]
    public void ClientTakesOnlyWellFormedStatesFromTheServersConnection()
    {
        using var log = new Log();
        using var session = Game.Start();
        session.Net.m_isServer = false;
        var (_, far, _) = Connect(session, 7);
        // A State arriving over the second peer's connection must be ignored.
        var (_, stranger, _) = Connect(session, 8);
        session.Run(1);
        ZDOID me = session.Player.GetZDOID();
        // Three malformed packets: a count of 1025 with nothing after it, a count of 2 with only
        // one id, and one valid id followed by an extra int.
        var tooMany = new ZPackage();
        tooMany.Write(1025);
        var shortOne = new ZPackage();
        shortOne.Write(2);
        shortOne.Write(me);
        var leftOver = new ZPackage();
        leftOver.Write(1);
        leftOver.Write(me);
        leftOver.Write(0);
        stranger.Invoke(State, Pack(me));
        foreach (ZPackage bad in new[] { tooMany, shortOne, leftOver })
        {
            bad.SetPos(0);
            far.Invoke(State, bad);
        }
        // None of the bad or foreign packets changes the player, and a rejection is logged; a
        // well-formed packet from the first peer still applies afterwards.
        Assert.Equal(["Viking"], session.Run(1).Player.Draws());
        Assert.Contains("Bird state packet rejected", log.ToString());
        far.Invoke(State, Pack(me));
        Assert.Equal(["CrowLanded"], session.Run(1).Player.Draws());
    }
}
