/*
 * Harmony patches that widen the game's four-slot score displays. Before each points-HUD refresh,
 * private marker, text and material arrays are grown by cloning existing objects, and in preview
 * mode the added markers are forced visible and numbered. The tab screen's four score labels are
 * cloned to eight once, their original positions are cached in static fields, and every Update
 * lays them out from LobbyLayout.TabRow. Both victory-screen postfixes act only when more than
 * four player instances exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace JaldaTor.Players;

internal static class ScoreDisplays
{
    /// <summary>
    /// Field refs both read and write private arrays, so assigning through them in Extend replaces
    /// the HUD's own arrays.
    /// </summary>
    private static readonly AccessTools.FieldRef<MatchPoitnsHUD, Material[]> Colors =
        AccessTools.FieldRefAccess<MatchPoitnsHUD, Material[]>("activeMaterials");

    private static readonly AccessTools.FieldRef<MatchPoitnsHUD, MeshRenderer[]> Markers =
        AccessTools.FieldRefAccess<MatchPoitnsHUD, MeshRenderer[]>("secondaryPointObjects");

    private static readonly AccessTools.FieldRef<MatchPoitnsHUD, TMP_Text[]> Numbers =
        AccessTools.FieldRefAccess<MatchPoitnsHUD, TMP_Text[]>("pointsTexts");

    /// <summary>
    /// Tints for the added material slots 4 to 7, in order; the modulo in Extend wraps back to the
    /// first if more slots are ever filled.
    /// </summary>
    private static readonly Color[] ExtraColors =
    {
        new(0.72f, 0.38f, 1f),
        new(0.25f, 0.90f, 0.90f),
        new(1f, 0.50f, 0.80f),
        new(0.95f, 0.95f, 0.95f)
    };

    [HarmonyPatch(typeof(MatchPoitnsHUD), "UpdateVisuals", new[] { typeof(int), typeof(Dictionary<int, int>) })]
    private static class PointMarkersPatch
    {
        private static void Prefix(MatchPoitnsHUD __instance)
        {
            // Vanilla matches, whose team ids are all below 4, keep the game's arrays untouched.
            if (!MorePlayers.Preview && ScoreManager.Instance.TeamIdToPlayerIds.Keys.All(team => team < 4))
            {
                return;
            }

            Extend(__instance);
        }

        private static void Postfix(MatchPoitnsHUD __instance)
        {
            if (!MorePlayers.Preview)
            {
                return;
            }

            MeshRenderer[] markers = Markers(__instance);
            // Marker i pairs with text and colour i + 2 and shows label i + 3; with 6 markers and
            // 8 texts, i runs 0 to 5 and the labels read 3 to 8.
            for (int i = 0; i < markers.Length && i + 2 < Numbers(__instance).Length; i++)
            {
                markers[i].gameObject.SetActive(true);
                // Renderer.materials returns a copy, so the edited array must be assigned back to
                // take effect.
                Material[] materials = markers[i].materials;
                materials[1] = Colors(__instance)[i + 2];
                markers[i].materials = materials;
                Numbers(__instance)[i + 2].text = (i + 3).ToString();
            }
        }

        private static void Extend(MatchPoitnsHUD hud)
        {
            var colors = Colors(hud).ToList();
            var markers = Markers(hud).ToList();
            var numbers = Numbers(hud).ToList();
            // Returns when there is nothing to clone from (markers[1], numbers[3] and colors[3]
            // are needed) or when the arrays are already extended, which makes the per-refresh
            // call a no-op after the first.
            if (markers.Count < 2 || numbers.Count < 4 || colors.Count < 4 ||
                (markers.Count >= 6 && numbers.Count >= 8 && colors.Count >= 8))
            {
                return;
            }

            while (colors.Count < 8)
            {
                // Starting from 4 colours, slot 4 gets ExtraColors[0], slot 7 gets ExtraColors[3].
                colors.Add(Recolor(colors[3], ExtraColors[(colors.Count - 4) % ExtraColors.Length]));
            }

            Transform firstPoint = markers[0].transform;
            Transform secondPoint = markers[1].transform;
            Vector3 step = secondPoint.localPosition - firstPoint.localPosition;
            while (markers.Count < 6)
            {
                // Markers continue the spacing of the first two: with 2 markers the first clone
                // sits one step past the second, the next one two steps past it.
                int steps = markers.Count - 1;
                MeshRenderer clone = UnityEngine.Object.Instantiate(markers[1], secondPoint.parent, false);
                // The suffix matches the label the marker shows, e.g. the third marker (index 2)
                // is named 5.
                clone.name = $"JaldaTorPoints{markers.Count + 3}";
                clone.transform.localPosition = secondPoint.localPosition + step * steps;
                markers.Add(clone);

                TMP_Text original = numbers[3];
                // If the text belongs to the cloned marker, the clone already carries its own
                // copy, found at the same child index; otherwise the text is duplicated and moved
                // by the step converted to world space.
                if (original.transform.IsChildOf(secondPoint))
                {
                    var originalTexts = secondPoint.GetComponentsInChildren<TMP_Text>(true);
                    int index = Array.IndexOf(originalTexts, original);
                    numbers.Add(clone.GetComponentsInChildren<TMP_Text>(true)[index]);
                }
                else
                {
                    TMP_Text copy = UnityEngine.Object.Instantiate(original, original.transform.parent, false);
                    copy.name = $"JaldaTorPointsText{numbers.Count + 1}";
                    copy.transform.position = original.transform.position + secondPoint.parent.TransformVector(step * steps);
                    numbers.Add(copy);
                }
            }

            Colors(hud) = colors.ToArray();
            Markers(hud) = markers.ToArray();
            Numbers(hud) = numbers.ToArray();
        }

        private static Material Recolor(Material original, Color color)
        {
            // Copying the material keeps the fourth slot's original colour intact; only colour
            // properties the shader actually has are set.
            Material copy = new(original);
            foreach (string property in new[] { "_Color", "_BaseColor", "_EmissionColor" })
            {
                if (copy.HasProperty(property))
                {
                    copy.SetColor(property, color);
                }
            }
            return copy;
        }
    }

    [HarmonyPatch(typeof(TabScreen), "Update")]
    private static class TabScoresPatch
    {
        /// <summary>
        /// Cached across frames; Home keeps the original positions so the uneven layout can restore
        /// them.
        /// </summary>
        private static RectTransform[] Scores;
        private static RectTransform Caption;
        private static Vector2[] Home;
        private static Vector2 CaptionHome;

        private static void Postfix(TabScreen __instance)
        {
            LobbyLayout.Row row = LobbyLayout.TabRow;
            // Nothing changes until the row is first even; after setup the loop keeps running so
            // labels return home when it is not.
            if (row == null || (Scores == null && !row.Even))
            {
                return;
            }

            // Unity's null check also catches labels destroyed with their scene, which triggers a
            // fresh setup.
            if (Scores == null || Scores[0] == null)
            {
                Setup(__instance);
            }

            bool even = row.Even;
            for (int i = 0; i < Scores.Length; i++)
            {
                RectTransform score = Scores[i];
                // Labels past row.Count are hidden.
                score.gameObject.SetActive(i < row.Count);
                score.localScale = Vector3.one * row.Scale;
                score.anchoredPosition = even ? new Vector2(row.X(i) + 12f * row.Scale, Home[i].y * row.Scale) : Home[i];
                // The game fills the first four labels itself; the clones show points for the
                // slot's team, or 0 when no player instance uses that index.
                if (i >= 4)
                {
                    bool joined = ClientInstance.playerInstances.ContainsKey(i);
                    score.GetComponent<TextMeshProUGUI>().text =
                        (joined ? ScoreManager.Instance.GetPoints(ScoreManager.Instance.GetTeamId(i)) : 0).ToString();
                }
            }

            if (Caption != null)
            {
                Caption.localScale = Vector3.one * row.Scale;
                Caption.anchoredPosition = even
                    ? new Vector2(row.LeftmostX() - 276f * row.Scale, CaptionHome.y * row.Scale)
                    : CaptionHome;
            }
        }

        private static void Setup(TabScreen screen)
        {
            // The screen's four label fields are private and are read by name; the fourth label is
            // cloned until there are eight.
            string[] scoreFields = { "scoreOne", "scoreTwo", "scoreThree", "scoreFour" };
            var scores = scoreFields.Select(name =>
                    Traverse.Create(screen).Field(name).GetValue<TextMeshProUGUI>().rectTransform)
                .ToList();
            while (scores.Count < 8)
            {
                RectTransform clone = UnityEngine.Object.Instantiate(scores[3], scores[3].parent, false);
                clone.name = $"JaldaTorScore{scores.Count + 1}";
                scores.Add(clone);
            }

            Scores = scores.ToArray();
            Home = Scores.Select(s => s.anchoredPosition).ToArray();
            // The caption is a direct child of the screen whose text starts with "score"; when
            // none exists, layout skips it.
            Caption = screen.GetComponentsInChildren<TextMeshProUGUI>(true)
                .FirstOrDefault(t => t.transform.parent == screen.transform && t.text.StartsWith("score"))
                ?.rectTransform;
            CaptionHome = Caption != null ? Caption.anchoredPosition : Vector2.zero;
        }
    }

    [HarmonyPatch(typeof(VictoryMenuUI), "Start")]
    private static class LeaderboardPatch
    {
        private static void Postfix(GameObject ___cellParent)
        {
            int players = ClientInstance.playerInstances.Count;
            if (players > 4)
            {
                // Scales relative to the current size, e.g. 6 players multiply it by 4/6, about
                // 0.67.
                ___cellParent.transform.localScale *= 4f / players;
            }
        }
    }

    [HarmonyPatch(typeof(VictoryMenu), "Start")]
    private static class RematchNamesPatch
    {
        private static void Postfix(TMP_Text ___playersText)
        {
            if (___playersText == null || ClientInstance.playerInstances.Count <= 4)
            {
                return;
            }

            // Auto-sizing may shrink the names down to a third of the current size, e.g. 36 allows
            // 12 to 36.
            ___playersText.fontSizeMax = ___playersText.fontSize;
            ___playersText.fontSizeMin = ___playersText.fontSize / 3f;
            ___playersText.enableAutoSizing = true;
        }
    }
}
