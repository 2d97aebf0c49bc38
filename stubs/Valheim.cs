// Plain stand-in for Valheim, the game that loads HearthBird: its input, session, characters and HUD, as far as
// HearthBird calls them and host/ plays the game's part. It lets the mod run; it is not Valheim.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// This stub multiplies by 31 per character, starting from 17; the game's hash uses another
    /// formula, so values here do not match the game's for the same string.
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 17;
            foreach (char c in text) hash = hash * 31 + c;
            return hash;
        }
    }
}

public static class PlatformPrefs
{
    /// <summary>
    /// These preferences are kept only in memory for the life of the process, while the game's
    /// preferences persist between runs.
    /// </summary>
    public static readonly Dictionary<string, string> m_prefs = new();
    public static bool HasKey(string key) => m_prefs.ContainsKey(key);
    public static string GetString(string key, string defaultValue) => m_prefs.GetValueOrDefault(key, defaultValue);
    public static void SetString(string key, string value) => m_prefs[key] = value;
}

public class ZInput
{
    public sealed class ButtonDef
    {
        public string m_path;
        public void Rebind(string path) => m_path = path;
    }
    static readonly (string name, string path)[] Defaults =
        [("Jump", "<Keyboard>/space"), ("JoyJump", "<Gamepad>/buttonSouth"), ("Run", "<Keyboard>/shift"), ("JoyRun", "<Gamepad>/leftStickPress"), ("Crouch", "<Keyboard>/ctrl")];
    public static ZInput instance;
    public static bool ToggleRun, s_IsRebindActive;
    readonly Dictionary<string, ButtonDef> m_buttons = new();
    /// <summary>The device's part, for host/: the key paths held now.</summary>
    public readonly HashSet<string> m_held = new();
    public ZInput() => ResetKBMButtons();
    /// <summary>
    /// The stub keeps only the path and ignores the alt-key, hint, rebind and repeat arguments,
    /// which the game's button definitions keep.
    /// </summary>
    void AddButton(string name, string path, bool altKey, bool showHints, bool rebindable, float repeatDelay, float repeatInterval) =>
        m_buttons[name] = new ButtonDef { m_path = path };
    public ButtonDef GetButtonDef(string name) => m_buttons.GetValueOrDefault(name);
    public static bool GetButton(string name) => instance?.GetButtonDef(name) is { } button && instance.m_held.Contains(button.m_path);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetKBMButtons()
    {
        m_buttons.Clear();
        foreach (var (name, path) in Defaults) AddButton(name, path, false, true, true, 0f, 0f);
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static ZDOID None => default;
}

public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    public int m_prefab;
    readonly Dictionary<int, bool> m_bools = new();
    public long GetOwner() => m_owner;
    public int GetPrefab() => m_prefab;
    public bool GetBool(int hash, bool defaultValue = false) => m_bools.GetValueOrDefault(hash, defaultValue);
    public void Set(int hash, bool value) => m_bools[hash] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> m_objects = new();
    uint m_nextId;
    public ZDO GetZDO(ZDOID id) => m_objects.GetValueOrDefault(id);
    /// <summary>The game's part, for host/: a new object owned by a session.</summary>
    public ZDO CreateNewZDO(long owner, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(owner, ++m_nextId), m_owner = owner, m_prefab = prefab };
        return m_objects[zdo.m_uid] = zdo;
    }
}

public class ZPackage
{
    readonly MemoryStream m_stream = new();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public void Write(int value) => m_writer.Write(value);
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public int ReadInt() => m_reader.ReadInt32();
    public ZDOID ReadZDOID() => new(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public void SetPos(int pos) => m_stream.Position = pos;
    public int GetPos() => (int)m_stream.Position;
    public int Size() => (int)m_stream.Length;
}

/// <summary>One end of a connection: Invoke runs what the other end registered, with that end as the connection.</summary>
public class ZRpc
{
    ZRpc m_other;
    readonly Dictionary<string, Action<ZRpc, object[]>> m_functions = new();
    public ZRpc(ZRpc other = null)
    {
        if (other == null) return;
        m_other = other;
        other.m_other = this;
    }
    public void Register(string name, Action<ZRpc> f) => m_functions[name] = (rpc, args) => f(rpc);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (rpc, args) => f(rpc, (T)args[0]);
    /// <summary>
    /// This runs the other end's handler synchronously in this process, whereas the game serializes
    /// the call and sends it over its socket.
    /// </summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (m_other != null && m_other.m_functions.TryGetValue(method, out var f)) f(m_other, parameters);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;
    public object m_socket;
    public bool m_ready;
    public ZDOID m_characterID;
    public bool IsReady() => m_ready;
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public ZDOID m_characterID;
    }
    public static ZNet instance;
    public bool m_isServer = true;
    public long m_uid = 1L;
    public readonly List<ZNetPeer> m_peers = new();
    protected void Awake() => instance = this;
    public static long GetUID() => instance ? instance.m_uid : 0L;
    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
    public ZDOID LocalPlayerCharacterID => Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetOtherPublicPlayers(List<PlayerInfo> playerList)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady() && peer.m_characterID != ZDOID.None)
                playerList.Add(new PlayerInfo { m_characterID = peer.m_characterID });
    }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new();
    protected void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new();
    protected void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public Sprite m_icon;
        public Sprite GetIcon() => m_icon;
    }
    public ItemData m_itemData = new();
}

public class RandomFlyingBird : MonoBehaviour
{
    public GameObject m_flyingModel, m_landedModel;
    public bool m_singleModel;
}

public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new();
    public Transform m_eye;
    public string m_name = "";
    public Vector3 m_lookDir = Vector3.forward, m_moveDir;
    public bool m_dead, m_teleporting, m_inCutscene, m_inIntro, m_attached, m_swimming, m_debugFly, m_inAttack;
    protected float m_lastGroundTouch, m_jumpTimer, m_fallTimer, m_maxAirAltitude;
    protected void Awake() => s_characters.Add(this);
    protected void OnDestroy() => s_characters.Remove(this);
    protected void FixedUpdate() => CustomFixedUpdate(Time.deltaTime);
    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool InIntro() => m_inIntro;
    public bool IsAttached() => m_attached;
    public bool IsSwimming() => m_swimming;
    public bool IsDebugFlying() => m_debugFly;
    public bool InAttack() => m_inAttack;
    /// <summary>
    /// Ground contact here is only a height at or below zero, not the game's collision test.
    /// </summary>
    public bool IsOnGround() => transform.position.y <= 0f;
    public Vector3 GetVelocity() => GetComponent<Rigidbody>()?.linearVelocity ?? Vector3.zero;
    public Vector3 GetLookDir() => m_lookDir;
    public CapsuleCollider GetCollider() => GetComponent<CapsuleCollider>();
    public ZDOID GetZDOID() => GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        UpdateGroundContact(dt);
        UpdateMotion(dt);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateGroundContact(float dt)
    {
        m_maxAirAltitude = IsOnGround() ? transform.position.y : Mathf.Max(m_maxAirAltitude, transform.position.y);
        m_fallTimer = IsOnGround() ? 0f : m_fallTimer + dt;
        if (IsOnGround()) m_lastGroundTouch = 0f;
    }
    // A human's own motion is its body's: walking is not played here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMotion(float dt) => m_jumpTimer += dt;
}

public class Player : Character
{
    public static Player m_localPlayer;
    public long m_playerID;
    public bool m_autoRun, m_attack;
    protected bool m_crouchToggled;
    public Dictionary<string, string> m_customData = new();
    public long GetPlayerID() => m_playerID;
    /// <summary>
    /// This always returns true; the game's player refuses input while menus or other UI are open.
    /// </summary>
    bool TakeInput() => true;
    public void Message(MessageHud.MessageType type, string msg)
    {
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_attack = attack;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerAttackInput(float dt) => m_inAttack = m_attack;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt) => go;
}

public class PlayerController : MonoBehaviour
{
    public static float m_takeInputDelay;
    bool m_jumpHeld;
    public static void SetTakeInputDelay(float delay) => m_takeInputDelay = delay;
    bool TakeInput(bool look) => m_takeInputDelay <= 0f;
    protected void FixedUpdate()
    {
        Player player = GetComponent<Player>();
        if (!player || player != Player.m_localPlayer) return;
        bool jump = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");
        // This passes jump only on the step the key goes down and never passes a move direction, a
        // narrower set of controls than the game's controller sends.
        player.SetControls(Vector3.zero, false, false, false, false, false, false, jump && !m_jumpHeld,
            ZInput.GetButton("Crouch"), ZInput.GetButton("Run") || ZInput.GetButton("JoyRun"), false, false);
        m_jumpHeld = jump;
    }
}

public class GuiBar : MonoBehaviour { public RectTransform m_bar; }

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public static bool s_inRadial, s_pieceSelection, s_userHidden;
    public bool m_visible = true;
    public RectTransform m_staminaBar2Root;
    public TMP_Text m_staminaText;
    public GuiBar m_staminaBar2Fast;
    protected void Awake() => instance = this;
    public bool IsVisible() => m_visible;
    public static bool InRadial() => s_inRadial;
    public static bool IsPieceSelectionVisible() => s_pieceSelection;
    public static bool IsUserHidden() => s_userHidden;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_messages = new();
    protected void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text) => m_messages.Add(text);
}

public class EnemyHud : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestShow(Character c, bool isVisible) => isVisible && !c.IsDead();
}

public class Settings : MonoBehaviour
{
    public static Settings instance;
    protected void Awake() => instance = this;
}

public static class InventoryGui { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class StoreGui { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class Minimap { public static bool s_open; public static bool IsOpen() => s_open; }
