/*
 * Keeps a flight-energy meter for each local character, keyed by player ID, steps it every tick
 * while the bird form flies, and ends the form when it hits zero. Every public path calls Bind
 * first, so the current meter follows the local player's ID. Save writes the meter into the
 * player's custom data. UpdateHud lazily builds a bar just above the native stamina bar and
 * rebuilds it when the Hud changes, while DestroyHud drops every cached UI reference.
 */
using HearthBird.Core;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HearthBird;

/// <summary>Runtime energy plus one native-style HUD.</summary>
internal sealed class BirdEnergy
{
    /// <summary>
    /// Meters are cached per player ID, so switching back to a character reuses its meter instead
    /// of reading the save again.
    /// </summary>
    private readonly Dictionary<long, FlightEnergy> characters = new();
    private FlightEnergy current;
    private long currentId;
    private Hud hud;
    private RectTransform root, fill;
    private Image fillImage;
    private TextMeshProUGUI label;
    /// <summary>
    /// DestroyHud resets this to -1 so a newly built label gets its text on the next update.
    /// </summary>
    private int displayedEnergy = -1;

    internal bool CanFly { get { Bind(Player.m_localPlayer); return current != null && current.Value > 0d; } }

    private void Bind(Player player)
    {
        if (!player) return;
        long id = player.GetPlayerID();
        // An ID of zero clears the meter, which makes CanFly false and makes Tick, Save and
        // UpdateHud skip their work.
        if (id == 0) { current = null; currentId = 0; return; }
        if (current != null && currentId == id) return;
        // On the first bind for an ID, the meter is loaded from the character's custom data and
        // cached.
        if (!characters.TryGetValue(id, out current)) characters[id] = current = new(FlightEnergy.ReadSave(player.m_customData));
        currentId = id;
    }

    internal void Save(Player player)
    {
        // Only the local player is saved, because Bind tracks just one current meter.
        if (player != Player.m_localPlayer) return;
        Bind(player);
        if (current != null) player.m_customData[FlightEnergy.SaveKey] = current.Save();
    }

    internal void Tick(Player player, float dt)
    {
        Bind(player);
        // The meter does not change while the player is dead, in the intro, in a cutscene or
        // teleporting.
        if (current == null || player.IsDead() || player.InIntro() || player.InCutscene() || player.IsTeleporting()) return;
        BirdForm form = player.GetComponent<BirdForm>();
        bool activeFlight = BirdForm.IsActive(player) && form && form.InFlight;
        // Sprint counts only during active flight.
        current.Step(dt, activeFlight, activeFlight && form.IsSprinting);
        // The form ends only when the player is flying and the value is exactly zero.
        if (!activeFlight || current.Value != 0d) return;
        Plugin.Instance.Birds.StopLocal();
        form.End(true, true);
        Plugin.Instance.Message("Flight energy depleted.");
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
    {
        RectTransform value = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        value.SetParent(parent, false);
        value.anchorMin = value.anchorMax = new(0.5f, 0.5f);
        value.anchoredPosition = position;
        value.sizeDelta = size;
        return value;
    }

    private static Image Panel(RectTransform rect, Color color, Sprite sprite = null)
    {
        Image image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        if (sprite) { image.sprite = sprite; image.type = Image.Type.Sliced; }
        return image;
    }

    internal void UpdateHud()
    {
        Player player = Player.m_localPlayer;
        Bind(player);
        // The bar is rebuilt when Hud.instance is replaced or the stamina bar moves to a different
        // parent.
        if (hud != Hud.instance || (root && (!hud || !hud.m_staminaBar2Root || root.parent != hud.m_staminaBar2Root.parent)))
            DestroyHud();
        if (!player || current == null || !Hud.instance || !Hud.instance.m_staminaBar2Root || !Hud.instance.m_staminaText)
        {
            if (root) root.gameObject.SetActive(false);
            return;
        }
        if (!root)
        {
            hud = Hud.instance;
            RectTransform stamina = hud.m_staminaBar2Root;
            root = Rect("HearthBird Flight Energy", stamina.parent, Vector2.zero, new Vector2(208f, 24f));
            root.anchorMin = stamina.anchorMin;
            root.anchorMax = stamina.anchorMax;
            root.pivot = stamina.pivot;
            root.localScale = stamina.localScale;
            Panel(root, new Color(.05f, .07f, .09f, .9f));
            RectTransform track = Rect("Track", root, Vector2.zero, new Vector2(200f, 16f));
            Panel(track, new Color(.13f, .2f, .24f, .95f));
            // With a left pivot at x = -100, the fill starts at the left edge of the 200-wide
            // centred track and grows rightward as its width changes.
            fill = Rect("Energy", track, new Vector2(-100f, 0f), new Vector2(200f, 16f));
            fill.pivot = new(0f, 0.5f);
            Image stock = hud.m_staminaBar2Fast.m_bar.GetComponent<Image>();
            fillImage = Panel(fill, Color.cyan, stock ? stock.sprite : null);
            label = Rect("Label", root, Vector2.zero, new Vector2(204f, 24f)).gameObject.AddComponent<TextMeshProUGUI>();
            label.font = hud.m_staminaText.font;
            label.fontSharedMaterial = hud.m_staminaText.fontSharedMaterial;
            label.fontSize = 16f;
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;
            label.color = Color.white;
        }
        // The bar sits 38 units above the stamina bar and follows its position and scale.
        root.anchoredPosition = hud.m_staminaBar2Root.anchoredPosition + new Vector2(0f, 38f);
        root.localScale = hud.m_staminaBar2Root.localScale;
        // The bar is hidden at full energy.
        root.gameObject.SetActive(BirdForm.IsActive(player) && current.Value < FlightEnergy.Maximum && !player.IsDead() && !player.InIntro() && hud.IsVisible() && !Hud.IsUserHidden());
        // For example, a value at half of Maximum gives a fraction of 0.5, so the fill is 100
        // wide; a fraction of 0.2 or less turns it orange.
        float fraction = (float)(current.Value / FlightEnergy.Maximum);
        fill.sizeDelta = new(200f * fraction, 16f);
        fillImage.color = fraction <= 0.2f ? new Color(.94f, .48f, .22f) : new Color(.35f, .8f, .88f);
        int whole = Mathf.FloorToInt((float)current.Value);
        // The label string is rebuilt only when the floored value changes.
        if (whole != displayedEnergy) { displayedEnergy = whole; label.text = whole + "%"; }
    }

    internal void DestroyHud()
    {
        if (root) Object.Destroy(root.gameObject);
        // Clearing the fields lets the next UpdateHud rebuild everything from scratch.
        root = fill = null; label = null; fillImage = null; hud = null; displayedEnergy = -1;
    }
}
