/*
 * Fixed name tables used by WeaponRandomizer: NonLethal, compared ignoring case, decides which
 * picks must be followed by a lethal one; Themes narrows the pool for SameWeaponPerRound and
 * MixedWeapons; Combos gives the pairs for Combos mode. Theme and combo names must match prefab
 * names exactly. Not every combo pairs with a NonLethal weapon; SawedOff + Keso, for instance,
 * pairs two others.
 */
using System;
using System.Collections.Generic;

namespace JaldaTor.Weapons;

/// <summary>The weapons each WeaponTheme allows. A theme with no weapon ticked falls back to AllWeapons.</summary>
internal static class WeaponSets
{
    /// <summary>Weapons that cannot kill. Every round with one of these in play gets one that can.</summary>
    public static readonly HashSet<string> NonLethal = new(StringComparer.OrdinalIgnoreCase)
    {
        "Taser", "StunMine", "StunGrenade", "Repulsar", "Propeller", "FlashLight"
    };

    /// <summary>
    /// There is no AllWeapons key, so TryGetValue fails for that theme and the whole allowed pool
    /// is used. One name may sit in several themes, like Bayshore in ExplosivesOnly, FastGuns and
    /// OneShotKills, and a name the game lacks never matches.
    /// </summary>
    public static readonly Dictionary<WeaponTheme, string[]> Themes = new()
    {
        [WeaponTheme.ExplosivesOnly] = ["APMine", "Bayshore", "Claymore", "DualLauncher", "GlandGrenade", "HandGrenade", "HK_Caws", "Mortini", "ProximityMine", "RocketLauncher"],
        [WeaponTheme.FastGuns] = ["Bayshore", "DF_Torrent", "GammaGen2", "Keso", "QCW05", "Webley"],
        [WeaponTheme.OneShotKills] = ["Bayshore", "BeamLoad", "BlankState", "DF_GodSword", "DualLauncher", "Elephant", "GlandGrenade", "HandCanon", "HandGrenade", "M2000", "Prophet", "RocketLauncher"],
        [WeaponTheme.MeleeOnly] = ["BaseballBat", "BigFattyBro", "Couperet", "CurvedKnife", "DF_GodSword", "Flamberge", "Impetus", "JahvalMahmaerd", "Katana", "Nizeh", "Stylus"],
        [WeaponTheme.ShotgunsOnly] = ["AAA12", "Havoc", "SawedOff", "Shotgun", "Tromblonj"],
        [WeaponTheme.AutomaticsOnly] = ["AK-K", "AR15", "Bukanee", "Crisis", "Dispenser", "Gamma", "GammaGen2", "GlaiveGun", "Hill_H15", "HK_G11", "Kanye", "Keso", "Kusma", "Mac10", "Minigun", "QCW05", "SMG", "Warden", "Yangtse"],
        [WeaponTheme.DualWield] = ["BeamLoad", "Bender", "Bukanee", "Crisis", "DF_Blister", "DF_Torrent", "GlaiveGun", "Glock", "Gun", "Hill_H15", "Keso", "Mac10", "Phoenix", "Revolver", "SawedOff", "Silenzzio", "SMG", "Webley", "Yangtse"]
    };

    /// <summary>Pairs handed out together in Combos mode, when both are ticked and one-handed.</summary>
    public static readonly (string, string)[] Combos =
    [
        ("SawedOff", "Taser"), ("BaseballBat", "Taser"), ("Hill_H15", "Taser"),
        ("Revolver", "StunGrenade"), ("Phoenix", "StunGrenade"),
        ("Couperet", "StunMine"), ("Claymore", "StunMine"),
        ("DF_Blister", "Repulsar"), ("HandGrenade", "Repulsar"),
        ("Webley", "Propeller"), ("HandGrenade", "Propeller"), ("SawedOff", "Propeller"),
        ("Revolver", "Impetus"),
        ("Glock", "CurvedKnife"), ("Mac10", "Stylus"),
        ("SawedOff", "Keso"), ("Bender", "Bukanee"), ("SMG", "BeamLoad"),
        ("Silenzzio", "ProximityMine"), ("Yangtse", "GlandGrenade")
    ];
}
