/*
 * Registers a HearthBirdToggle button with ZInput, polls it each frame to request a bird toggle
 * only during gameplay, and adds a matching row to the keyboard settings grid. Register creates
 * the button definition once and can reapply the saved binding. AddSettingsRow clones the first
 * key row, places it below the grid and stores the previous bottom buttons in a BirdBindingRow
 * component. FinishSettingsRow reads that component to wire controller navigation, so it must run
 * after AddSettingsRow.
 */
using HarmonyLib;
using System;

namespace HearthBird;

/// <summary>Native input and keyboard-settings extension.</summary>
internal sealed class BirdBindings
{
    internal const string ActionName = "HearthBirdToggle";
    internal const string BindingSaveKey = "kbmBinding_HearthBirdToggle";
    /// <summary>
    /// Bound by reflection to the seven-argument ZInput.AddButton overload, so the ZInput instance
    /// is passed as the first argument.
    /// </summary>
    private static readonly System.Action<ZInput, string, string, bool, bool, bool, float, float>
        AddButton = AccessTools.MethodDelegate<System.Action<ZInput, string, string, bool, bool, bool, float, float>>(
            AccessTools.Method(typeof(ZInput), "AddButton",
                [typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(float), typeof(float)]));
    private static readonly Func<Player, bool> TakeInput =
        AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
    private HearthBird.Core.BirdToggleInput input;

    internal static void Register(ZInput controls, bool restoreSaved)
    {
        // Returning when the definition already exists makes repeated calls add no duplicate
        // button.
        if (controls == null || controls.GetButtonDef(ActionName) != null) return;
        AddButton(controls, ActionName, string.Empty, false, true, true, 0f, 0f);
        // The saved binding is applied only when the caller asks for it and the preference key
        // exists.
        if (!restoreSaved || !PlatformPrefs.HasKey(BindingSaveKey)) return;
        controls.GetButtonDef(ActionName)?.Rebind(PlatformPrefs.GetString(BindingSaveKey, ""));
    }

    internal void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player || ZInput.instance == null)
        {
            // Without a local player or input system, the toggle input is still updated, with
            // nothing held and gameplay false.
            input.Update(false, false);
            return;
        }
        // Gameplay means the HUD is up, no settings or rebinding screen, radial or build menu is
        // open, the player accepts input and birds are usable.
        bool gameplay = player && Hud.instance && !Settings.instance && !ZInput.s_IsRebindActive
            && !Hud.InRadial() && !Hud.IsPieceSelectionVisible() && TakeInput(player)
            && Plugin.Instance.Birds.CanUse;
        // A toggle is requested only when the toggle input's Update reports true for the current
        // held state and gameplay flag.
        if (input.Update(ZInput.GetButton(ActionName), gameplay)) Plugin.Instance.Birds.RequestToggle();
    }

    internal static void AddSettingsRow(System.Collections.Generic.List<Valheim.SettingsGui.KeySetting> keys,
        int rows, int columns, ref UnityEngine.UI.Button bottomLeft, ref UnityEngine.UI.Button bottomRight)
    {
        // An empty list or an existing row for this action leaves everything unchanged.
        if (keys == null || keys.Count == 0 || System.Linq.Enumerable.Any(keys, key => key.m_keyName == ActionName)) return;
        UnityEngine.RectTransform template = keys[0].m_keyTransform;
        UnityEngine.UI.GridLayoutGroup grid = template
            ? template.parent.GetComponent<UnityEngine.UI.GridLayoutGroup>() : null;
        // Every existing row must share the template's parent grid; otherwise an error is logged
        // and nothing is added.
        if (grid == null || columns <= 0 || rows <= 0 || System.Linq.Enumerable.Any(keys,
            key => key.m_keyTransform == null || key.m_keyTransform.parent != template.parent))
        {
            Plugin.Instance.Error("Native bird binding row unavailable",
                new System.InvalidOperationException("Keyboard binding grid changed."));
            return;
        }
        UnityEngine.RectTransform row = UnityEngine.Object.Instantiate(template, template.parent);
        row.name = "HearthBird Binding";
        UnityEngine.UI.Button button = row.GetComponentInChildren<UnityEngine.UI.Button>(true);
        // The label is the first text outside the button, so the button's own key caption is not
        // overwritten.
        TMPro.TMP_Text text = System.Linq.Enumerable.FirstOrDefault(row.GetComponentsInChildren<TMPro.TMP_Text>(true),
            item => button != null && !item.transform.IsChildOf(button.transform));
        if (button == null || text == null)
        {
            UnityEngine.Object.Destroy(row.gameObject);
            Plugin.Instance.Error("Native bird binding row unavailable",
                new System.InvalidOperationException("Native key row template changed."));
            return;
        }
        text.text = "Bird form — HearthBird";
        // Reset the cloned binding action; Valheim still owns, validates, saves, and restores the key.
        button.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
        row.SetSiblingIndex(keys[keys.Count - 1].m_keyTransform.GetSiblingIndex() + 1);
        BirdBindingRow hook = row.gameObject.AddComponent<BirdBindingRow>();
        // The incoming bottom buttons are kept before bottomLeft is replaced at the end, for
        // FinishSettingsRow.
        hook.previousLeft = bottomLeft;
        hook.previousRight = bottomRight;
        keys.Add(new Valheim.SettingsGui.KeySetting
        {
            m_keyName = ActionName, m_keyTransform = row,
            m_blockedButtons = System.Array.Empty<UnityEngine.KeyCode>()
        });
        // Take the row out of the grid layout; it is placed by hand below the last grid row.
        (row.GetComponent<UnityEngine.UI.LayoutElement>() ?? row.gameObject.AddComponent<UnityEngine.UI.LayoutElement>()).ignoreLayout = true;
        // FixedRowCount keeps the native rows at the given count per column, so the hand-placed
        // row below them stays clear.
        grid.constraint = UnityEngine.UI.GridLayoutGroup.Constraint.FixedRowCount;
        grid.constraintCount = rows;
        row.anchorMin = row.anchorMax = UnityEngine.Vector2.up;
        row.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
        row.sizeDelta = grid.cellSize;
        // With top padding 10, cell height 40, spacing 5 and 3 rows, y is -10 - 135 - 20 = -165,
        // the centre of a fourth row in the first column.
        row.anchoredPosition = new UnityEngine.Vector2(
            grid.padding.left + grid.cellSize.x * 0.5f,
            -grid.padding.top - rows * (grid.cellSize.y + grid.spacing.y) - grid.cellSize.y * 0.5f);
        UnityEngine.RectTransform gridRect = (UnityEngine.RectTransform)grid.transform;
        // With those numbers plus bottom padding 10, needed is 10 + 10 + 160 + 15 = 195; Max keeps
        // whichever is larger of this and the current height plus one row.
        float needed = grid.padding.top + grid.padding.bottom + (rows + 1) * grid.cellSize.y + rows * grid.spacing.y;
        // Grow the grid's height to make room for the extra row.
        gridRect.SetSizeWithCurrentAnchors(UnityEngine.RectTransform.Axis.Vertical,
            UnityEngine.Mathf.Max(gridRect.rect.height + grid.cellSize.y + grid.spacing.y, needed));
        // The caller now sees the new button as the bottom-left one.
        bottomLeft = button;
    }

    internal static void FinishSettingsRow(System.Collections.Generic.List<Valheim.SettingsGui.KeySetting> keys)
    {
        Valheim.SettingsGui.KeySetting setting = keys == null ? null : System.Linq.Enumerable.FirstOrDefault(keys, item => item.m_keyName == ActionName);
        BirdBindingRow hook = setting != null ? setting.m_keyTransform.GetComponent<BirdBindingRow>() : null;
        // Does nothing unless AddSettingsRow added the row and its BirdBindingRow.
        if (!hook) return;
        UnityEngine.UI.Button button = setting.m_keyTransform.GetComponentInChildren<UnityEngine.UI.Button>(true);
        UnityEngine.UI.Navigation navigation = button.navigation;
        // The row sits below the native grid, so connect only its free-standing edges.
        navigation.mode = UnityEngine.UI.Navigation.Mode.Explicit;
        navigation.selectOnUp = hook.previousLeft;
        navigation.selectOnRight = hook.previousRight;
        navigation.selectOnDown = navigation.selectOnLeft = null;
        button.navigation = navigation;
        // Only the previous left button's down link points here; the right button's navigation is
        // left as it was.
        if (hook.previousLeft != null)
        {
            navigation = hook.previousLeft.navigation;
            navigation.selectOnDown = button;
            hook.previousLeft.navigation = navigation;
        }
    }
}

/// <summary>Marks the added binding row and holds its navigation neighbours.</summary>
internal sealed class BirdBindingRow : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Set by AddSettingsRow and read by FinishSettingsRow to link navigation up and right.
    /// </summary>
    internal UnityEngine.UI.Button previousLeft, previousRight;
}
