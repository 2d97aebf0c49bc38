/*
 * BepInEx entry point that creates the bird network, energy and binding objects, applies all
 * Harmony patches, and checks that every one attached. Any failure during startup, including an
 * older HearthSort, unpatches everything and sets stopped, which makes Update and LateUpdate do
 * nothing. Once running, Update drives the network and bindings, LateUpdate the energy HUD, and
 * OnDestroy ends every bird form and removes the patches.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Valheim.UI;

namespace HearthBird
{
    [BepInPlugin(Guid, "Hearth Bird", Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("lormelor.hearthsort", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lormelor.hearthbird";
        public const string Version = "0.1.1";
        internal static Plugin Instance;
        internal BirdNetwork Birds;
        internal BirdEnergy Energy;
        private BirdBindings bindings;
        private Harmony patches;
        private bool stopped;

        private void Awake()
        {
            Instance = this;
            Birds = new BirdNetwork();
            Energy = new BirdEnergy();
            bindings = new BirdBindings();
            try
            {
                // The HearthSort version is checked before patching, so an incompatible install
                // never has hooks applied.
                if (Chainloader.PluginInfos.TryGetValue("lormelor.hearthsort", out PluginInfo hearthSort) &&
                    hearthSort.Metadata.Version < new System.Version(0, 1, 15))
                    throw new InvalidOperationException("Upgrade HearthSort to 0.1.15 or remove the older combined mod before enabling HearthBird.");
                patches = new Harmony(Guid);
                patches.PatchAll(typeof(BirdPatches).Assembly);
                VerifyPatches();
                BirdBindings.Register(ZInput.instance, true);
                // This log line and VerifyPatches both use the count 17, matching the number of
                // patch methods in BirdPatches.
                Logger.LogInfo("Hearth Bird " + Version + " loaded; all 17 bird hooks verified.");
            }
            catch (Exception e)
            {
                stopped = true;
                patches?.UnpatchAll(Guid);
                Logger.LogError("Hearth Bird disabled before use: " + e);
            }
        }
        private static void VerifyPatches()
        {
            int verified = 0;
            foreach (MethodInfo patch in typeof(BirdPatches)
                .GetMethods(BindingFlags.NonPublic | BindingFlags.Static))
            {
                // Methods without a HarmonyPatch attribute are skipped; the target comes from the
                // attribute's type and method name.
                if (!(Attribute.GetCustomAttribute(patch, typeof(HarmonyPatch)) is HarmonyPatch descriptor)) continue;
                MethodInfo original = AccessTools.Method(descriptor.info.declaringType, descriptor.info.methodName);
                Patches current = Harmony.GetPatchInfo(original);
                // A method marked HarmonyPrefix is looked for among the target's prefixes,
                // anything else among its postfixes, and it must be owned by this plugin's Guid.
                var owned = Attribute.IsDefined(patch, typeof(HarmonyPrefix))
                    ? current?.Prefixes : current?.Postfixes;
                if (owned == null || !owned.Any(p => p.owner == Guid && p.PatchMethod == patch))
                    throw new InvalidOperationException("Required bird hook did not attach: " + original);
                verified++;
            }
            if (verified != 17) throw new InvalidOperationException("Unexpected Hearth Bird hook count: " + verified);
        }
        private void Update()
        {
            if (stopped) return;
            // Exceptions are logged and swallowed, so one failing frame does not stop later
            // frames.
            try { Birds.Update(); bindings.Update(); }
            catch (Exception e) { Logger.LogError(e); }
        }
        private void LateUpdate()
        {
            if (stopped) return;
            try { Energy.UpdateHud(); }
            catch (Exception e) { Energy.DestroyHud(); Logger.LogError(e); }
        }
        private void OnDestroy()
        {
            Energy?.DestroyHud();
            // Every character's BirdForm is ended before unpatching, so no character stays in bird
            // form after the hooks are removed.
            foreach (Character c in Character.GetAllCharacters())
                if (c) c.GetComponent<BirdForm>()?.End(false, true);
            patches?.UnpatchAll(Guid); Instance = null;
        }
        internal void Error(string message, Exception e) { Logger.LogWarning(message + ": " + e.Message); }
        internal void Message(string message) { if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message); }
    }
}
