/*
 * Keeps a server-side list of which players are in bird form and mirrors it to every client over
 * three named RPCs. Update runs each frame. It registers the RPC handlers on each new ready
 * connection and has the local player query the server every two seconds. On the server it also
 * drops stale entries and republishes. Toggle requests go from client to server, which checks
 * ownership and rate limits, updates its map and pushes the whole list to every ready peer and to
 * itself. Each received list replaces the visible set that IsBird, the map filter and the Harmony
 * patches below read.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Valheim.UI;

namespace HearthBird
{
    internal sealed class BirdNetwork
    {
        private const string QueryRpc = "HearthBird_BirdQuery";
        private const string ToggleRpc = "HearthBird_BirdToggle";
        private const string StateRpc = "HearthBird_BirdState";
        private ZNet session;
        private float nextQuery;
        private float nextPublish;
        private bool stopRequested;
        private float nextStop;
        private ZDOID localCharacter;
        /// <summary>
        /// Self is this process's own uid; Server is the same value on the host, the server peer's
        /// uid on a client, and 0 when there is no server connection yet.
        /// </summary>
        private static long Self => ZNet.GetUID();
        private static long Server => ZNet.instance.IsServer() ? Self : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
        /// <summary>
        /// State counts as fresh only for 8 seconds after the last accepted packet, which allows
        /// several missed two-second refreshes; receivedAt starts at negative infinity, so this is
        /// false until the first packet arrives.
        /// </summary>
        internal bool CanUse => Time.unscaledTime - receivedAt < 8f;

        /// <summary>
        /// Membership comes from the last server list, so a local toggle request has no effect here
        /// until the server publishes it back.
        /// </summary>
        internal bool IsBird(Character player) =>
            player is Player && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() &&
            CanUse && visible.Contains(player.GetZDOID());

        internal void HideMapBirds(List<ZNet.PlayerInfo> playerList)
        {
            if (CanUse && visible.Count > 0) HideMapBirds(playerList, visible);
        }
        internal static void HideMapBirds(List<ZNet.PlayerInfo> playerList, HashSet<ZDOID> birds)
        {
            // Walks backwards so RemoveAt never shifts an entry that has not been checked yet.
            for (int i = playerList.Count - 1; i >= 0; i--) if (birds.Contains(playerList[i].m_characterID)) playerList.RemoveAt(i);
        }

        internal void Update()
        {
            if (!ZNet.instance) { Reset(); return; }
            // A new ZNet instance means a new session, so every per-session set, map and timer is
            // cleared before use.
            if (session != ZNet.instance) { Reset(); session = ZNet.instance; }
            // HashSet.Add returns false for a connection already seen, so each ZRpc gets its three
            // handlers registered once.
            foreach (ZNetPeer peer in session.GetPeers()) if (peer.IsReady() && peer.m_rpc != null && registeredPeers.Add(peer.m_rpc))
            {
                peer.m_rpc.Register(QueryRpc, PeerQuery);
                peer.m_rpc.Register<bool>(ToggleRpc, PeerToggle);
                peer.m_rpc.Register<ZPackage>(StateRpc, PeerState);
            }
            Player player = Player.m_localPlayer;
            ZDOID identity = player ? player.GetZDOID() : ZDOID.None;
            // When the local character changes (spawn, respawn or logout to ZDOID.None), the old
            // list and any pending stop are discarded and a query is sent right away.
            if (localCharacter != identity) { localCharacter = identity; receivedAt = float.NegativeInfinity; nextQuery = 0f; stopRequested = false; }
            if (Server != 0L && Time.unscaledTime >= nextQuery)
            {
                nextQuery = Time.unscaledTime + 2f;
                // The host answers its own query directly instead of sending an RPC to itself.
                if (session.IsServer()) Query(Self);
                else session.GetServerPeer()?.m_rpc.Invoke(QueryRpc);
            }
            // A pending stop re-sends the disable request every half second until Receive sees the
            // local character gone from the server list.
            if (stopRequested && Server != 0L && Time.unscaledTime >= nextStop) { nextStop = Time.unscaledTime + .5f; SendToggle(false); }
            if (!ZNet.instance.IsServer()) return;
            bool changed = false;
            // Iterates over a copy because entries are removed inside the loop; an entry is
            // dropped when its player disconnected, switched to another character, or its ZDO no
            // longer exists.
            foreach (KeyValuePair<long, ZDOID> pair in transformed.ToArray())
                if (!ConnectedPlayer(pair.Key) || CharacterId(pair.Key) != pair.Value || ZDOMan.instance.GetZDO(pair.Value) == null) { transformed.Remove(pair.Key); changed = true; }
            // Publishes at once when something was pruned, and otherwise every two seconds so
            // clients keep CanUse true.
            if (changed || Time.unscaledTime >= nextPublish) Publish();
        }
        private void Reset()
        {
            session = null; registeredPeers.Clear(); transformed.Clear(); requests.Clear(); toggleRequests.Clear(); visible.Clear();
            stopRequested = false; receivedAt = float.NegativeInfinity; nextQuery = nextPublish = 0f; localCharacter = ZDOID.None;
        }
        private static ZDOID CharacterId(long sender) => sender == Self ? ZNet.instance.LocalPlayerCharacterID : ZNet.instance.GetPeer(sender)?.m_characterID ?? ZDOID.None;
        /// <summary>
        /// Maps an incoming connection to the uid of the ready peer that owns it, or 0 if none
        /// matches, so handlers act on the connection's real identity.
        /// </summary>
        private static long AuthenticatedPeer(ZRpc connection) => ZNet.instance.GetPeers().FirstOrDefault(p => p.IsReady() && p.m_rpc == connection)?.m_uid ?? 0L;
        private void PeerQuery(ZRpc connection)
        {
            if (!ZNet.instance.IsServer()) return;
            long sender = AuthenticatedPeer(connection);
            // Remote calls claiming the host's own uid are ignored; the host queries through Query
            // directly.
            if (sender != 0L && sender != Self) Query(sender);
        }
        private void PeerToggle(ZRpc connection, bool enable)
        {
            if (!ZNet.instance.IsServer()) return;
            long sender = AuthenticatedPeer(connection);
            if (sender != 0L && sender != Self) Toggle(sender, enable);
        }
        private void PeerState(ZRpc connection, ZPackage packet)
        {
            // Clients accept state only from the connection of their server peer; the host builds
            // its state itself and ignores this RPC.
            if (ZNet.instance.IsServer() || ZNet.instance.GetServerPeer()?.m_rpc != connection) return;
            Receive(Server, packet);
        }
        private void SendToggle(bool enable)
        {
            if (!session) return;
            if (session.IsServer()) Toggle(Self, enable);
            else session.GetServerPeer()?.m_rpc.Invoke(ToggleRpc, enable);
        }
        private static bool ConnectedPlayer(long sender)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return false;
            // The host counts as connected only while it has a local player.
            if (sender == Self) return Player.m_localPlayer != null;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null && peer.IsReady() && peer.m_socket != null;
        }
        /// <summary>
        /// Queries and toggles are rate-limited separately per sender. Example: a query accepted at
        /// t=1.0 makes one at t=1.2 rejected (0.2 &lt; 0.25), and one at t=1.3 accepted and
        /// recorded. Rejected calls do not move the timestamp, and an unknown remote sender is
        /// always rejected.
        /// </summary>
        private bool Throttled(long sender, bool toggle = false)
        {
            if (sender != Self && ZNet.instance.GetPeer(sender) == null) return true;
            Dictionary<long, float> limits = toggle ? toggleRequests : requests;
            if (limits.TryGetValue(sender, out float last) && Time.unscaledTime - last < .25f) return true;
            limits[sender] = Time.unscaledTime; return false;
        }
        private void Query(long sender) { if (!ZNet.instance.IsServer() || Throttled(sender)) return; SendState(sender); }
        private void Toggle(long sender, bool enable)
        {
            if (!ZNet.instance.IsServer() || Throttled(sender, true)) return;
            ZDOID id = CharacterId(sender);
            ZDO zdo = id != ZDOID.None ? ZDOMan.instance.GetZDO(id) : null;
            // Enabling needs a connected sender whose character ZDO exists, is owned by that
            // sender and is a Player prefab; any failed check, or a disable request, removes the
            // entry.
            if (enable && ConnectedPlayer(sender) && zdo != null && zdo.GetOwner() == sender &&
                zdo.GetPrefab() == "Player".GetStableHashCode()) transformed[sender] = id;
            else transformed.Remove(sender);
            // Every accepted toggle, allowed or refused, publishes the full list so the requester
            // learns the result.
            Publish();
        }
        private void Publish()
        {
            nextPublish = Time.unscaledTime + 2f;
            // Each ready peer gets the same full list, and the host delivers it to itself when it
            // has a local player.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.IsReady()) SendState(peer.m_uid);
            if (Player.m_localPlayer) SendState(Self);
            foreach (long sender in requests.Keys.ToArray())
                if (sender != Self && ZNet.instance.GetPeer(sender) == null) requests.Remove(sender);
            foreach (long sender in toggleRequests.Keys.ToArray())
                if (sender != Self && ZNet.instance.GetPeer(sender) == null) toggleRequests.Remove(sender);
            // Forgets connections no longer in the peer list, so registeredPeers does not keep
            // closed connections.
            registeredPeers.RemoveWhere(connection => !ZNet.instance.GetPeers().Any(peer => peer.m_rpc == connection));
        }
        private void SendState(long recipient)
        {
            ZPackage packet = new ZPackage();
            // Packet layout: an int count followed by that many ZDOIDs, which Receive reads back
            // in the same order.
            packet.Write(transformed.Count);
            foreach (ZDOID id in transformed.Values) packet.Write(id);
            // Rewinds so the local Receive call reads from the start of the packet just written.
            packet.SetPos(0);
            if (recipient == Self) Receive(Self, packet);
            else ZNet.instance.GetPeer(recipient)?.m_rpc.Invoke(StateRpc, packet);
        }
        private void Receive(long sender, ZPackage packet)
        {
            // Only packets attributed to the current server uid are used; with no server (uid 0)
            // everything is ignored.
            if (sender != Server || Server == 0L) return;
            try
            {
                int count = packet.ReadInt();
                // Counts outside 0..1024 are rejected before any ZDOID is read.
                if (count < 0 || count > 1024) return;
                HashSet<ZDOID> updated = [];
                for (int i = 0; i < count; i++) updated.Add(packet.ReadZDOID());
                // A packet with extra bytes after the listed ids is rejected as a whole, leaving
                // the previous list in place.
                if (packet.GetPos() != packet.Size()) return;
                // While a stop is pending, a list that still names the local character is shown
                // without it; a list without it means the server applied the stop, so the retries
                // end.
                if (stopRequested)
                {
                    if (!updated.Contains(localCharacter)) stopRequested = false;
                    else updated.Remove(localCharacter);
                }
                // The set is replaced, not merged, so players missing from the new list stop
                // counting as birds.
                visible = updated; receivedAt = Time.unscaledTime;
            }
            catch (System.Exception e) { Plugin.Instance.Error("Bird state packet rejected", e); }
        }
        /// <summary>
        /// Returns true when a toggle request was sent, false when it was refused locally; nothing
        /// changes until the server's reply arrives.
        /// </summary>
        internal bool RequestToggle()
        {
            Player player = Player.m_localPlayer;
            if (!player || !CanUse || stopRequested || !session || Server == 0L) return false;
            // The direction comes from the server list: a player listed as a bird asks to turn
            // back, anyone else asks to become one.
            bool enable = !IsBird(player);
            if (enable && player.IsDebugFlying()) { Plugin.Instance.Message("Turn off debug flight before using bird form."); return false; }
            // Blocks bird takeoff during first spawn intro, cutscenes,
            // teleports, sit/sleep/ship attachment, active attacks, and swimming.
            if (enable && (player.IsDead() || player.InIntro() || player.InCutscene() ||
                player.IsTeleporting() || player.IsAttached() || player.InAttack() || player.IsSwimming()))
            { Plugin.Instance.Message("Land and finish your current action first."); return false; }
            if (enable && !BirdForm.HasModel()) { Plugin.Instance.Message("Bird model is unavailable in this game version."); return false; }
            if (enable) BirdForm.For(player).PrepareTakeoffInput(ZInput.GetButton("JoyJump"));
            SendToggle(enable);
            return true;
        }
        /// <summary>
        /// Turning back is applied locally at once by removing the local character from the visible
        /// set, while the disable request is sent now and then retried from Update until the server
        /// confirms.
        /// </summary>
        internal void StopLocal()
        {
            stopRequested = true; nextStop = Time.unscaledTime + .5f;
            if (session && Server != 0L) SendToggle(false);
            if (Player.m_localPlayer) visible.Remove(Player.m_localPlayer.GetZDOID());
        }
        /// <summary>
        /// registeredPeers holds connections that already have handlers; transformed is the
        /// server's map from player uid to character id; requests and toggleRequests hold the last
        /// accepted time per sender; visible is the latest list received.
        /// </summary>
        private readonly HashSet<ZRpc> registeredPeers = [];
        private readonly Dictionary<long, ZDOID> transformed = [];
        private readonly Dictionary<long, float> requests = [], toggleRequests = [];
        private HashSet<ZDOID> visible = [];
        private float receivedAt = float.NegativeInfinity;
    }

    /// <summary>
    /// Harmony patches that connect the bird state to the game's input, settings, radial menu,
    /// movement, map and hover UI; Plugin.VerifyPatches expects every patch method here to attach.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class BirdPatches
    {
        /// <summary>
        /// Radial menu entry whose label switches with the local player's form and whose icon is
        /// the Feathers item icon, or null when ObjectDB or that prefab is missing.
        /// </summary>
        private sealed class BirdCaption : IRadialConfig
        {
            public string LocalizedName => BirdForm.IsActive(Player.m_localPlayer) ? "Return to Viking" : "Bird form";
            public Sprite Sprite
            {
                get
                {
                    GameObject feathers = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Feathers") : null;
                    return feathers ? feathers.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;
                }
            }
            public void InitRadialConfig(RadialBase radial) { }
        }
        /// <summary>
        /// The radial that just started bird form; its next Close is made instant so flight input
        /// is not delayed.
        /// </summary>
        private static RadialBase fastBirdClose;
        [HarmonyLib.HarmonyPatch(typeof(ZInput), "ResetKBMButtons"), HarmonyLib.HarmonyPostfix]
        private static void RegisterBinding(ZInput __instance) => BirdBindings.Register(__instance, false);
        [HarmonyLib.HarmonyPatch(typeof(Valheim.SettingsGui.KeyboardMouseSettings), "SetupKeys"), HarmonyLib.HarmonyPrefix]
        private static void BindingRow(List<Valheim.SettingsGui.KeySetting> ___m_keys, int ___m_keyRows,
            int ___m_keyCols, ref UnityEngine.UI.Button ___m_bottomLeftKeyButton, ref UnityEngine.UI.Button ___m_bottomRightKeyButton) =>
            BirdBindings.AddSettingsRow(___m_keys, ___m_keyRows, ___m_keyCols, ref ___m_bottomLeftKeyButton, ref ___m_bottomRightKeyButton);
        [HarmonyLib.HarmonyPatch(typeof(Valheim.SettingsGui.KeyboardMouseSettings), "SetupKeys"), HarmonyLib.HarmonyPostfix]
        private static void BindingNavigation(List<Valheim.SettingsGui.KeySetting> ___m_keys) =>
            BirdBindings.FinishSettingsRow(___m_keys);
        /// <summary>
        /// Adds the bird entry only to the standard Valheim radial and only while the network state
        /// is fresh.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(RadialBase), "ConstructRadial"), HarmonyLib.HarmonyPrefix]
        private static void Menu(RadialBase __instance, List<RadialMenuElement> elements)
        {
            if (__instance.CurrentConfig is not ValheimRadialConfig || elements == null || Plugin.Instance?.Birds?.CanUse != true) return;
            GroupElement element = UnityEngine.Object.Instantiate(RadialData.SO.GroupElement);
            element.name = "HearthBird Bird Toggle";
            element.Init(new BirdCaption(), null, __instance);
            // The radial is remembered only when the entry turns the player into a bird and the
            // request was actually sent.
            element.Interact = () => { bool opening = !BirdForm.IsActive(Player.m_localPlayer); if (Plugin.Instance?.Birds?.RequestToggle() != true) return false; if (opening) fastBirdClose = __instance; return true; };
            element.CloseOnInteract = () => true;
            // Displace the shared empty entry.
            int emptyIndex = elements.FindLastIndex(item => item is EmptyElement);
            if (emptyIndex >= 0)
            {
                UnityEngine.Object.Destroy(elements[emptyIndex].gameObject);
                elements[emptyIndex] = element;
            }
            else elements.Add(element);
        }
        [HarmonyLib.HarmonyPatch(typeof(RadialBase), "Close"), HarmonyLib.HarmonyPrefix]
        private static void FastBirdClose(RadialBase __instance, ref bool instant)
        {
            if (fastBirdClose != __instance) return;
            // Clears the marker first so only one Close is affected, then removes the usual input
            // delay after closing.
            fastBirdClose = null; instant = true; PlayerController.SetTakeInputDelay(0f);
        }
        [HarmonyLib.HarmonyPatch(typeof(Player), "SetControls"), HarmonyLib.HarmonyPrefix]
        private static void Controls(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump,
            ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            // Only the local player in bird form is changed; everyone else keeps normal controls.
            if (__instance != Player.m_localPlayer || !BirdForm.IsActive(__instance)) return;
            // The bird reads jump and crouch before they are cleared on the next line, so the
            // order of these two statements matters.
            BirdForm.For(__instance).Controls(ref movedir, jump, crouch);
            // All normal character actions are suppressed while flying.
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = run = autoRun = dodge = false;
        }
        [HarmonyLib.HarmonyPatch(typeof(Character), "UpdateMotion"), HarmonyLib.HarmonyPrefix]
        private static bool Motion(Character __instance, float dt) =>
            __instance != Player.m_localPlayer || !BirdForm.IsActive(__instance) || BirdForm.For((Player)__instance).Motion(dt);
        [HarmonyLib.HarmonyPatch(typeof(Character), "CustomFixedUpdate"), HarmonyLib.HarmonyPrefix]
        private static void PrepareVisual(Character __instance)
        { if (BirdForm.IsActive(__instance)) BirdForm.For((Player)__instance); }
        [HarmonyLib.HarmonyPatch(typeof(Character), "CustomFixedUpdate"), HarmonyLib.HarmonyPostfix]
        private static void Energy(Character __instance, float dt)
        { if (__instance == Player.m_localPlayer) Plugin.Instance?.Energy?.Tick((Player)__instance, dt); }
        [HarmonyLib.HarmonyPatch(typeof(Player), "Save"), HarmonyLib.HarmonyPrefix]
        private static void SaveEnergy(Player __instance) => Plugin.Instance?.Energy?.Save(__instance);
        [HarmonyLib.HarmonyPatch(typeof(Character), "UpdateGroundContact"), HarmonyLib.HarmonyPrefix]
        private static void SafeBirdLanding(Character __instance, ref float ___m_maxAirAltitude)
        { if (BirdForm.IsActive(__instance)) ___m_maxAirAltitude = __instance.transform.position.y; }
        [HarmonyLib.HarmonyPatch(typeof(ZNet), "GetOtherPublicPlayers"), HarmonyLib.HarmonyPostfix]
        private static void MapPlayers(List<ZNet.PlayerInfo> playerList) => Plugin.Instance?.Birds?.HideMapBirds(playerList);
        [HarmonyLib.HarmonyPatch(typeof(EnemyHud), "TestShow"), HarmonyLib.HarmonyPrefix]
        private static bool Nameplate(Character c, ref bool __result)
        { if (!BirdForm.IsActive(c)) return true; __result = false; return false; }
        [HarmonyLib.HarmonyPatch(typeof(Player), "GetHoverName"), HarmonyLib.HarmonyPostfix]
        private static void HoverName(Player __instance, ref string __result)
        { if (BirdForm.IsActive(__instance)) __result = ""; }
        [HarmonyLib.HarmonyPatch(typeof(Player), "GetHoverText"), HarmonyLib.HarmonyPostfix]
        private static void HoverText(Player __instance, ref string __result)
        { if (BirdForm.IsActive(__instance)) __result = ""; }
        [HarmonyLib.HarmonyPatch(typeof(Player), "PlayerAttackInput"), HarmonyLib.HarmonyPrefix]
        private static bool Attack(Player __instance) => !BirdForm.IsActive(__instance);
        [HarmonyLib.HarmonyPatch(typeof(Player), "Interact"), HarmonyLib.HarmonyPrefix]
        private static bool Interact(Player __instance) => !BirdForm.IsActive(__instance);
    }
}
