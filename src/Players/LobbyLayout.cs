using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace JaldaTor.Players
{
    /// <summary>
    /// Sits next to the game's lobby controller. Most of the UI is scripted in
    /// code, and this adds its own. Only the displays of players five to eight
    /// are added, so a match with four players or fewer looks as it always did.
    /// </summary>
    class LobbyLayout : MonoBehaviour
    {
        /// <summary>
        /// The one layout for the current lobby controller. The setup patch and every postfix check
        /// it for null. Unity's null check also counts a destroyed component as null, so a new
        /// lobby controller can get a fresh layout.
        /// </summary>
        private static LobbyLayout _instance;

        /// <summary>
        /// The tab screen's row, so that it too is laid out when it gets wider.
        /// </summary>
        public static Row TabRow => _instance == null ? null : _instance._tabRow;

        #region Setup

        /// <summary>
        /// Reads the controller's private host-slot anchors by field name. They become slot zero of
        /// each row.
        /// </summary>
        private static readonly AccessTools.FieldRef<LobbyController, Transform> HostPosition =
            AccessTools.FieldRefAccess<LobbyController, Transform>("hostPosition");
        private static readonly AccessTools.FieldRef<LobbyController, Transform> TabHostPosition =
            AccessTools.FieldRefAccess<LobbyController, Transform>("tabhostPosition");

        /// <summary>
        /// Runs after the game's own Start, once the controller's slot anchors and previews exist.
        /// </summary>
        [HarmonyPatch(typeof(LobbyController), "Start")]
        private static class SetupPatch
        {
            private static void Postfix(LobbyController __instance)
            {
                // Skips controllers that are not the current singleton, and any controller after
                // one has already been given a layout.
                if (LobbyController.Instance != __instance || _instance != null)
                {
                    return;
                }

                // _instance is assigned only after Setup returns. If Setup throws, it stays null
                // and every postfix stays inert.
                LobbyLayout layout = __instance.gameObject.AddComponent<LobbyLayout>();
                layout.Setup(__instance);
                _instance = layout;
            }
        }

        /// <summary>
        /// The anchors must be extended before the rows are built, because each Row copies the
        /// arrays and records their home positions. The controller's arrays are replaced too, so
        /// the game's code that indexes clientPosition finds seven entries. Characters and Markers
        /// are each guarded, so a failure leaves that part null and every later use goes through
        /// ?.; the rows and tab picture are not guarded.
        /// </summary>
        private void Setup(LobbyController lobby)
        {
            _lobby = lobby;

            lobby.clientPosition = AddAnchors(lobby.clientPosition);
            lobby.tabclientPosition = AddAnchors(lobby.tabclientPosition);

            // The arguments are centre, width, normal spacing, full-size spacing and baseline.
            // With eight players the lobby spacing is min(183.3, 960/8) = 120, so the scale is
            // 120/183.3, about 0.65. On the tab row it is min(345, 1530/8) = 191.25 and
            // 191.25/280, about 0.68.
            _lobbyRow = new Row(HostPosition(lobby), lobby.clientPosition, 8f, 960f, 183.3f, 183.3f, -290f);
            _tabRow = new Row(TabHostPosition(lobby), lobby.tabclientPosition, 30f, 1530f, 345f, 280f, 0f);

            _tabPicture = new TabPicture(_lobbyRow, _tabRow);
            try { _characters = new Characters(lobby, _lobbyRow); }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"Could not add lobby characters for players 5 to 8.\n{exception}");
            }
            try { _markers = new Markers(_lobbyRow); }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"Could not add lobby slot markers for players 5 to 8.\n{exception}");
            }
        }

        /// <summary>
        /// Copies the last slot until there are seven, so that together with the
        /// host's slot there are eight.
        /// </summary>
        private static Transform[] AddAnchors(Transform[] anchors)
        {
            List<Transform> all = new List<Transform>(anchors);
            // The last existing client anchor is the template, so an empty array would fail here.
            Transform template = anchors[anchors.Length - 1];

            // An array that already holds seven or more anchors comes back as an unchanged copy.
            while (all.Count < 7)
            {
                // Instantiating with worldPositionStays false keeps the template's local layout
                // under the same parent. A copy sits on the template's place until a row arranges
                // it.
                Transform anchor = Instantiate(template.gameObject, template.parent, false).transform;
                // Slot numbers are one-based and count the host. With three clients in the list,
                // the first copy is named slot 5.
                anchor.name = $"JaldaTorSlot{all.Count + 2}";
                all.Add(anchor);
            }

            return all.ToArray();
        }

        #endregion

        private LobbyController _lobby;
        private readonly StandIn[] _standIns = new StandIn[8];
        private Row _lobbyRow;
        private Row _tabRow;
        private TabPicture _tabPicture;
        private Characters _characters;
        private Markers _markers;

        private void LateUpdate()
        {
            // Nothing is laid out until a Steam lobby exists, because the count depends on its
            // maxPlayers.
            if (SteamLobby.Instance == null)
            {
                return;
            }

            // Previewing acts as if all eight slots were used.
            int highest = MorePlayers.Preview ? 8 : MorePlayers.HighestSlot();
            // For example, maxPlayers 6 with highest slot 3 gives 6, maxPlayers 2 gives 4, and
            // maxPlayers 10 is clamped to 8.
            int count = Mathf.Clamp(Mathf.Max(SteamLobby.Instance.maxPlayers, highest), 4, 8);
            // The lobby row is spread evenly only above four players. At four or fewer the game's
            // own positions are restored.
            _lobbyRow.Arrange(count, count > 4);
            // The tab row counts only the slots in use, never fewer than four nor more than eight,
            // and follows the lobby row's choice of even spread.
            _tabRow.Arrange(Mathf.Clamp(highest, 4, 8), _lobbyRow.Even);
            // Markers and characters read the lobby row's count, scale and Along. They come after
            // the rows, and the tab picture uses the characters' projection after them.
            _markers?.Arrange();
            _characters?.Arrange();
            _tabPicture.Arrange(_characters?.Projection);
            UpdateStandIns();
        }

        /// <summary>
        /// While previewing, every slot without a player gets copies of the local
        /// player's cards, which are removed again when the slot is taken or the
        /// preview ends.
        /// </summary>
        private void UpdateStandIns()
        {
            ClientInstance local = _lobby.LocalPlayerController;

            for (int id = 0; id < _standIns.Length; id++)
            {
                bool wanted = MorePlayers.Preview && local != null
                    && !ClientInstance.playerInstances.ContainsKey(id);
                StandIn stand = _standIns[id];

                // The copies are made only once the local player's lobby and tab cards both exist.
                // Until then this is retried every frame.
                if (wanted && stand == null
                    && _lobby.Steamidtolistiem.TryGetValue(local.PlayerSteamID, out PlayerListItems items)
                    && items.PlayerListItem != null && items.PlayerListItemTab != null)
                {
                    _standIns[id] = stand = new StandIn
                    {
                        Card = CopyCard(items.PlayerListItem, id),
                        TabCard = CopyCard(items.PlayerListItemTab, id),
                    };
                    _characters?.ShowStandIn(id, local.gameObject);
                }
                else if (!wanted && stand != null)
                {
                    Destroy(stand.Card);
                    Destroy(stand.TabCard);
                    _standIns[id] = null;
                    // If a real player has taken the slot, that slot's model is left with its new
                    // owner rather than cleared.
                    if (!ClientInstance.playerInstances.ContainsKey(id))
                    {
                        _characters?.ShowStandIn(id, null);
                    }
                    stand = null;
                }

                if (stand != null)
                {
                    _lobbyRow.Place(stand.Card.transform, id);
                    CardFit.Apply(stand.Card.transform, _lobbyRow.Count > 4);
                    _tabRow.Place(stand.TabCard.transform, id);
                }
            }
        }

        private static GameObject CopyCard(PlayerListItem original, int id)
        {
            // The copy shares the original's parent, so it lies on the same canvas as the real
            // cards.
            GameObject card = Instantiate(original.gameObject, original.transform.parent, false);
            card.name = $"JaldaTorStandIn{id + 1}";

            // Inactive dropdowns are included. DestroyImmediate removes them at once rather than
            // at the end of the frame, so the copy is never live with the original's dropdown or
            // card script.
            foreach (TeamIdDropdown dropdown in card.GetComponentsInChildren<TeamIdDropdown>(true))
            {
                DestroyImmediate(dropdown.gameObject);
            }
            DestroyImmediate(card.GetComponent<PlayerListItem>());

            // Transform.Find with a plain name looks only at direct children. If there is no
            // "playername" child, the copied name is kept.
            Transform label = card.transform.Find("playername");
            if (label != null)
            {
                label.GetComponent<TextMeshProUGUI>().text = $"Player {id + 1}";
            }

            return card;
        }

        /// <remarks>
        /// After each card's own update, the card is moved to its slot in the row
        /// it belongs to.
        /// </remarks>
        [HarmonyPatch(typeof(PlayerListItem), "Update")]
        private static class CardPatch
        {
            /// <summary>
            /// Cards whose PlayerIdNumber is outside 0 to 7 are left where the game put them,
            /// because Place ignores such ids.
            /// </summary>
            private static void Postfix(PlayerListItem __instance)
            {
                if (_instance == null)
                {
                    return;
                }

                Transform card = __instance.transform;
                // A card belongs to the tab row only when its direct parent has exactly this name.
                // Any other card is treated as a lobby card.
                Row row = card.parent.name == "-- TAB SCREEN --"
                    ? _instance._tabRow : _instance._lobbyRow;

                row.Place(card, __instance.PlayerIdNumber);

                if (row == _instance._lobbyRow)
                {
                    // Only lobby cards are narrowed. Tab cards are only moved and scaled.
                    CardFit.Apply(card, row.Count > 4);
                }
            }
        }

        /// <summary>
        /// A card is as wide as its widest name, so five cards sharing about a
        /// thousand pixels in two rows would be drawn over each other. When there
        /// are more than four players, each card is made narrower, its name
        /// behaves as the menu's other text does, and its Ready mark is moved with
        /// the rest of the text so that the two do not meet.
        /// </summary>
        private class CardFit : MonoBehaviour
        {
            /// <summary>
            /// The width a name gets on a narrowed card.
            /// </summary>
            private const float NameWidth = 130f;

            /// <summary>
            /// The original name and Ready geometry and font size are stored once, when the
            /// component is first added, so they can be restored.
            /// </summary>
            public TextMeshProUGUI Name;
            public RectTransform Ready;

            public Vector2 NamePosition;
            public Vector2 NameSize;
            public Vector2 ReadyPosition;
            public float FontSize;

            /// <summary>
            /// Whether the card is currently in its narrowed form. It starts false, which matches
            /// the card's original state.
            /// </summary>
            public bool Fitted;

            public static void Apply(Transform card, bool fit)
            {
                CardFit cardFit = card.GetComponent<CardFit>();
                if (cardFit == null)
                {
                    // Cards that have never been narrowed get no component, so lobbies of four or
                    // fewer leave the cards untouched.
                    if (!fit)
                    {
                        return;
                    }

                    cardFit = card.gameObject.AddComponent<CardFit>();
                    // Missing "playername" or "readytext" children give null, and the matching
                    // part of the change is skipped.
                    cardFit.Name = card.Find("playername")?.GetComponent<TextMeshProUGUI>();
                    cardFit.Ready = card.Find("readytext") as RectTransform;

                    if (cardFit.Name != null)
                    {
                        cardFit.NamePosition = cardFit.Name.rectTransform.anchoredPosition;
                        cardFit.NameSize = cardFit.Name.rectTransform.sizeDelta;
                        cardFit.FontSize = cardFit.Name.fontSize;
                    }
                    if (cardFit.Ready != null)
                    {
                        cardFit.ReadyPosition = cardFit.Ready.anchoredPosition;
                    }
                }

                // Apply runs every frame but changes the card only when the fit switches.
                if (cardFit.Fitted == fit)
                {
                    return;
                }
                cardFit.Fitted = fit;

                if (cardFit.Name != null)
                {
                    RectTransform name = cardFit.Name.rectTransform;
                    // For example, an original width of 250 gives 120 removed. Moving the name
                    // left by 60 keeps its left edge in place when its pivot is centred.
                    float removed = cardFit.NameSize.x - NameWidth;

                    name.sizeDelta = fit
                        ? new Vector2(NameWidth, cardFit.NameSize.y) : cardFit.NameSize;
                    name.anchoredPosition = fit
                        ? cardFit.NamePosition - new Vector2(removed / 2, 0) : cardFit.NamePosition;

                    cardFit.Name.enableWordWrapping = !fit;
                    cardFit.Name.overflowMode = fit ? TextOverflowModes.Ellipsis : TextOverflowModes.Overflow;
                    // When narrowed, auto-sizing shrinks the name to between 60% and 100% of its
                    // original size before the ellipsis cuts it.
                    cardFit.Name.fontSizeMax = cardFit.FontSize;
                    cardFit.Name.fontSizeMin = cardFit.FontSize * 0.6f;
                    cardFit.Name.enableAutoSizing = fit;
                    // Turning auto-sizing off leaves the last auto-sized value, so the original
                    // size is set back explicitly.
                    if (!fit)
                    {
                        cardFit.Name.fontSize = cardFit.FontSize;
                    }
                }

                if (cardFit.Ready != null)
                {
                    // Narrowed, the Ready mark goes to the horizontal centre at its original
                    // height.
                    cardFit.Ready.anchoredPosition = fit
                        ? new Vector2(0f, cardFit.ReadyPosition.y) : cardFit.ReadyPosition;
                }
            }
        }

        #region Rows

        /// <summary>
        /// One of the two rows: <see cref="LobbyController.clientPosition"/> for
        /// the lobby screen and <see cref="LobbyController.tabclientPosition"/> for
        /// the tab screen.
        /// </summary>
        /// <remarks>
        /// When the row is spread evenly, <see cref="Arrange"/> places the slots
        /// side by side around the row's centre and <see cref="Place"/> puts a card
        /// on its slot at the row's scale. Otherwise the game's own positions are
        /// restored.
        /// </remarks>
        internal class Row
        {
            /// <summary>
            /// Index is player id: 0 is the host, 1 to 7 are the clients in array order.
            /// </summary>
            private readonly RectTransform[] _anchors;
            /// <summary>
            /// The game's positions at construction, restored whenever the row is not spread
            /// evenly.
            /// </summary>
            private readonly Vector2[] _home;
            private readonly float _center;
            private readonly float _width;
            private readonly float _normalSpacing;
            private readonly float _fullSizeSpacing;
            private readonly float _baseline;

            public int Count { get; private set; }

            /// <remarks>
            /// How much the slots are shrunk so that they fit into the row.
            /// </remarks>
            public float Scale { get; private set; } = 1f;

            public Row(Transform host, Transform[] others, float center, float width,
                float normalSpacing, float fullSizeSpacing, float baseline)
            {
                // Every anchor must be a RectTransform, or this cast throws.
                _anchors = new[] { host }.Concat(others)
                    .Select(t => (RectTransform) t).ToArray();
                _home = _anchors.Select(a => a.anchoredPosition).ToArray();

                _center = center;
                _width = width;
                _normalSpacing = normalSpacing;
                _fullSizeSpacing = fullSizeSpacing;
                _baseline = baseline;
            }

            /// <summary>
            /// The parent that the slots are placed in.
            /// </summary>
            public RectTransform Space => (RectTransform) _anchors[0].parent;

            public bool Visible => _anchors[0].gameObject.activeInHierarchy;

            public bool Even { get; private set; }

            public float Center => _center;
            public float Spacing { get; private set; }

            /// <param name="even">
            /// Whether the slots are spread evenly across the row. When they are
            /// not, the game's own placement is used.
            /// </param>
            public void Arrange(int count, bool even)
            {
                // Count starts at 0 and Even at false, so the first call always runs. After that,
                // positions are recomputed only when the count or the spread changes.
                if (count == Count && even == Even)
                {
                    return;
                }
                Count = count;
                Even = even;

                if (!even)
                {
                    Scale = 1f;
                    for (int id = 0; id < _anchors.Length; id++)
                    {
                        _anchors[id].anchoredPosition = _home[id];
                    }
                    return;
                }

                // The spacing is capped at the normal spacing and shrinks to fit the width. Slots
                // shrink only once the spacing falls below the full-size spacing, so the scale
                // never exceeds 1.
                float spacing = Spacing = Mathf.Min(_normalSpacing, _width / count);
                Scale = Mathf.Min(1f, spacing / _fullSizeSpacing);

                int place = 0;
                // Ids are visited in LeftToRight order, leaving out ids the count does not reach.
                // With five players that is 4, 2, 0, 1, 3, so with the lobby's 183.3 spacing id 4
                // lands at 8 - 2 × 183.3 = -358.6 and the host at 8.
                foreach (int id in LeftToRight.Where(i => i < count))
                {
                    float x = _center + (place - (count - 1) / 2f) * spacing;
                    // The slot keeps its own home height, pulled toward the baseline as the scale
                    // shrinks.
                    _anchors[id].anchoredPosition = new Vector2(x, ScaleHeight(_home[id].y));
                    place++;
                }
            }

            /// <remarks>
            /// Moves a height toward the row's baseline in proportion to the row's
            /// scale.
            /// </remarks>
            public float ScaleHeight(float y) => _baseline + (y - _baseline) * Scale;

            /// <param name="card">A card to put on the slot of that player.</param>
            public void Place(Transform card, int id)
            {
                // Ids outside the row are ignored, so a card with an unexpected id keeps its
                // place.
                if (id >= 0 && id < _anchors.Length)
                {
                    // The world position is copied, so the card can have a different parent from
                    // the anchors. The scale is set outright rather than multiplied.
                    card.position = _anchors[id].position;
                    card.localScale = Vector3.one * Scale;
                }
            }

            public float HomeX(int id) => _home[id].x;
            public float X(int id) => _anchors[id].anchoredPosition.x;

            /// <returns>
            /// The smallest position of the slots that are in use.
            /// </returns>
            public float LeftmostX() => _anchors.Take(Count).Min(a => a.anchoredPosition.x);

            /// <summary>
            /// How far a slot is along the line between the home places of slots
            /// two and three, where zero is slot two's and one is slot three's.
            /// </summary>
            public float Along(int id)
            {
                // The result is extrapolated outside the two homes. For example, a slot halfway
                // between them gives 0.5, and one a full gap left of slot two gives -1. It reads
                // current positions, so it reflects the latest Arrange.
                return (X(id) - _home[2].x) / (_home[3].x - _home[2].x);
            }
        }

        /// <summary>
        /// Which arguments the rows are arranged for. Screen size is part of them,
        /// because it changes the positions that are measured.
        /// </summary>
        private struct Layout : IEquatable<Layout>
        {
            /// <summary>
            /// A default Layout has width and height zero and so never equals Current. The first
            /// comparison therefore always counts as a change.
            /// </summary>
            private int _count;
            private int _width;
            private int _height;

            public static Layout Current(Row row) => new Layout
            {
                _count = row.Count,
                _width = Screen.width,
                _height = Screen.height,
            };

            public bool Equals(Layout other) =>
                _count == other._count && _width == other._width && _height == other._height;
        }

        #endregion

        #region Slot markers

        /// <summary>
        /// The markers under the slots of the lobby row.
        /// </summary>
        /// <remarks>
        /// The game's markers are found by their id, and the missing ones up to
        /// eight are copied from marker three. A marker is placed by the centre of
        /// its mesh rather than by its pivot.
        /// </remarks>
        private class Markers
        {
            /// <summary>
            /// The parent of marker three. Every marker position here is in its local space.
            /// </summary>
            private readonly Transform _parent;
            private readonly Row _row;
            private readonly Marker[] _all = new Marker[8];

            public Markers(Row row)
            {
                _row = row;

                // FindObjectsOfTypeAll also returns inactive objects and assets. Only objects in a
                // loaded scene are kept, and the first one found wins for each id.
                var found = Resources.FindObjectsOfTypeAll<PopulateMenuSlots>()
                    .Where(m => m.gameObject.scene.IsValid())
                    .GroupBy(m => MarkerId(m))
                    .ToDictionary(g => g.Key, g => g.First());

                // Markers 0 to 3 must all exist. The exception is caught in Setup, which leaves
                // the markers off.
                if (!Enumerable.Range(0, 4).All(found.ContainsKey))
                {
                    throw new InvalidOperationException(
                        "Expected markers 0 to 3, found " + string.Join(", ", found.Keys) + ".");
                }

                _parent = found[3].transform.parent;

                for (int id = 0; id < _all.Length; id++)
                {
                    if (!found.TryGetValue(id, out PopulateMenuSlots slot))
                    {
                        // Copies are made from marker three and put under its parent.
                        slot = Instantiate(found[3].gameObject, _parent, false).GetComponent<PopulateMenuSlots>();
                        slot.name = $"JaldaTorMarker{id + 1}";
                        // The private id field is written so that the copy's own code and the
                        // marker patch see its slot number.
                        MarkerId(slot) = id;
                    }
                    // Measuring happens before any marker is moved, so the home values are the
                    // game's own placement.
                    _all[id] = Measure(slot.transform);
                }

                // The extra markers are laid along the line through the centres of markers two and
                // three. If the two centres coincide, every marker would land on one point.
                if ((_all[3].HomeCenter - _all[2].HomeCenter).sqrMagnitude < 1e-4f)
                {
                    throw new InvalidOperationException("The markers do not stand side by side.");
                }

                // Each slot's home is passed as a world point, taken from the marker's home
                // centre.
                _projection = new SlotProjection(row, "plates", found[3].gameObject.layer,
                    id => _parent.TransformPoint(_all[id].HomeCenter));
            }

            private Marker Measure(Transform marker)
            {
                // The mesh centre is rotated into the parent's space, giving the offset from the
                // pivot to the visible middle at scale 1.
                Bounds bounds = marker.GetComponent<MeshFilter>().sharedMesh.bounds;
                Vector3 center = marker.localRotation * bounds.center;
                return new Marker
                {
                    Object = marker,
                    HomePosition = marker.localPosition,
                    HomeCenter = marker.localPosition + center,
                    MeshCenter = center,
                };
            }

            private readonly SlotProjection _projection;
            private Layout _placed;
            private Layout _measured;

            /// <remarks>
            /// Until the plates have been measured, the markers are spread along the
            /// line through the home places of markers two and three. Once the
            /// projection is ready, each marker is moved to where it projects.
            /// </remarks>
            public void Arrange()
            {
                // On each change of count or screen size, every marker is reset to its home. Only
                // above four players are the first Count markers moved onto the line, at the same
                // fraction Along gives for their slot.
                if (!_placed.Equals(Layout.Current(_row)))
                {
                    _placed = Layout.Current(_row);
                    _measured = default;
                    foreach (Marker marker in _all)
                    {
                        marker.Object.localPosition = marker.HomePosition;
                    }
                    for (int id = 0; id < _row.Count && _row.Count > 4; id++)
                    {
                        Center(_all[id], Vector3.LerpUnclamped(
                            _all[2].HomeCenter, _all[3].HomeCenter, _row.Along(id)));
                    }
                }

                // The projection pass runs at most once per layout and is retried every frame
                // until the projection is ready.
                if (_row.Count > 4 && !_measured.Equals(Layout.Current(_row)) && _projection.Ready())
                {
                    _measured = Layout.Current(_row);
                    for (int id = 0; id < _row.Count; id++)
                    {
                        Vector3 home = _parent.TransformPoint(_all[id].HomeCenter);
                        Center(_all[id], _parent.InverseTransformPoint(_projection.Target(id, home)));
                    }
                }
            }

            private void Center(Marker marker, Vector3 center)
            {
                // The offset is scaled by the row's scale because the marker patch gives the
                // marker that scale. This keeps the mesh's middle on the target point.
                marker.Object.localPosition = center - marker.MeshCenter * _row.Scale;
            }

            private class Marker
            {
                public Transform Object;
                public Vector3 HomePosition;
                public Vector3 HomeCenter;
                public Vector3 MeshCenter;
            }
        }

        /// <remarks>
        /// After the game's own update, markers of slots beyond the row's count are
        /// hidden and the others are scaled with the row.
        /// </remarks>
        [HarmonyPatch(typeof(PopulateMenuSlots), "Update")]
        private static class MarkerPatch
        {
            private static void Postfix(PopulateMenuSlots __instance)
            {
                // At four players or fewer, the game's own scale is left alone.
                if (_instance == null || _instance._markers == null || _instance._lobbyRow.Count <= 4)
                {
                    return;
                }

                // Markers beyond the count are hidden by a zero scale rather than deactivated.
                bool managed = MarkerId(__instance) < _instance._lobbyRow.Count;
                __instance.transform.localScale = managed
                    ? Vector3.one * _instance._lobbyRow.Scale : Vector3.zero;
            }
        }

        #endregion

        #region Character models

        /// <summary>
        /// The character models above the slots of the lobby row.
        /// </summary>
        /// <remarks>
        /// The game has models for four players; the others up to eight are copied
        /// from the fourth and placed like everything else.
        /// </remarks>
        private class Characters
        {
            private readonly AboubiPreviewLobby[] _all;
            private readonly Transform _space;
            private readonly Vector3[] _home;
            private readonly Vector3 _fullScale;
            private readonly Row _row;
            private readonly SlotProjection _projection;
            private readonly Vector3[] _places = new Vector3[8];
            private Layout _placed;
            private Layout _measured;

            public Characters(LobbyController lobby, Row row)
            {
                _row = row;
                // The game's previews are copied into a list. The fourth one is the template, so
                // fewer than four previews would throw.
                var all = new List<AboubiPreviewLobby>(lobby.previews);
                AboubiPreviewLobby template = all[3];
                // The character model must be part of the slot object, so that each copy carries
                // its own model.
                if (!template.previewObject.transform.IsChildOf(template.transform))
                {
                    throw new InvalidOperationException("The character is not part of its slot object.");
                }

                _space = template.transform.parent;
                _fullScale = template.transform.localScale;
                // Only the first four have home places, in local space of the template's parent.
                _home = all.Take(4).Select(c => ToLocal(c.transform.position)).ToArray();

                while (all.Count < 8)
                {
                    AboubiPreviewLobby added = Instantiate(template.gameObject, _space, false)
                        .GetComponent<AboubiPreviewLobby>();
                    added.name = $"JaldaTorCharacter{all.Count + 1}";
                    // A copy starts with no owner and its model hidden until ShowStandIn gives it
                    // one.
                    added.parentObj = null;
                    added.previewObject.SetActive(false);
                    all.Add(added);
                }
                // The controller's array is replaced, so the game's own code sees eight previews.
                lobby.previews = all.ToArray();
                _all = lobby.previews;

                // The first renderer under the model, inactive ones included, gives the layer
                // passed to the projection. If there is no renderer, this throws.
                int layer = template.previewObject.GetComponentInChildren<Renderer>(true).gameObject.layer;
                _projection = new SlotProjection(row, "characters", layer, id => ToWorld(_home[id]));
            }

            public SlotProjection Projection => _projection;

            /// <remarks>
            /// A model's resting place is set, and the model itself is only moved
            /// there while it is not running its own motion.
            /// </remarks>
            public void Arrange()
            {
                if (!_placed.Equals(Layout.Current(_row)))
                {
                    _placed = Layout.Current(_row);
                    _measured = default;
                    for (int id = 0; id < _row.Count; id++)
                    {
                        // At four or fewer each model keeps its home. Above four, a place is
                        // interpolated between models two and three by the slot's Along value.
                        _places[id] = _row.Count <= 4 ? _home[id]
                            : Vector3.LerpUnclamped(_home[2], _home[3], _row.Along(id));
                    }
                }

                // Once the projection is ready, each model is placed by it.
                if (_row.Count > 4 && !_measured.Equals(Layout.Current(_row)) && _projection.Ready())
                {
                    _measured = Layout.Current(_row);
                    for (int id = 0; id < _row.Count; id++)
                    {
                        // The projection gets the slot id and the host model's world home. Its
                        // result is stored in local space so that ToWorld below applies to both
                        // paths.
                        _places[id] = ToLocal(_projection.Target(id, ToWorld(_home[0])));
                    }
                }

                // This runs every frame, but only for slots within the count. Models beyond it are
                // left as they are.
                for (int id = 0; id < _row.Count; id++)
                {
                    AboubiPreviewLobby model = _all[id];
                    if (model == null)
                    {
                        continue;
                    }
                    Vector3 place = ToWorld(_places[id]);
                    model.transform.localScale = _fullScale * _row.Scale;
                    // The game's private resting place is set each frame. The position is written
                    // only when the model is not running, so the game's own motion is not cut
                    // short.
                    CharacterHome(model) = place;
                    if (!CharacterRunning(model))
                    {
                        model.transform.position = place;
                    }
                }
            }

            /// <summary>
            /// Without a parent, local and world positions are the same.
            /// </summary>
            private Vector3 ToWorld(Vector3 place) =>
                _space == null ? place : _space.TransformPoint(place);

            private Vector3 ToLocal(Vector3 world) =>
                _space == null ? world : _space.InverseTransformPoint(world);

            /// <summary>
            /// Gives the model of a slot the owner whose look it shows while a
            /// stand-in card is in that slot, or none when the stand-in is gone.
            /// </summary>
            public void ShowStandIn(int id, GameObject owner)
            {
                // A null owner only clears the owner and leaves the model's active state as it is.
                if (_all[id] != null)
                {
                    _all[id].parentObj = owner;
                    if (owner != null)
                    {
                        _all[id].previewObject.SetActive(true);
                    }
                }
            }
        }

        /// <summary>
        /// Private AboubiPreviewLobby fields, read and written by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<AboubiPreviewLobby, Vector3> CharacterHome =
            AccessTools.FieldRefAccess<AboubiPreviewLobby, Vector3>("initialPosition");
        private static readonly AccessTools.FieldRef<AboubiPreviewLobby, bool> CharacterRunning =
            AccessTools.FieldRefAccess<AboubiPreviewLobby, bool>("isRunning");

        #endregion

        /// <summary>
        /// Even ids go to the left, furthest first, and odd ids to the right, so the host sits in
        /// the middle. With eight players the host is at place 3 of 0 to 7.
        /// </summary>
        private static readonly int[] LeftToRight = { 6, 4, 2, 0, 1, 3, 5, 7 };

        /// <summary>
        /// The game's private marker id, used both to find markers and to number the copies.
        /// </summary>
        private static readonly AccessTools.FieldRef<PopulateMenuSlots, int> MarkerId =
            AccessTools.FieldRefAccess<PopulateMenuSlots, int>("id");

        /// <summary>
        /// The copies of the local player's cards that fill a slot without a
        /// player while previewing.
        /// </summary>
        private class StandIn
        {
            public GameObject Card;
            public GameObject TabCard;
        }
    }
}
