/*
 * Checks the plugin's lifecycle. Loading installs 17 hooks and logs it. Destroying the loader
 * undoes the hooks, the HUD text and the player changes. An installed HearthSort older than 0.1.15
 * stops the load, and resetting keys leaves the bird action unbound.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HearthBird.Host;
using System;
using UnityEngine;
using Xunit;

namespace HearthBird.Tests;

public class PluginTests
{
    [Fact]
    public void PluginLoadsWithAllSeventeenHooksAndRemovesThemOnUnload()
    {
        using var log = new Log();
        // A toggle followed by ten runs given "space" leaves HUD text on screen, so the unload has
        // something to undo.
        using var session = Game.Start().Run(1).Toggle().Run(10, "space");
        Assert.Contains("Hearth Bird 0.1.1 loaded; all 17 bird hooks verified.", log.ToString());
        Assert.Equal(17, Session.OwnedHooks());
        Assert.NotEmpty(session.HudTexts());
        // Destroying the loader object is the unload path. Afterwards the hooks and HUD text must
        // be gone, and the player's model, collider radius and gravity must be back to Viking
        // values.
        UnityEngine.Object.Destroy(session.Loader);
        Assert.Equal(0, Session.OwnedHooks());
        Assert.Empty(session.HudTexts());
        Assert.Equal(["Viking"], session.Player.Draws());
        Assert.Equal(.5f, session.Player.GetCollider().radius);
        Assert.True(session.Player.GetComponent<Rigidbody>().useGravity);
    }

    [Fact]
    public void HearthSortOlderThan0115DisablesThePluginBeforeUse()
    {
        // Each pair is a HearthSort version and whether the plugin should load: 0.1.14 must fail
        // with the upgrade message and install no hooks, and 0.1.15 loads normally.
        foreach (var (version, loaded) in new[] { ("0.1.14", false), ("0.1.15", true) })
        {
            using var log = new Log();
            using var session = new Session();
            Chainloader.PluginInfos["lormelor.hearthsort"] = new PluginInfo { Metadata = new BepInPlugin("lormelor.hearthsort", "HearthSort", version) };
            // The binding is set before Load so the toggle press in the same chain reaches the
            // bird code.
            PlatformPrefs.SetString("kbmBinding_HearthBirdToggle", "<Keyboard>/b");
            session.Load().Run(1).Toggle();
            Assert.Equal(loaded, log.ToString().Contains("loaded; all 17 bird hooks verified."));
            Assert.Equal(!loaded, log.ToString().Contains("Hearth Bird disabled before use: System.InvalidOperationException: Upgrade HearthSort to 0.1.15"));
            Assert.Equal(loaded ? 17 : 0, Session.OwnedHooks());
            Assert.Equal(loaded ? "CrowLanded" : "Viking", Assert.Single(session.Player.Draws()));
        }
    }

    [Fact]
    public void ResetKeysBringBackTheBirdActionUnboundAfterTheSavedBindingWasRestoredAtLoad()
    {
        using var session = Game.Start();
        Assert.Equal("<Keyboard>/b", ZInput.instance.GetButtonDef("HearthBirdToggle").m_path);
        // Resetting keyboard buttons clears the bird action's path to empty, while built-in
        // actions such as Jump return to their defaults.
        ZInput.instance.ResetKBMButtons();
        Assert.Equal("", ZInput.instance.GetButtonDef("HearthBirdToggle").m_path);
        Assert.Equal("<Keyboard>/space", ZInput.instance.GetButtonDef("Jump").m_path);
    }
}
