// The game's and BepInEx's part: a single-player session on the stand-ins, with HearthBird loaded into it as BepInEx does.
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

namespace HearthBird.Host;

/// <summary>
/// The constructor clears what earlier sessions left and builds the world and a local player. Load
/// adds the plugin afterwards, so everything built here already exists when the plugin's Awake, if
/// it has one, runs. Run then drives the frames.
/// </summary>
public sealed class Session : IDisposable
{
    public readonly ZNet Net;
    public readonly Hud Hud;
    public readonly Player Player;
    public GameObject Loader { get; private set; }

    public Session()
    {
        // Engine.Reset destroys every live root GameObject, which calls OnDestroy on their
        // components, and sets the clocks back to 0. The static flags on the next lines belong to
        // no GameObject, so they are cleared by hand.
        Engine.Reset();
        Chainloader.PluginInfos.Clear();
        PlatformPrefs.m_prefs.Clear();
        ZInput.ToggleRun = ZInput.s_IsRebindActive = Hud.s_inRadial = Hud.s_pieceSelection = Hud.s_userHidden = false;
        InventoryGui.s_visible = StoreGui.s_visible = Minimap.s_open = false;
        PlayerController.m_takeInputDelay = 0f;
        // A fresh ZInput replaces any instance left by an earlier session. Run refills its m_held
        // collection on each call.
        ZInput.instance = new ZInput();
        ZDOMan.instance = new ZDOMan();
        // Adding components here runs each one's Awake at once, in the listed order.
        var game = new GameObject("_GameMain", typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(MessageHud));
        Net = game.GetComponent<ZNet>();
        // The crow's two child models differ: the flying one also gets a CapsuleCollider and an
        // AudioSource.
        var crow = Prefab("Crow", typeof(RandomFlyingBird));
        var bird = crow.GetComponent<RandomFlyingBird>();
        bird.m_flyingModel = Model("CrowFlying", crow.transform, typeof(Renderer), typeof(Animator), typeof(CapsuleCollider), typeof(AudioSource));
        bird.m_landedModel = Model("CrowLanded", crow.transform, typeof(Renderer), typeof(Animator));
        // includeInactive must be true here. The crow prefab is inactive, so without it the search
        // returns no animators at all.
        foreach (var animator in crow.GetComponentsInChildren<Animator>(true))
            animator.parameters = new[] { "flying", "flapping" }.Select(n => new AnimatorControllerParameter { name = n, type = AnimatorControllerParameterType.Bool }).ToArray();
        // Adding a ParticleSystem also adds a ParticleSystemRenderer, so the next line finds a
        // renderer to give a material.
        var vfx = Prefab("vfx_raven_despawn", typeof(ParticleSystem));
        vfx.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material();
        // Both prefabs go into ZNetScene's m_prefabs list. The Feathers item goes into ObjectDB's
        // m_items below, with an icon sprite on its item data.
        game.GetComponent<ZNetScene>().m_prefabs.AddRange([crow, vfx]);
        var feathers = Prefab("Feathers", typeof(ItemDrop));
        feathers.GetComponent<ItemDrop>().m_itemData.m_icon = new Sprite { name = "Feathers icon" };
        game.GetComponent<ObjectDB>().m_items.Add(feathers);
        RadialData.SO = new RadialData { GroupElement = Prefab("GroupElement", typeof(GroupElement)).GetComponent<GroupElement>() };
        // The tree built here is Hud, then Stamina, then StaminaBar2, which holds StaminaText and
        // Fast; Fast holds Bar, which has an Image. HudTexts later reads the non-empty text of
        // each TMP_Text under Hud.
        Hud = new GameObject("Hud", typeof(RectTransform), typeof(Hud)).GetComponent<Hud>();
        Hud.m_staminaBar2Root = Rect("StaminaBar2", Rect("Stamina", Hud.transform));
        Hud.m_staminaText = Rect("StaminaText", Hud.m_staminaBar2Root).gameObject.AddComponent<TextMeshProUGUI>();
        Hud.m_staminaBar2Fast = Rect("Fast", Hud.m_staminaBar2Root).gameObject.AddComponent<GuiBar>();
        Hud.m_staminaBar2Fast.m_bar = Rect("Bar", Hud.m_staminaBar2Fast.transform);
        Hud.m_staminaBar2Fast.m_bar.gameObject.AddComponent<Image>().sprite = new Sprite();
        // The player is owned by the net's m_uid and has id 1001. It becomes both
        // Player.m_localPlayer and this session's Player.
        Player.m_localPlayer = Player = Spawn(Net.m_uid, 1001L);
    }

    /// <summary>
    /// A prefab starts inactive, so the frame loop calls no FixedUpdate, Update or LateUpdate on it
    /// or on its children.
    /// </summary>
    static GameObject Prefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name, components);
        prefab.SetActive(false);
        return prefab;
    }

    /// <summary>
    /// The model is parented with worldPositionStays false, so it keeps a zero local position under
    /// its parent and stays active.
    /// </summary>
    static GameObject Model(string name, Transform parent, params Type[] components)
    {
        var model = new GameObject(name, components);
        model.transform.SetParent(parent, false);
        return model;
    }

    static RectTransform Rect(string name, Transform parent) => Model(name, parent, typeof(RectTransform)).GetComponent<RectTransform>();

    /// <summary>A player's character, owned by the session <paramref name="owner"/>, made from the "Player" prefab.</summary>
    public Player Spawn(long owner, long playerId)
    {
        // Each component's Awake runs as it is added, so Player's Awake runs last. At that point
        // the Rigidbody, collider, ZNetView and PlayerController exist, but m_zdo and the fields
        // below are not yet set.
        var go = new GameObject("Player", typeof(Rigidbody), typeof(CapsuleCollider), typeof(ZNetView), typeof(PlayerController), typeof(Player));
        go.GetComponent<ZNetView>().m_zdo = ZDOMan.instance.CreateNewZDO(owner, "Player".GetStableHashCode());
        go.GetComponent<CapsuleCollider>().center = Vector3.up;
        var player = go.GetComponent<Player>();
        player.m_playerID = playerId;
        player.m_name = "Viking " + playerId;
        // The eye is an empty child 1.6 above the player's origin. Viking, below, is the only
        // child with a Renderer, so Draws lists that name while it draws.
        player.m_eye = Model("Eye", go.transform).transform;
        player.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        Model("Viking", go.transform, typeof(Renderer), typeof(Light));
        return player;
    }

    /// <summary>Loads the plugin as BepInEx does: its PluginInfo into the table, then the plugin on a new GameObject.</summary>
    public Session Load()
    {
        // Plugin must carry a BepInPlugin attribute. Its GUID keys the table, so a second Load
        // replaces the entry rather than adding one.
        var metadata = typeof(Plugin).GetCustomAttribute<BepInPlugin>();
        Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
        // Plugin's Awake runs inside this constructor, before any frame. The GameObject is active,
        // so every later frame calls the plugin's updates.
        Loader = new GameObject("BepInEx_Manager", typeof(Plugin));
        return this;
    }

    /// <summary>Runs frames with these keys held (b, space, shift, ctrl).</summary>
    public Session Run(int frames, params string[] keys)
    {
        // The held set is replaced, not added to, so keys last only for this call's frames. Each
        // name gets the "<Keyboard>/" prefix to match binding paths such as "<Keyboard>/b".
        ZInput.instance.m_held.Clear();
        foreach (string key in keys) ZInput.instance.m_held.Add("<Keyboard>/" + key);
        // A count of 0 or less runs no frame.
        for (int i = 0; i < frames; i++) Engine.Frame();
        return this;
    }

    /// <summary>The names of a character's renderers that draw.</summary>
    public static string[] Draws(Character character) =>
        character.GetComponentsInChildren<Renderer>().Where(r => !r.forceRenderingOff).Select(r => r.name).ToArray();

    /// <summary>The Harmony patches that the plugin owns now.</summary>
    public static int OwnedHooks() => Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
        .Sum(info => info.Prefixes.Concat(info.Postfixes).Count(patch => patch.owner == Plugin.Guid));

    /// <summary>The HUD's texts that are shown.</summary>
    public string[] HudTexts() => Hud.GetComponentsInChildren<TMP_Text>().Select(t => t.text).Where(t => t != "").ToArray();

    /// <summary>
    /// Dispose only resets the engine. The static flags and tables are cleared by the next
    /// session's constructor.
    /// </summary>
    public void Dispose() => Engine.Reset();
}
