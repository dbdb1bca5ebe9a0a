using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MasterPortal
{
    /// <summary>
    /// A MonoBehaviour with one live instance that shows a portal network as either a map with a
    /// side list or a list alone. Update handles closing, periodic refresh, wheel routing and
    /// number-key travel. OnGUI lays out the window, handles mouse input and draws. The two share
    /// state through fields: OnGUI records _mapRect, _mouseArea and _mouseOnMap on each GUI event,
    /// and the next Update uses them to decide whether the wheel zooms the map or scrolls the list.
    /// A non-null _source means the menu is open, and Close clears it.
    /// </summary>
    internal sealed class PortalMenu : MonoBehaviour
    {
        private const float MapWindowWidth = 1240f;
        private const float MapWindowHeight = 740f;
        private const float ListWindowWidth = 500f;
        private const float SideWidth = 340f;
        private const float Pad = 22f;
        private const float HeaderHeight = 58f;
        private const float FooterHeight = 26f;
        private const float CardHeight = 60f;
        private const float CardGap = 8f;
        /// <summary>
        /// Caps the list-only window's height; more items than this scroll inside it.
        /// </summary>
        private const int MaxListRows = 7;
        private const float RefreshSeconds = 1f;
        /// <summary>
        /// Passed to the map's fit as a floor, in meters.
        /// </summary>
        private const float FitMinMeters = 900f;
        private const float MarkerHitRadius = 18f;
        /// <summary>
        /// GUI pixels a press must travel from where it started before it counts as a pan instead
        /// of a click.
        /// </summary>
        private const float DragThreshold = 4f;
        /// <summary>
        /// List scroll distance per wheel unit, so a wheel reading of 0.1 scrolls 60 pixels.
        /// </summary>
        private const float WheelPixels = 600f;
        private const float WheelZoom = 0.8f;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy; Open does nothing while it is null.
        /// </summary>
        private static PortalMenu _instance;

        private HubPortal _source;
        private string _network;
        private string _networkKey;
        private float _nextRefresh;
        private bool _fitPending;
        private Rect _mapRect;
        private float _scroll;
        private float _maxScroll;
        private Area _mouseArea;
        private Vector2 _mouseOnMap;
        private bool _pressedOnMap;
        private bool _dragging;
        private Vector2 _pressPosition;

        /// <summary>
        /// Stays true through the frame after a close as well. Closed on frame 100, it reports true
        /// on frames 100 and 101 and false from 102. _closedFrame starts at -10, so it reports
        /// false before the first close.
        /// </summary>
        internal static bool IsVisible =>
            _instance != null && (_instance._source != null || Time.frameCount <= _instance._closedFrame + 1);

        /// <summary>
        /// Resets scroll, hover, press and drag state so nothing carries over from an earlier
        /// session, then loads the destination list right away.
        /// </summary>
        internal static void Open(HubPortal source, string network, string networkKey)
        {
            if (_instance == null)
            {
                return;
            }

            _instance._source = source;
            _instance._network = network;
            _instance._networkKey = networkKey;
            _instance._scroll = 0f;
            _instance._fitPending = true;                // The map's size isn't known until it is laid out.
            _instance._mapHover = _instance._listHover = _instance._pressedCard = -1;
            _instance._pressedOnMap = _instance._dragging = false;
            _instance.Refresh();
        }

        private void Awake()
        {
            _instance = this;
        }

        private void OnDestroy()
        {
            // The map object is owned by this component, so it is released here.
            _map.Dispose();

            // Only the registered instance clears the static, so a second component being
            // destroyed leaves the live one in place.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Clearing _source is what closes the menu: Update and OnGUI both return early while it is
        /// null. The frame is stored for IsVisible.
        /// </summary>
        private void Close()
        {
            _source = null;
            _closedFrame = Time.frameCount;
        }

        /// <summary>
        /// Replaces the whole list and schedules the next reload one second later. It runs once on
        /// Open and again from Update for as long as the menu stays open.
        /// </summary>
        private void Refresh()
        {
            _items = PortalDirectory.GetMinors(_networkKey);
            _nextRefresh = Time.time + RefreshSeconds;
        }

        private static bool ShowMap => PortalMap.Available;

        private void Update()
        {
            if (_source == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;

            // Closes as soon as the local player is missing, dead, mid-teleport or out of the
            // source portal's menu range.
            if (player == null || player.IsDead() || player.IsTeleporting() || !_source.IsInMenuRange(player))
            {
                Close();

                return;
            }

            if (ZInput.GetKeyDown(KeyCode.Escape))
            {
                Close();

                return;
            }

            if (Time.time >= _nextRefresh)
            {
                Refresh();
            }

            if (ShowMap)
            {
                _map.Diagnose();
            }

            // Clamped to ±0.3. The zoom factor is WheelZoom raised to wheel × 10, so 0.1 gives
            // 0.8, 0.3 gives 0.512 and -0.1 gives 1.25.
            float wheel = Mathf.Clamp(ReadWheel(), -0.3f, 0.3f);

            if (wheel != 0f)
            {
                // _mouseArea comes from the latest OnGUI pass, so the wheel acts on whichever
                // region the cursor was last over.
                if (_mouseArea == Area.Map && ShowMap)
                {
                    _map.Zoom(_mapRect, _mouseOnMap, Mathf.Pow(WheelZoom, wheel * 10f));
                }
                else
                {
                    // Subtracting moves toward the top for positive readings. The result stays
                    // within 0 and _maxScroll, which DrawList computes.
                    _scroll = Mathf.Clamp(_scroll - wheel * WheelPixels, 0f, _maxScroll);
                }
            }

            // Number keys travel instantly - the fastest path for players who have memorised their network.
            for (int index = 0; index < 9 && index < _items.Count; index++)
            {
                // Alpha1 + index and Keypad1 + index map keys 1 to 9 onto items 0 to 8. Items past
                // the ninth get no key.
                if (ZInput.GetKeyDown(KeyCode.Alpha1 + index) || ZInput.GetKeyDown(KeyCode.Keypad1 + index))
                {
                    Select(_items[index]);

                    // Select has closed the menu, so the rest of this frame's key checks are
                    // skipped.
                    return;
                }
            }
        }

        private static float ReadWheel()
        {
            // The flag is raised only for this one read, and the finally block lowers it again
            // even if the read throws.
            ZInput_MouseScrollWheel_Patch.Bypass = true;

            try
            {
                return ZInput.GetMouseScrollWheel();
            }
            finally
            {
                ZInput_MouseScrollWheel_Patch.Bypass = false;
            }
        }

        private void Select(PortalEntry target)
        {
            // Both values are captured before Close, because Close nulls _source.
            HubPortal source = _source;
            Player player = Player.m_localPlayer;

            Close();

            if (source != null && player != null)
            {
                source.TeleportTo(player, target);
            }
        }

        private void OnGUI()
        {
            if (_source == null)
            {
                return;
            }

            // While the menu is open, wheel events are consumed here. The wheel is read in Update
            // instead.
            if (Event.current.type == EventType.ScrollWheel)
            {
                Event.current.Use();
            }

            UiTheme.Ensure();

            // The matrix is saved before the scaled drawing starts. Every return below restores
            // it.
            Matrix4x4 matrix = GUI.matrix;
            float scale = UiTheme.BeginScaled();
            // Screen size in scaled GUI units, which is the space every rect below is in.
            float screenWidth = Screen.width / scale;
            float screenHeight = Screen.height / scale;
            bool showMap = ShowMap;
            // The map window is shrunk to leave 40 units of margin on small screens. The list
            // window's height sums the header, pads, a 28-unit label, rows and the footer. Rows
            // are clamped to 2..7, so 5 items give 58+22+28+340+40+26+22 = 536, and 0 items still
            // reserve two rows for 332.
            Rect rect = showMap
                ? UiTheme.Centered(scale, Mathf.Min(MapWindowWidth, screenWidth - 40f), Mathf.Min(MapWindowHeight, screenHeight - 40f))
                : UiTheme.Centered(scale, ListWindowWidth, HeaderHeight + Pad + 28f + Mathf.Clamp(_items.Count, 2, MaxListRows) * (CardHeight + CardGap) + 40f + FooterHeight + Pad);

            UiTheme.Fill(new Rect(0f, 0f, screenWidth, screenHeight), new Color(0f, 0f, 0f, 0.45f));
            GUI.Box(rect, GUIContent.none, UiTheme.Window);
            UiTheme.GlowAt(new Vector2(rect.x + 120f, rect.y + 30f), 220f, UiTheme.Alpha(UiTheme.Energy, 0.12f));

            // True only when the close button was clicked this event; the menu is already closed.
            if (DrawHeader(rect))
            {
                GUI.matrix = matrix;

                return;
            }

            // The body starts 18 pixels below the header, which leaves a small gap under its
            // divider.
            float bodyTop = rect.y + Pad + HeaderHeight + 18f;
            // Leaves the footer and a 12-unit gap below the body.
            float bodyBottom = rect.yMax - Pad - FooterHeight - 12f;
            Vector2 mouse = Event.current.mousePosition;
            // Reset on every GUI event, so a cursor outside both regions routes the wheel nowhere.
            _mouseArea = Area.None;

            Rect sideRect;

            if (showMap)
            {
                sideRect = new Rect(rect.xMax - Pad - SideWidth, bodyTop, SideWidth, bodyBottom - bodyTop);
                // The map takes the width left of the side panel, minus a 16-unit gap.
                _mapRect = new Rect(rect.x + Pad, bodyTop, sideRect.x - 16f - rect.x - Pad, bodyBottom - bodyTop);

                if (_mapRect.Contains(mouse))
                {
                    _mouseArea = Area.Map;
                    _mouseOnMap = mouse - _mapRect.position;
                }
            }
            else
            {
                sideRect = new Rect(rect.x + Pad, bodyTop, rect.width - 2f * Pad, bodyBottom - bodyTop);
            }

            if (sideRect.Contains(mouse))
            {
                _mouseArea = Area.List;
            }

            if (showMap)
            {
                // The width check keeps the fit waiting until the layout has produced a usable map
                // rect.
                if (_fitPending && _mapRect.width > 0f)
                {
                    _fitPending = false;
                    FitAll();
                }

                _mapHover = FindMapHover(mouse);

                // True only when a release on a marker selected a destination, which has already
                // closed the menu.
                if (HandleMapInput(mouse))
                {
                    GUI.matrix = matrix;

                    return;
                }
            }
            else
            {
                _mapHover = -1;
            }

            int hovered = _mapHover >= 0 ? _mapHover : _listHover;

            if (showMap)
            {
                DrawMap(scale, hovered);
            }

            // True only when a card click selected a destination.
            if (DrawList(sideRect, hovered, standalone: !showMap))
            {
                GUI.matrix = matrix;

                return;
            }

            DrawFooter(new Rect(rect.x + Pad, rect.yMax - Pad - FooterHeight, rect.width - 2f * Pad, FooterHeight), showMap);
            GUI.matrix = matrix;
        }

        /// <summary>
        /// Returns true only when the close button was clicked, so the caller stops drawing. The
        /// button itself is an invisible GUIStyle.none button over the shapes drawn just before it.
        /// </summary>
        private bool DrawHeader(Rect rect)
        {
            float left = rect.x + Pad;
            float top = rect.y + Pad;

            UiTheme.DrawLabel(new Rect(left, top - 4f, 400f, 20f), ModConfig.MasterName.Value.ToUpperInvariant(), UiTheme.Overline, UiTheme.Alpha(UiTheme.Energy, 0.95f));
            UiTheme.Shadowed(new Rect(left, top + 14f, rect.width - 2f * Pad - 260f, 44f), _network, UiTheme.HeadingFor(_network), UiTheme.Gold);

            Rect close = new Rect(rect.xMax - Pad - 34f, top + 6f, 34f, 34f);
            bool hoverClose = close.Contains(Event.current.mousePosition);
            UiTheme.Fill(close, hoverClose ? new Color(0.75f, 0.20f, 0.15f, 0.85f) : new Color(1f, 1f, 1f, 0.06f), 17f);
            UiTheme.Outline(close, new Color(1f, 1f, 1f, hoverClose ? 0.35f : 0.12f), radius: 17f);
            UiTheme.DrawLabel(new Rect(close.x, close.y - 1f, close.width, close.height), "×", UiTheme.Symbol, UiTheme.Text);

            if (GUI.Button(close, GUIContent.none, GUIStyle.none))
            {
                Close();

                return true;
            }

            // Singular only for exactly one destination; zero reads "0 destinations".
            string badge = _items.Count == 1 ? "1 destination" : $"{_items.Count} destinations";
            float badgeWidth = UiTheme.Width(UiTheme.CardInfo, badge) + 34f;
            // The badge's width follows its measured text, and it sits 12 units left of the close
            // button.
            Rect badgeRect = new Rect(close.x - 12f - badgeWidth, top + 9f, badgeWidth, 28f);
            UiTheme.Fill(badgeRect, UiTheme.Alpha(UiTheme.Energy, 0.16f), 14f);
            UiTheme.Outline(badgeRect, UiTheme.Alpha(UiTheme.Energy, 0.5f), radius: 14f);
            UiTheme.Circle(new Vector2(badgeRect.x + 14f, badgeRect.center.y), 3.5f, _items.Count > 0 ? UiTheme.Energy : UiTheme.Muted);
            UiTheme.DrawLabel(new Rect(badgeRect.x + 24f, badgeRect.y, badgeWidth - 24f, badgeRect.height), badge, UiTheme.CardInfo, UiTheme.Text);
            // A one-unit divider drawn 4 units below the header's height.
            UiTheme.Tinted(new Rect(rect.x + Pad, rect.y + Pad + HeaderHeight + 4f, rect.width - 2f * Pad, 1f), UiTheme.FadeLine, UiTheme.Alpha(UiTheme.Gold, 0.45f));
            return false;
        }

        /// <summary>
        /// Hints are laid out left to right, each KeyHint call returning where the next one starts.
        /// The travel hints appear only when there are destinations, and the zoom and drag hints
        /// only when the map is shown.
        /// </summary>
        private void DrawFooter(Rect rect, bool showMap)
        {
            float x = rect.x;

            if (_items.Count > 0)
            {
                x = KeyHint(x, rect, "Click", "travel");
                // The key range stops at 9 to match the number keys: 4 items show "1-4", 12 items
                // show "1-9".
                x = KeyHint(x, rect, _items.Count > 1 ? $"1-{Mathf.Min(9, _items.Count)}" : "1", "quick travel");
            }

            if (showMap)
            {
                x = KeyHint(x, rect, "Wheel", "zoom");
                x = KeyHint(x, rect, "Drag", "move map");
            }

            KeyHint(x, rect, "Esc", "close");
        }

        private static float KeyHint(float x, Rect row, string key, string action)
        {
            float keyWidth = UiTheme.Width(UiTheme.KeyCap, key) + 14f;
            Rect cap = new Rect(x, row.y + 2f, keyWidth, row.height - 4f);
            UiTheme.Fill(cap, new Color(1f, 1f, 1f, 0.07f), 5f);
            UiTheme.Outline(cap, new Color(1f, 1f, 1f, 0.18f), radius: 5f);
            UiTheme.DrawLabel(cap, key, UiTheme.KeyCap, UiTheme.Text);
            float actionWidth = UiTheme.Width(UiTheme.CardInfo, action);
            UiTheme.DrawLabel(new Rect(cap.xMax + 7f, row.y, actionWidth + 4f, row.height), action, UiTheme.CardInfo, UiTheme.Muted);

            // Right edge of the action text plus a Pad-wide gap, as the next hint's x.
            return cap.xMax + 7f + actionWidth + Pad;
        }

        // Frames this portal and every destination at once; the wheel digs in from there.
        private void FitAll()
        {
            // The source position is included so the viewer's own portal stays in frame even with
            // no destinations.
            _map.Fit(_mapRect, _source.Position, _items.Select(item => item.Position), FitMinMeters);
        }

        /// <summary>
        /// Three 32-unit buttons stacked down the map's top-right corner on a 38-unit pitch: index
        /// 0 is zoom in, 1 is zoom out, 2 is fit. HandleMapInput and DrawMapButtons both place them
        /// through this.
        /// </summary>
        private Rect MapButton(int index) => new Rect(_mapRect.xMax - 12f - 32f, _mapRect.y + 12f + index * 38f, 32f, 32f);

        /// <summary>
        /// Returns -1 outside the map, during a drag, or over a map button, so a button never
        /// doubles as a marker click. Otherwise it returns the index of the marker nearest the
        /// cursor, within 18 pixels.
        /// </summary>
        private int FindMapHover(Vector2 mouse)
        {
            if (!_mapRect.Contains(mouse) || _dragging)
            {
                return -1;
            }

            for (int index = 0; index < 3; index++)
            {
                if (MapButton(index).Contains(mouse))
                {
                    return -1;
                }
            }

            Vector2 local = mouse - _mapRect.position;
            int best = -1;
            float distance = MarkerHitRadius;

            for (int index = 0; index < _items.Count; index++)
            {
                float d = Vector2.Distance(_map.WorldToGui(_mapRect, _items[index].Position), local);

                // Strictly less than, so when two markers are the same distance away, the lower
                // index wins.
                if (d < distance)
                {
                    best = index;
                    distance = d;
                }
            }

            return best;
        }

        // Pan and click are resolved on release: a press that moves is a pan, one that doesn't is a selection.
        private bool HandleMapInput(Vector2 mouse)
        {
            // Returns true only when a release picked a destination. Button presses act at once
            // and return false without starting a press.
            Event e = Event.current;

            switch (e.type)
            {
                case EventType.MouseDown when e.button == 0 && _mapRect.Contains(mouse):
                    {
                        for (int index = 0; index < 3; index++)
                        {
                            if (MapButton(index).Contains(mouse))
                            {
                                // Button zooms focus on the map's centre; the focus point is in
                                // map-local coordinates.
                                Vector2 focus = _mapRect.size / 2f;

                                switch (index)
                                {
                                    case 0:
                                        // Two wheel steps at once: 0.64 here and 1/0.64 = 1.5625
                                        // for the other button.
                                        _map.Zoom(_mapRect, focus, WheelZoom * WheelZoom);
                                        break;
                                    case 1:
                                        _map.Zoom(_mapRect, focus, 1f / (WheelZoom * WheelZoom));
                                        break;
                                    default:
                                        FitAll();
                                        break;
                                }

                                e.Use();

                                return false;
                            }
                        }

                        // Only a press that starts on the map itself arms the drag and release
                        // cases below.
                        _pressedOnMap = true;
                        _dragging = false;
                        _pressPosition = mouse;
                        e.Use();

                        break;
                    }
                case EventType.MouseDrag when _pressedOnMap:
                    {
                        // Once the cursor has moved more than 4 units from the press point, the
                        // rest of this press pans, including the step that crossed the threshold.
                        if (!_dragging && Vector2.Distance(mouse, _pressPosition) > DragThreshold)
                        {
                            _dragging = true;
                        }

                        if (_dragging)
                        {
                            // Pans by this event's delta, not the total distance from the press.
                            _map.Pan(_mapRect, e.delta);
                        }

                        e.Use();

                        break;
                    }
                case EventType.MouseUp when _pressedOnMap:
                    {
                        // A release after a drag selects nothing, even when it lands on a marker.
                        int target = _dragging ? -1 : FindMapHover(mouse);
                        _pressedOnMap = false;
                        _dragging = false;
                        e.Use();

                        if (target >= 0)
                        {
                            Select(_items[target]);

                            return true;
                        }

                        break;
                    }
            }

            return false;
        }

        /// <summary>
        /// Draws only on Repaint. Inside the group, coordinates are map-local. The route goes first
        /// so markers cover it, then labels, the master marker, the other markers, and the hovered
        /// marker and its tooltip last so they sit on top. The outline and buttons are drawn after
        /// EndGroup, because MapButton returns outer coordinates.
        /// </summary>
        private void DrawMap(float scale, int hovered)
        {
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            UiTheme.Fill(_mapRect, UiTheme.Ink);
            _map.Draw(_mapRect, scale);
            GUI.DrawTexture(_mapRect, UiTheme.Vignette);
            GUI.BeginGroup(_mapRect);
            Vector2 size = _mapRect.size;
            float time = Time.unscaledTime;

            Vector2 master = _map.WorldToGui(_mapRect, _source.Position);
            // Same order as _items, so spokes[i] is item i's marker.
            List<Vector2> spokes = _items.Select(item => _map.WorldToGui(_mapRect, item.Position)).ToList();

            if (hovered >= 0)
            {
                DrawRoute(master, spokes[hovered], time);
            }

            // Labels drawn in order and skipped when they would overlap an earlier one - which is what keeps a dense network legible.
            List<Rect> taken = new List<Rect> { MarkerRect(master) };
            // Entry 0 is the master's marker and entry i+1 is item i's, which is why DrawMapLabel
            // gets index + 1 as owner. Each label drawn is appended, so later labels avoid earlier
            // ones.
            taken.AddRange(spokes.Select(MarkerRect));
            Rect bounds = new Rect(Vector2.zero, size);
            DrawMapLabel(taken, bounds, master, "You are here", UiTheme.Gold, -1);

            for (int index = 0; index < _items.Count; index++)
            {
                // The hovered item's label is left out; its tooltip shows the name instead.
                if (index != hovered)
                {
                    DrawMapLabel(taken, bounds, spokes[index], _items[index].DisplayName, UiTheme.Text, index + 1);
                }
            }

            DrawMaster(master, time);

            for (int index = 0; index < _items.Count; index++)
            {
                if (index != hovered)
                {
                    DrawMinor(spokes[index], index, false, time);
                }
            }

            if (hovered >= 0)
            {
                DrawMinor(spokes[hovered], hovered, true, time);
                DrawTooltip(spokes[hovered], _items[hovered], size);
            }

            DrawScaleBar(size);
            GUI.EndGroup();

            UiTheme.Outline(_mapRect, UiTheme.Alpha(UiTheme.Gold, 0.35f), 1.5f);
            DrawMapButtons();

            if (_items.Count == 0)
            {
                DrawEmptyBanner();
            }
        }

        /// <summary>
        /// A 24-unit square centred on the marker, used as an obstacle for labels.
        /// </summary>
        private static Rect MarkerRect(Vector2 marker) => new Rect(marker.x - 12f, marker.y - 12f, 24f, 24f);

        /// <summary>
        /// The label is centred 14 units below its marker and skipped if it meets any taken rect
        /// other than its own marker. An owner of -1 maps to entry 0. A label partly off the map
        /// still draws; only one wholly outside bounds is dropped.
        /// </summary>
        private static void DrawMapLabel(List<Rect> taken, Rect bounds, Vector2 marker, string text, Color color, int owner)
        {
            float width = UiTheme.Width(UiTheme.MapLabel, text) + 6f;
            Rect rect = new Rect(marker.x - width / 2f, marker.y + 14f, width, 20f);

            for (int index = 0; index < taken.Count; index++)
            {
                if (index != (owner < 0 ? 0 : owner) && taken[index].Overlaps(rect))
                {
                    return;
                }
            }

            if (bounds.Overlaps(rect))
            {
                taken.Add(rect);
                UiTheme.Shadowed(rect, text, UiTheme.MapLabel, color, 1f);
            }
        }

        private static void DrawMaster(Vector2 p, float time)
        {
            // A pulse made of two rings on a phase offset, so it reads as a heartbeat rather than a strobe.
            for (int ring = 0; ring < 2; ring++)
            {
                // Each ring cycles every two seconds, and the second trails by half a cycle. It
                // grows from radius 10 to 36 as it fades: at phase 0.25 the radius is 16.5 and the
                // alpha 0.525.
                float phase = Mathf.Repeat(time * 0.5f + ring * 0.5f, 1f);
                UiTheme.Ring(p, 10f + phase * 26f, 2f, UiTheme.Alpha(UiTheme.Gold, (1f - phase) * 0.7f));
            }

            UiTheme.GlowAt(p, 34f, UiTheme.Alpha(UiTheme.Gold, 0.55f));
            UiTheme.Tinted(new Rect(p.x - 13f, p.y - 13f, 26f, 26f), UiTheme.Diamond, UiTheme.Gold);
            UiTheme.Tinted(new Rect(p.x - 5f, p.y - 5f, 10f, 10f), UiTheme.Diamond, new Color(1f, 0.97f, 0.85f));
        }

        private static void DrawMinor(Vector2 p, int index, bool hovered, float time)
        {
            // A hovered marker is larger and gets its own pulse of about 0.83 seconds, growing 14
            // units out as it fades.
            float radius = hovered ? 13f : 10f;
            UiTheme.GlowAt(p, hovered ? 40f : 24f, UiTheme.Alpha(UiTheme.Energy, hovered ? 0.8f : 0.5f));

            if (hovered)
            {
                float phase = Mathf.Repeat(time * 1.2f, 1f);
                UiTheme.Ring(p, radius + 2f + phase * 14f, 2f, UiTheme.Alpha(UiTheme.Energy, 1f - phase));
            }

            UiTheme.Circle(p, radius + 2f, UiTheme.Ink);     // Dark ring behind the fill: the marker reads against a bright biome too
            UiTheme.Circle(p, radius, UiTheme.Energy);
            UiTheme.Ring(p, radius + 1.5f, 1.5f, hovered ? Color.white : new Color(1f, 1f, 1f, 0.55f));

            // Only the first nine markers carry a digit, matching the number keys.
            string key = index < 9 ? (index + 1).ToString() : string.Empty;

            if (key.Length > 0)
            {
                UiTheme.DrawLabel(new Rect(p.x - radius, p.y - radius, radius * 2f, radius * 2f), key, UiTheme.Badge, Color.white);
            }
        }

        // A dotted line with a head and tail fade, so it reads as a direction rather than a divider, and never paints over a marker.
        private static void DrawRoute(Vector2 from, Vector2 to, float time)
        {
            Vector2 delta = to - from;
            float length = delta.magnitude;

            // Under 30 pixels there is no room between the two end gaps for a visible run of dots.
            if (length < 30f)
            {
                return;
            }

            Vector2 direction = delta / length;
            // Dots are 11 units apart and the offset advances 30 units a second, wrapping every
            // 11, so the dots appear to march toward the destination.
            float phase = Mathf.Repeat(time * 30f, 11f);

            for (float t = 16f + phase; t < length - 14f; t += 11f)
            {
                // Fades in over the first 30 units and out over the last 30. On a 100-unit route,
                // the dot at t = 20 gets min(4, 66) / 30 ≈ 0.13.
                float fade = Mathf.Clamp01(Mathf.Min(t - 16f, length - 14f - t) / 30f);
                UiTheme.Circle(from + direction * t, 2.2f, UiTheme.Alpha(Color.Lerp(UiTheme.Gold, UiTheme.Energy, t / length), 0.9f * fade));
            }
        }

        private void DrawTooltip(Vector2 p, PortalEntry item, Vector2 mapSize)
        {
            string info = Describe(item);
            // As wide as the longer of the name and the info line, at least 120, plus 28 for
            // padding.
            float width = Mathf.Max(UiTheme.Width(UiTheme.Tooltip, item.DisplayName), UiTheme.Width(UiTheme.TooltipInfo, info), 120f) + 28f;
            // Starts Pad units right of the marker, centred on it vertically given the 76-unit
            // height.
            Rect rect = new Rect(p.x + Pad, p.y - 38f, width, 76f);

            // The tooltip flips to the marker's left when it would run past the map's right
            // edge.
            if (rect.xMax > mapSize.x - 8f)
            {
                rect.x = p.x - Pad - width;
            }

            // Kept 8 units inside the map's top and bottom edges.
            rect.y = Mathf.Clamp(rect.y, 8f, mapSize.y - rect.height - 8f);
            // A darker copy offset 2 right and 4 down serves as a drop shadow.
            UiTheme.Fill(new Rect(rect.x + 2f, rect.y + 4f, rect.width, rect.height), new Color(0f, 0f, 0f, 0.35f), 9f);
            UiTheme.Fill(rect, new Color(0.08f, 0.07f, 0.065f, 0.96f), 9f);
            UiTheme.Outline(rect, UiTheme.Alpha(UiTheme.Energy, 0.8f), 1.5f, 9f);
            UiTheme.Fill(new Rect(rect.x + 1.5f, rect.y + 10f, 3f, rect.height - 20f), UiTheme.Energy, 1.5f);

            UiTheme.DrawLabel(new Rect(rect.x + 14f, rect.y + 8f, width - 20f, 24f), item.DisplayName, UiTheme.Tooltip, UiTheme.Text);
            UiTheme.DrawLabel(new Rect(rect.x + 14f, rect.y + 29f, width - 20f, 22f), info, UiTheme.TooltipInfo, UiTheme.Muted);
            UiTheme.DrawLabel(new Rect(rect.x + 14f, rect.y + 48f, width - 20f, 22f), "Click to travel", UiTheme.TooltipInfo, UiTheme.Energy);
        }

        // A nice-numbered reference bar in the map's lower-left corner.
        private void DrawScaleBar(Vector2 size)
        {
            // Bar length in GUI units is meters / metersPerUnit.
            float metersPerUnit = _map.MetersPerUnit(_mapRect);
            float[] steps = { 50f, 100f, 200f, 250f, 500f, 1000f, 2000f, 2500f, 5000f, 10000f };
            float meters = steps[0];

            // The largest step that still fits the bar's room.
            foreach (float step in steps)
            {
                // Steps ascend, so the last one that fits wins. At 4 meters per unit, 500 m is 125
                // units and 1000 m would be 250, so the bar shows 500 m. If none fits, the 50 m
                // default is kept even when it is longer than 130.
                if (step / metersPerUnit <= 130f)
                {
                    meters = step;
                }
            }

            float length = meters / metersPerUnit;
            float x = 16f;
            float y = size.y - 20f;
            // A dark backing behind the bar and its label.
            UiTheme.Fill(new Rect(x - 8f, y - Pad, length + 16f, 34f), new Color(0f, 0f, 0f, 0.35f), 6f);
            UiTheme.Fill(new Rect(x, y, length, 2f), UiTheme.Text);
            UiTheme.Fill(new Rect(x, y - 5f, 2f, 7f), UiTheme.Text);
            UiTheme.Fill(new Rect(x + length - 2f, y - 5f, 2f, 7f), UiTheme.Text);
            UiTheme.Shadowed(new Rect(x, y - 21f, length, 18f), FormatDistance(meters), UiTheme.CardInfo, UiTheme.Text);
        }

        private void DrawMapButtons()
        {
            Vector2 mouse = Event.current.mousePosition;
            string[] icons = { "+", "-", "" };        // "" is the fit button, drawn as framing corners below.

            for (int index = 0; index < 3; index++)
            {
                Rect button = MapButton(index);
                bool hover = button.Contains(mouse);
                UiTheme.Fill(button, hover ? UiTheme.Alpha(UiTheme.Energy, 0.55f) : new Color(0.07f, 0.064f, 0.058f, 0.85f), 16f);
                UiTheme.Outline(button, new Color(1f, 1f, 1f, hover ? 0.5f : 0.18f), radius: 16f);

                if (index < 2)
                {
                    UiTheme.DrawLabel(new Rect(button.x, button.y - 1f, button.width, button.height), icons[index], UiTheme.IconButton, UiTheme.Text);
                }
                else
                {
                    Vector2 c = button.center;

                    for (int sx = -1; sx <= 1; sx += 2)
                    {
                        for (int sy = -1; sy <= 1; sy += 2)
                        {
                            Vector2 corner = new Vector2(c.x + sx * 8f, c.y + sy * 8f);
                            // Each pass draws one L-shaped corner 8 units from the centre, from a
                            // 5×2 bar and a 2×5 bar. On the positive side the bars are shifted
                            // back so they end at the corner, which turns the arms inward toward
                            // the centre.
                            UiTheme.Fill(new Rect(sx < 0 ? corner.x : corner.x - 5f, sy < 0 ? corner.y : corner.y - 2f, 5f, 2f), UiTheme.Text);
                            UiTheme.Fill(new Rect(sx < 0 ? corner.x : corner.x - 2f, sy < 0 ? corner.y : corner.y - 5f, 2f, 5f), UiTheme.Text);
                        }
                    }

                    UiTheme.Circle(c, 2.5f, UiTheme.Text);
                }
            }
        }

        // An empty network isn't a fault, so the menu stays open and says what to do about it.
        private void DrawEmptyBanner()
        {
            // Its width is capped at the map width minus 40, and it sits centred near the map's
            // top edge.
            string message = $"No Minor portals linked yet. Build one and choose \"{_network}\" as its Master.";
            float width = Mathf.Min(UiTheme.Width(UiTheme.CardInfo, message) + 40f, _mapRect.width - 40f);
            Rect rect = new Rect(_mapRect.center.x - width / 2f, _mapRect.y + 18f, width, 34f);
            UiTheme.Fill(rect, new Color(0.07f, 0.064f, 0.058f, 0.9f), 17f);
            UiTheme.Outline(rect, UiTheme.Alpha(UiTheme.Gold, 0.4f), radius: 17f);
            UiTheme.DrawLabel(rect, message, UiTheme.CenteredInfo, UiTheme.Text);
        }

        /// <summary>
        /// Beside the map, the list gets its own panel and a 12/10-unit inset. Alone, it uses the
        /// rect as given. Returns true only when a card click selected a destination.
        /// </summary>
        private bool DrawList(Rect rect, int hovered, bool standalone)
        {
            if (!standalone)
            {
                UiTheme.Fill(rect, new Color(1f, 1f, 1f, 0.025f), 10f);
                UiTheme.Outline(rect, new Color(1f, 1f, 1f, 0.07f), radius: 10f);
                rect = new Rect(rect.x + 12f, rect.y + 10f, rect.width - 24f, rect.height - 20f);
            }

            UiTheme.DrawLabel(new Rect(rect.x + 2f, rect.y - 2f, rect.width, 22f), "DESTINATIONS", UiTheme.Overline, UiTheme.Muted);
            // Cards live below the 28-unit heading.
            Rect viewport = new Rect(rect.x, rect.y + 28f, rect.width, rect.height - 28f);

            if (_items.Count == 0)
            {
                _listHover = -1;
                UiTheme.DrawLabel(new Rect(viewport.x + 2f, viewport.y, viewport.width - 4f, 80f), $"No Minor portals linked yet.\nBuild one and choose \"{_network}\" as its Master.", UiTheme.Paragraph, UiTheme.Muted);

                return false;
            }

            // n cards with gaps only between them. With 10 items that is 10 × 68 − 8 = 672, so a
            // 400-unit viewport allows 272 units of scroll.
            float contentHeight = _items.Count * (CardHeight + CardGap) - CardGap;
            _maxScroll = Mathf.Max(0f, contentHeight - viewport.height);
            // Scroll is clamped again here because the item count or viewport size can shrink
            // between frames.
            _scroll = Mathf.Clamp(_scroll, 0f, _maxScroll);

            Event e = Event.current;
            Vector2 mouse = e.mousePosition;
            bool inside = viewport.Contains(mouse);
            int hovering = -1;
            int chosen = -1;
            GUI.BeginGroup(viewport);
            Vector2 local = mouse - viewport.position;

            for (int index = 0; index < _items.Count; index++)
            {
                // Cards narrow by 10 units whenever the scrollbar is shown, so it never covers
                // them.
                Rect card = new Rect(0f, index * (CardHeight + CardGap) - _scroll, viewport.width - (_maxScroll > 0f ? 10f : 0f), CardHeight);

                // Cards wholly above or below the viewport are neither drawn nor hit-tested.
                if (card.yMax < 0f || card.y > viewport.height)
                {
                    continue;
                }

                // The viewport check limits hits to the visible part of a card that is partly
                // scrolled out.
                if (inside && card.Contains(local))
                {
                    hovering = index;

                    // A card is chosen only if the left button goes down and comes back up on that
                    // same card.
                    if (e.type == EventType.MouseDown && e.button == 0)
                    {
                        _pressedCard = index;
                        e.Use();
                    }
                    else if (e.type == EventType.MouseUp && e.button == 0 && _pressedCard == index)
                    {
                        chosen = index;
                        e.Use();
                    }
                }

                DrawCard(card, _items[index], index, index == hovered);
            }

            GUI.EndGroup();

            // Any release clears the pressed card, so a press released elsewhere can't select
            // later.
            if (e.type == EventType.MouseUp)
            {
                _pressedCard = -1;
            }

            if (_maxScroll > 0f)
            {
                Rect track = new Rect(viewport.xMax - 4f, viewport.y, 4f, viewport.height);
                // The thumb's share of the track matches the visible share of the content, with a
                // minimum of 30. A 400-unit viewport over 672 units of content gives about 238.
                float thumb = Mathf.Max(30f, viewport.height * viewport.height / contentHeight);
                float thumbY = track.y + (track.height - thumb) * (_scroll / _maxScroll);
                UiTheme.Fill(track, new Color(1f, 1f, 1f, 0.06f), 2f);
                UiTheme.Fill(new Rect(track.x, thumbY, track.width, thumb), UiTheme.Alpha(UiTheme.Gold, 0.6f), 2f);
            }

            // The list hover is stored only on these event types; on any other event the previous
            // value stays.
            if (e.type == EventType.Repaint || e.type == EventType.MouseMove || e.type == EventType.Layout)
            {
                _listHover = hovering;
            }

            if (chosen >= 0)
            {
                Select(_items[chosen]);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Draws only on Repaint. The badge shows a digit for the first nine items and a bullet
        /// after that.
        /// </summary>
        private void DrawCard(Rect card, PortalEntry item, int index, bool hovered)
        {
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            UiTheme.Fill(card, hovered ? UiTheme.Alpha(UiTheme.Energy, 0.2f) : new Color(1f, 1f, 1f, 0.045f), 9f);
            UiTheme.Outline(card, hovered ? UiTheme.Alpha(UiTheme.Energy, 0.85f) : new Color(1f, 1f, 1f, 0.07f), hovered ? 1.5f : 1f, 9f);
            Vector2 center = new Vector2(card.x + 28f, card.center.y);

            if (hovered)
            {
                UiTheme.GlowAt(center, 30f, UiTheme.Alpha(UiTheme.Energy, 0.6f));
            }

            UiTheme.Circle(center, 15f, hovered ? UiTheme.Energy : UiTheme.Alpha(UiTheme.Energy, 0.75f));
            UiTheme.DrawLabel(new Rect(center.x - 15f, center.y - 15f, 30f, 30f), index < 9 ? (index + 1).ToString() : "•", index < 9 ? UiTheme.Badge : UiTheme.Symbol, Color.white);

            float x = card.x + 54f;
            // Leaves 54 units on the left for the badge and 34 on the right for the chevron.
            float width = card.width - 54f - 34f;
            UiTheme.DrawLabel(new Rect(x, card.y + 7f, width, 26f), item.DisplayName, UiTheme.CardTitle, hovered ? Color.white : UiTheme.Text);
            UiTheme.DrawLabel(new Rect(x, card.y + 31f, width, 22f), Describe(item), UiTheme.CardInfo, UiTheme.Muted);
            UiTheme.DrawLabel(new Rect(card.xMax - 34f, card.y, 26f, card.height), "›", UiTheme.Chevron, hovered ? UiTheme.Energy : UiTheme.Alpha(UiTheme.Muted, 0.6f));
        }

        private string Describe(PortalEntry item)
        {
            Vector3 delta = item.Position - _source.Position;      // y is height, so only the ground plane counts as distance

            // A delta of (300, 50, 400) reads "500 m  ·  NE".
            return $"{FormatDistance(new Vector2(delta.x, delta.z).magnitude)}  ·  {Direction(delta)}";
        }

        // A compass direction rather than a Unity rotation - north is +z in this game.
        private static string Direction(Vector3 delta)
        {
            // Under one meter of horizontal distance there is no meaningful bearing.
            if (new Vector2(delta.x, delta.z).sqrMagnitude < 1f)
            {
                return "here";
            }

            string[] points = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Atan2(x, z) measures clockwise from +z. Repeat folds it into 0..360, and rounding
            // picks the nearest 45° sector. 36.9° gives 0.82, which rounds to 1, NE. 350° gives
            // 7.78, which rounds to 8, and % 8 folds that back to N.
            int sector = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg, 360f) / 45f) % 8;

            return points[sector];
        }

        /// <summary>
        /// 1234 gives "1.2 km" and 2000 gives "2 km". 999.6 stays under the cutoff and prints as
        /// "1000 m".
        /// </summary>
        private static string FormatDistance(float meters) => meters >= 1000f ? $"{meters / 1000f:0.#} km" : $"{meters:0} m";

        /// <summary>
        /// Starts empty so Update and OnGUI can index and count it before the first Refresh.
        /// </summary>
        private List<PortalEntry> _items = new List<PortalEntry>();
        private int _closedFrame = -10;
        /// <summary>
        /// Created with the component and disposed in OnDestroy.
        /// </summary>
        private readonly PortalMap _map = new PortalMap();
        private int _mapHover = -1;                          // The map's hover wins over the list's
        private int _listHover = -1;
        /// <summary>
        /// The card under a left-button press, or -1. DrawList needs the release on this same card
        /// before it selects.
        /// </summary>
        private int _pressedCard = -1;

        /// <summary>
        /// Which region the cursor was over in the latest GUI event; Update reads it to route the
        /// wheel.
        /// </summary>
        private enum Area
        {
            None,
            Map,
            List
        }
    }
}
