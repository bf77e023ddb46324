/*
 * Applies the two win-by-two rules on the host through Harmony patches on the game's scoring,
 * round and scene methods, each rule switched by its own config entry. After every point,
 * SetTarget raises the synced round goal while no team leads by two rounds, keeping the host's
 * chosen goal in _goal until no raise is needed. The round rule turns a round win the game reports
 * back into a non-win until a team leads by two takes. At round start the host announces match
 * point. The chosen goal is put back when a game starts, ends or is left, and a round amount the
 * host sets replaces it.
 */
using System.Linq;
using BepInEx.Configuration;
using FishNet;
using HarmonyLib;
using UnityEngine;

namespace JaldaTor.Rules;

/// <summary>
/// Win by two, which the game never had. A round only ends when a team leads by two
/// takes, and the match only ends in the same way: the match goal is raised for as
/// long as there is no lead of two rounds yet.
///
/// Each can be on its own.
/// </summary>
internal static class WinRules
{
    private static ConfigEntry<bool> _match;
    private static ConfigEntry<bool> _round;

    // The goal the host chose, while a raised one is in place
    private static int? _goal;

    public static bool Active => _match.Value || _round.Value;

    /// <summary>
    /// Must run before any patched method, since every patch reads these entries.
    /// </summary>
    public static void Init(ConfigFile config)
    {
        _match = config.Bind("Win Rules", "MatchWinByTwo", false,
            "The match only ends when a player or team has won enough rounds and leads by two rounds.");
        _round = config.Bind("Win Rules", "RoundWinByTwo", false,
            "A round only ends when a player or team has won enough takes and leads by two takes.");
    }

    // --- The match target ---------------------------------------------------------

    /// <summary>
    /// The goal stays raised until a score asks for it, so the round at the match point
    /// can only end on a lead. Someone already two ahead finds the real goal waiting.
    /// </summary>
    private static void SetTarget()
    {
        var motor = SceneMotor.Instance;
        // Only the host changes the goal; clients return at once.
        if (!InstanceFinder.IsServer || motor == null) return;
        // With the rule off and nothing raised, there is nothing to raise or give back.
        if (!_match.Value && !_goal.HasValue) return;

        // While raised, the base is the host's goal in _goal, not the raised roundAmount, so
        // raises never stack.
        var chosen = _goal ?? motor.roundAmount;
        // With a chosen goal of 5, a 4–4 score gives a target of 6 and _goal keeps 5, and 5–5
        // gives 7. A 5–3 score drops the target back to 5 and clears _goal. Turning the rule off
        // while raised also gives the chosen goal back.
        var target = _match.Value
            ? WinByTwo.Target(chosen, GameManager.Instance.GetConnectedTeams().Select(ScoreManager.Instance.GetPoints))
            : chosen;
        _goal = target == chosen ? null : chosen;

        // Written only when the target differs, so a point that changes nothing does not sync
        // again.
        if (target != motor.roundAmount)
        {
            motor.sync___set_value_roundAmount(target, true);
            Plugin.Log.LogInfo("First to " + chosen + ", win by two: now first to " + target);
        }
    }

    /// <summary>Gives the real goal back once the match is over, so whatever comes next is not played out to the higher one.</summary>
    private static void Restore()
    {
        // _goal is cleared even on a client or without a motor; only the host writes the value
        // back.
        if (_goal.HasValue && InstanceFinder.IsServer && SceneMotor.Instance != null)
            SceneMotor.Instance.sync___set_value_roundAmount(_goal.Value, true);
        _goal = null;
    }

    [HarmonyPatch(typeof(ScoreManager), nameof(ScoreManager.AddPoints))]
    private static class MatchPatch
    {
        /// <summary>
        /// Runs after each point the game adds, so the target follows the score.
        /// </summary>
        private static void Postfix() => SetTarget();
    }

    // --- Round point win rule -----------------------------------------------------

    /// <summary>
    /// A round the game would end is held open while no team leads by two takes.
    /// Only ever made false.
    /// </summary>
    [HarmonyPatch(typeof(ScoreManager), nameof(ScoreManager.CheckForRoundWin))]
    private static class RoundPatch
    {
        private static void Postfix(ScoreManager __instance, ref bool __result)
        {
            // Only a round the game already counts as won is looked at, so this can hold a round
            // open but never end one.
            if (!__result || !_round.Value) return;
            // Scores here are takes within the round. At 3–2 the round is held open; at 4–2 it
            // ends.
            if (WinByTwo.HasLead(GameManager.Instance.GetConnectedTeams().Select(__instance.GetRoundScore))) return;

            __result = false;
            PauseManager.Instance.WriteLog("Round point, win by 2");
        }
    }

    // --- Match point announcement -------------------------------------------------

    /// <summary>
    /// Says which team has match point when a round starts, or that the score is tied
    /// at match point while the goal is raised.
    /// </summary>
    [HarmonyPatch(typeof(PauseManager), nameof(PauseManager.InvokeRoundStarted))]
    private static class AnnouncePatch
    {
        private static void Postfix(PauseManager __instance)
        {
            var motor = SceneMotor.Instance;
            if (!_match.Value || !InstanceFinder.IsServer || motor == null) return;
            // Skips test maps, menus and every take but the first, so the message comes once per
            // round.
            if (motor.testMap || __instance.inMainMenu || __instance.inVictoryMenu || ScoreManager.Instance.TakeIndex != 0) return;

            // One round short of the current goal, such as 5 with a goal of 6.
            var atPoint = GameManager.Instance.GetConnectedTeams()
                .Where(t => ScoreManager.Instance.GetPoints(t) == motor.roundAmount - 1).ToList();

            // A single team at match point is named. With none or several, the tie message appears
            // only while the goal is raised, for example 5–5 with the goal at 7.
            if (atPoint.Count == 1) __instance.WriteLog("Match point for " + Names(atPoint[0]));
            else if (_goal.HasValue) __instance.WriteLog("Tied at match point, win by 2");
        }
    }

    /// <summary>The names of a team's players, coloured for the log.</summary>
    private static string Names(int team) => string.Join(" and ",
        ScoreManager.Instance.GetPlayerIdsForTeam(team).Where(ClientInstance.playerInstances.ContainsKey)
            .Select(id => "<color=#" + PauseManager.Instance.selfNameLogColor + ">" + ClientInstance.playerInstances[id].PlayerNameTag + "</color>"));

    // --- Putting the goal back ----------------------------------------------------

    [HarmonyPatch(typeof(GameManager), nameof(GameManager.StartGame))]
    private static class StartPatch
    {
        /// <summary>
        /// A prefix, so the chosen goal is back before StartGame runs.
        /// </summary>
        private static void Prefix() => WinRules.Restore();
    }

    [HarmonyPatch(typeof(SceneMotor), nameof(SceneMotor.ServerEndGameScene))]
    private static class EndPatch
    {
        private static void Postfix() => WinRules.Restore();
    }

    [HarmonyPatch(typeof(SceneMotor), nameof(SceneMotor.ServerLeaveGameScene))]
    private static class LeavePatch
    {
        private static void Postfix() => WinRules.Restore();
    }

    /// <summary>When the host changes the round amount, that becomes the goal.</summary>
    [HarmonyPatch(typeof(SceneMotor), nameof(SceneMotor.RpcLogic___CmdChangeRoundAmount_2166136261))]
    private static class LobbySettingPatch
    {
        /// <summary>
        /// Clearing _goal makes the host's new amount the base for the next SetTarget.
        /// </summary>
        private static void Postfix() => _goal = null;
    }
}
