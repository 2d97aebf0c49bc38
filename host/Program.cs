// host/, the start: does BepInEx's and the game's part. Loads HearthBird into a single-player session, then runs
// frames from standard input: each line is an optional frame count (default 1) and the keys held (b, space, shift, ctrl).
using BepInEx;
using HearthBird.Host;
using System;
using System.Linq;
using UnityEngine;

var session = new Session();
// Stored before Load so that the binding is already in the prefs when the plugin comes into being.
PlatformPrefs.SetString("kbmBinding_HearthBirdToggle", "<Keyboard>/b");
session.Load();
int shown = 0;
string draws() => string.Join(", ", Session.Draws(session.Player));
for (string line; (line = Console.ReadLine()) != null;)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // A leading number is the frame count. For example, "30 b space" runs 30 frames holding b and
    // space, and an empty line runs one frame with nothing held.
    int frames = words.Length > 0 && int.TryParse(words[0], out int count) ? count : 1;
    session.Run(frames, words.Where(w => !int.TryParse(w, out _)).ToArray());
    // Only messages added since the previous line are printed; shown counts those printed so far.
    var messages = MessageHud.instance.m_messages.Skip(shown).ToArray();
    shown += messages.Length;
    Console.WriteLine($"time {Time.time:F2}s  height {session.Player.transform.position.y:F2}  draws [{draws()}]" +
        $"  hud [{string.Join(", ", session.HudTexts())}]  messages [{string.Join(" | ", messages)}]");
}
// Quitting the game destroys the plugin's GameObject.
UnityEngine.Object.Destroy(session.Loader);
new ManualLogSource("BepInEx").LogInfo($"Quit: hooks left {Session.OwnedHooks()}; player draws [{draws()}]");
