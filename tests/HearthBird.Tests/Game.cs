using HearthBird.Host;
using System;
using System.IO;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace HearthBird.Tests;

/// <summary>Starts the host's session with the bird key saved as B, as a player who bound it earlier.</summary>
static class Game
{
    /// <summary>
    /// Builds the session before the saved binding is written, then loads it, so the plugin finds
    /// the binding already stored.
    /// </summary>
    public static Session Start()
    {
        var session = new Session();
        PlatformPrefs.SetString("kbmBinding_HearthBirdToggle", "<Keyboard>/b");
        return session.Load();
    }
    /// <summary>
    /// Holds B for one frame and releases it on the next, so each call is one full press.
    /// </summary>
    public static Session Toggle(this Session session) => session.Run(1, "b").Run(1);
    public static string[] Draws(this Character character) => Session.Draws(character);
    public static T Make<T>(Transform parent = null) where T : Component
    {
        var go = new GameObject(typeof(T).Name, typeof(RectTransform), typeof(T));
        go.transform.SetParent(parent, false);
        return go.GetComponent<T>();
    }
}

/// <summary>What the plugin logs to the console while it lives.</summary>
sealed class Log : IDisposable
{
    readonly TextWriter console = Console.Out;
    readonly StringWriter text = new();
    public Log() => Console.SetOut(text);
    public override string ToString() => text.ToString();
    /// <summary>
    /// Puts back the console captured at construction, so later tests write to it again.
    /// </summary>
    public void Dispose() => Console.SetOut(console);
}
