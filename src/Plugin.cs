/*
 * Entry point of the mod. On load it keeps the logger, hands the config file to the settings
 * window, the weapon randomiser, the win rules, the map modifiers and the extra player slots, and
 * then applies the Harmony patch classes found in this assembly.
 */
using BepInEx;
using BepInEx.Logging;
using JaldaTor.Modifiers;
using JaldaTor.Players;
using JaldaTor.Rules;
using JaldaTor.UI;
using JaldaTor.Weapons;
using HarmonyLib;
using System;
using System.Reflection;

namespace JaldaTor;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "jaldator";
    public const string Name = "JaldaTor";
    public const string Version = "0.5.1";
    internal static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        SettingsWindow.Create(Config);
        WeaponRandomizer.Init(Config);
        WinRules.Init(Config);
        MapModifiers.Init(Config);
        MorePlayers.Init(Config);

        var harmony = new Harmony(Guid);
        // Each class is patched on its own, so a patch whose target no longer matches only logs an
        // error and the other classes still apply.
        foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
        {
            try { harmony.CreateClassProcessor(type).Patch(); }
            catch (Exception e) { Log.LogError($"Could not apply {type.FullName}. The game may have updated.\n{e}"); }
        }

        Log.LogInfo($"JaldaTor {Version} loaded.");
    }
}
