/*
 * Tests of the two native menus the mod extends. The radial menu is tested by rebuilding a fake
 * radial's elements and choosing the added entry; the keyboard settings page is built by Page as a
 * grid of key rows, then set up twice or in broken shapes.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Valheim.UI;
using Xunit;

namespace HearthBird.Tests;

public class MenuTests
{
    sealed class OtherConfig : IRadialConfig
    {
        public string LocalizedName => "Other";
        public Sprite Sprite => null;
        public void InitRadialConfig(RadialBase radial) { }
    }

    [Fact]
    public void RadialOffersBirdFormWithTheFeathersIconAndClosesInstantlyAfterChoosingIt()
    {
        using var session = Game.Start();
        var radial = Game.Make<RadialBase>();
        radial.CurrentConfig = new ValheimRadialConfig();
        // Open passes a group element plus, if asked, an empty slot, and returns the list as the
        // radial left it.
        List<RadialMenuElement> Open(bool empty)
        {
            var elements = new List<RadialMenuElement> { Game.Make<GroupElement>() };
            if (empty) elements.Add(Game.Make<EmptyElement>());
            radial.ConstructRadial(elements);
            return elements;
        }
        // Before the session has stepped, the empty slot stays; after one step it becomes the bird
        // entry.
        Assert.IsType<EmptyElement>(Open(true)[1]);
        session.Run(1);
        var entry = Assert.IsType<GroupElement>(Open(true)[1]);
        Assert.Equal(("Bird form", "Feathers icon"), (entry.m_name, entry.m_icon.name));
        // Choosing the entry must ask for the menu to close, and the Close(false) that follows is
        // made instant; one step later the player is a crow.
        Assert.True(entry.Interact() && entry.CloseOnInteract());
        radial.Close(false);
        Assert.True(radial.m_closedInstantly);
        Assert.Equal(["CrowLanded"], session.Run(1).Player.Draws());

        // In crow form the entry reads Return to Viking and is added even without an empty slot;
        // another radial config gets no entry.
        Assert.Equal("Return to Viking", Assert.IsType<GroupElement>(Open(false)[1]).m_name);
        radial.CurrentConfig = new OtherConfig();
        Assert.IsType<EmptyElement>(Open(true)[1]);
    }

    /// <summary>A keyboard settings page with a grid of key rows, each a label and a button.</summary>
    static KeyboardMouseSettings Page(int rows, int columns)
    {
        var page = Game.Make<KeyboardMouseSettings>();
        var grid = Game.Make<GridLayoutGroup>(page.transform);
        grid.cellSize = new Vector2(300f, 40f);
        grid.spacing = new Vector2(10f, 10f);
        grid.padding.top = 5;
        ((RectTransform)grid.transform).sizeDelta = new Vector2(620f, rows * 50f);
        var buttons = new List<Button>();
        for (int i = 0; i < rows * columns; i++)
        {
            var row = Game.Make<LayoutElement>(grid.transform).GetComponent<RectTransform>();
            Game.Make<TextMeshProUGUI>(row).text = "Key " + i;
            buttons.Add(Game.Make<Button>(row));
            Game.Make<TextMeshProUGUI>(buttons[i].transform);
            page.m_keys.Add(new KeySetting { m_keyName = "Key" + i, m_keyTransform = row });
        }
        (page.m_keyRows, page.m_keyCols, page.m_bottomLeftKeyButton, page.m_bottomRightKeyButton) = (rows, columns, buttons[rows - 1], buttons[^1]);
        return page;
    }

    [Fact]
    public void KeyboardSettingsGetOneBirdRowBelowTheGridLinkedToTheBottomKeys()
    {
        using var session = Game.Start();
        var page = Page(3, 2);
        Button left = page.m_bottomLeftKeyButton, right = page.m_bottomRightKeyButton;
        page.SetupKeys();
        // Setting up twice must add only one row: six keys plus the bird row make 7.
        page.SetupKeys();
        Assert.Equal(7, page.m_keys.Count);
        KeySetting bird = page.m_keys[6];
        Assert.Equal("HearthBirdToggle", bird.m_keyName);
        Button button = bird.m_keyTransform.GetComponentInChildren<Button>();
        Assert.Equal("Bird form — HearthBird", bird.m_keyTransform.GetComponentsInChildren<TMP_Text>()[0].text);
        Assert.NotSame(left.onClick, button.onClick);
        Assert.True(bird.m_keyTransform.GetComponent<LayoutElement>().ignoreLayout);
        Assert.Equal(6, bird.m_keyTransform.GetSiblingIndex());
        // The row sits below the 5-unit top padding and three 50-unit rows, then 20 lower, at
        // -175.
        Assert.Equal(-5f - 3 * 50f - 20f, bird.m_keyTransform.anchoredPosition.y);
        var grid = bird.m_keyTransform.parent.GetComponent<GridLayoutGroup>();
        Assert.Equal((GridLayoutGroup.Constraint.FixedRowCount, 3), (grid.constraint, grid.constraintCount));
        // The grid grows by one 50-unit row, from 150 to 200, and is set to a fixed count of three
        // rows.
        Assert.Equal(200f, ((RectTransform)grid.transform).rect.height);
        // The bird button becomes the new bottom-left key: it goes up to the old bottom-left and
        // right to the bottom-right, and the old bottom-left goes down to it.
        Assert.Same(button, page.m_bottomLeftKeyButton);
        Assert.Equal(Navigation.Mode.Explicit, button.navigation.mode);
        Assert.Equal((left, right, null, null), (button.navigation.selectOnUp, button.navigation.selectOnRight, button.navigation.selectOnDown, button.navigation.selectOnLeft));
        Assert.Same(button, left.navigation.selectOnDown);
    }

    [Fact]
    public void KeyboardSettingsAddNoRowToAGridOfSeveralParentsOrToARowWithoutButtonOrLabel()
    {
        // The log starts before the session, so it catches what the plugin writes.
        using var log = new Log();
        using var session = Game.Start();
        var split = Page(2, 2);
        // Moving one row out of the grid gives one refusal and removing every button gives the
        // other; neither page gets a row.
        split.m_keys[3].m_keyTransform.SetParent(split.transform);
        var bare = Page(2, 2);
        foreach (var key in bare.m_keys) Object.Destroy(key.m_keyTransform.GetComponentInChildren<Button>().gameObject);
        foreach (var page in new[] { split, bare })
        {
            page.SetupKeys();
            Assert.Equal(4, page.m_keys.Count);
            Assert.DoesNotContain(page.GetComponentsInChildren<RectTransform>(true), row => row.name == "HearthBird Binding");
        }
        Assert.Contains("Native bird binding row unavailable: Keyboard binding grid changed.", log.ToString());
        Assert.Contains("Native bird binding row unavailable: Native key row template changed.", log.ToString());
    }
}
