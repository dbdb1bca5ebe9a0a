/*
 * Shows a single modal editor for a portal's Master name and, on non-Master portals, the portal's
 * own name. The instance registers itself in Awake, and the static Open fills its fields. Update
 * closes the dialog when the local player is gone, dead or out of menu range, or presses Escape.
 * OnGUI draws the form every frame while a target is set. Enter or the Save button hands both
 * strings back through SetNames, and Close clears the target, which is what hides the dialog.
 */
using UnityEngine;

namespace MasterPortal;

internal sealed class PortalNameDialog : MonoBehaviour
{
    /// <summary>
    /// Stays true through the frame after Close as well as while a target is set. _closedFrame
    /// starts at -10, so a dialog never opened reports false: frameCount is never below -9.
    /// </summary>
    internal static bool IsVisible =>
        _instance != null && (_instance._target != null || Time.frameCount <= _instance._closedFrame + 1);

    /// <summary>
    /// Does nothing until an instance has run Awake. Null strings become empty because the text
    /// fields need a string. The Master list is read once here, so the chips do not change while
    /// the dialog is open.
    /// </summary>
    internal static void Open(HubPortal target, string network, string name)
    {
        if (_instance == null) return;
        _instance._target = target;
        _instance._network = network ?? string.Empty;
        _instance._name = name ?? string.Empty;
        _instance._masters = PortalDirectory.GetMasterNames();
        _instance._openedFrame = Time.frameCount;
        _instance._focusPending = true;
    }

    private void Awake() => _instance = this;
    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    private void Close()
    {
        // Dropping keyboardControl makes the focused text field give up focus so it does not keep
        // taking keys once hidden.
        _target = null;
        _closedFrame = Time.frameCount;
        GUIUtility.keyboardControl = 0;
    }

    private void Save()
    {
        // The target is copied first because Close sets _target to null.
        var target = _target;
        Close();
        if (target != null) target.SetNames(_network, _name);
    }

    private void Update()
    {
        if (_target == null) return;
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || !_target.IsInMenuRange(player))
        {
            Close();
            return;
        }
        if (ZInput.GetKeyDown(KeyCode.Escape)) Close();
    }

    private void OnGUI()
    {
        if (_target == null) return;
        var e = Event.current;
        // A key press that opened the dialog must not also land on it: swallow its press and release.
        if (Time.frameCount == _openedFrame && (e.type == EventType.KeyDown || e.type == EventType.KeyUp))
        { e.Use(); return; }
        if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
        { e.Use(); Save(); return; }
        UiTheme.Ensure();

        // The caller's matrix is restored after EndArea, so other IMGUI drawing is not left
        // scaled.
        var matrix = GUI.matrix;
        var scale = UiTheme.BeginScaled();
        bool master = _target.IsMaster;
        // Chip rows are a ceiling division: 4 Masters at 3 per row give (4 + 2) / 3 = 2 rows. The
        // window is then 330 + 2 * 34 = 398 units tall.
        int chipRows = master || _masters.Count == 0 ? 0 : (_masters.Count + ChipsPerRow - 1) / ChipsPerRow;
        float height = master ? 220f : 330f + chipRows * 34f;
        var rect = UiTheme.Centered(scale, Width, height);
        GUI.Box(rect, GUIContent.none, UiTheme.Window);
        GUILayout.BeginArea(new Rect(rect.x + 18f, rect.y + 12f, rect.width - 36f, rect.height - 24f));
        GUILayout.Label(master ? ModConfig.MasterName.Value : ModConfig.MinorName.Value, UiTheme.Title);
        GUILayout.Space(10f);
        if (master)
        {
            GUILayout.Label("Master name", UiTheme.Label);
            GUI.SetNextControlName(FirstField);
            _network = GUILayout.TextField(_network, 32, UiTheme.Field);
            GUILayout.Label("Minor portals link to this Master by choosing this name.", UiTheme.Hint);
        }
        else
        {
            GUILayout.Label("Master", UiTheme.Label);
            GUI.SetNextControlName(FirstField);
            _network = GUILayout.TextField(_network, 32, UiTheme.Field);
            DrawMasterChips();
            GUILayout.Space(10f);
            GUILayout.Label("Name of this portal", UiTheme.Label);
            _name = GUILayout.TextField(_name, 32, UiTheme.Field);
            GUILayout.Label("This is the name shown in the Master's destination list.", UiTheme.Hint);
        }
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();
        GUILayout.Label("Enter saves, Esc cancels", UiTheme.Hint);
        GUILayout.FlexibleSpace();
        // else-if lets a single event trigger at most one of Cancel or Save.
        if (GUILayout.Button("Cancel", UiTheme.Row, GUILayout.Width(110f), GUILayout.Height(UiTheme.RowHeight))) Close();
        else if (GUILayout.Button("Save", UiTheme.Row, GUILayout.Width(110f), GUILayout.Height(UiTheme.RowHeight))) Save();
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
        GUI.matrix = matrix;
        // Focus is requested once, on a Repaint pass after the field has been named. The target
        // check skips it when Save or Close ran earlier in this pass.
        if (_focusPending && _target != null && e.type == EventType.Repaint)
        {
            _focusPending = false;
            GUI.FocusControl(FirstField);
        }
    }

    private void DrawMasterChips()
    {
        if (_masters.Count == 0)
        {
            GUILayout.Label("No Master built yet: type the name of the Master you are going to build.", UiTheme.Hint);
            return;
        }
        GUILayout.Space(6f);
        // Chips are matched to the typed text through HubPortal.NetworkKey, not by comparing the
        // raw strings.
        var key = HubPortal.NetworkKey(_network);
        for (int start = 0; start < _masters.Count; start += ChipsPerRow)
        {
            GUILayout.BeginHorizontal();
            // Each row holds up to ChipsPerRow chips, and the last row may be shorter.
            for (int i = start; i < start + ChipsPerRow && i < _masters.Count; i++)
            {
                var name = _masters[i];
                if (GUILayout.Button(HubPortal.NetworkKey(name) == key ? "> " + name : name,
                        UiTheme.Chip, GUILayout.Height(28f), GUILayout.MaxWidth(140f)))
                {
                    _network = name;
                    // Clearing keyboard focus lets the Master field show the picked name instead
                    // of the text it was editing.
                    GUIUtility.keyboardControl = 0;
                }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }
    }

    private const float Width = 480f;
    private const int ChipsPerRow = 3;
    private const string FirstField = "MasterPortal_First";
    private static PortalNameDialog _instance;

    private HubPortal _target;
    private string _network = string.Empty;
    private string _name = string.Empty;
    private System.Collections.Generic.List<string> _masters = new();
    private int _openedFrame;
    private int _closedFrame = -10;
    private bool _focusPending;
}
