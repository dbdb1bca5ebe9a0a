// Stand-in for the Unity engine (UnityEngine): the host's side of frames, scenes and layers, for the game stand-in, the start and tests.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public static partial class Simulation
{
    private static List<GuiItem> _lastGui = new List<GuiItem>();

    internal static bool InFrame { get; private set; }

    // What the last Repaint drew as text, in screen pixels.
    public static IReadOnlyList<GuiItem> LastGui => _lastGui;

    // One frame: time, input, Start, Update, coroutines, LateUpdate, then the GUI passes.
    public static void Step(float deltaTime = 0.02f)
    {
        Time.Advance(deltaTime);
        Event[] events = Queue.ToArray();
        Queue.Clear();
        Vector2 mouseBefore = _frameMouse;
        _frameMouse = _mouse;
        Input.BeginFrame(events);
        InFrame = true;
        try
        {
            MonoBehaviour[] all = MonoBehaviour.Snapshot();
            foreach (MonoBehaviour b in all)
            {
                if (!b._started && b.Runs)
                {
                    b._started = true;
                    b.Call(b.Messages.Start);
                }
            }

            foreach (MonoBehaviour b in all)
            {
                if (b._started && b.Runs)
                {
                    b.Call(b.Messages.Update);
                }
            }

            foreach (MonoBehaviour b in all)
            {
                if (!b._destroyed && b.gameObject.activeInHierarchy)
                {
                    b.AdvanceCoroutines();
                }
            }

            foreach (MonoBehaviour b in all)
            {
                if (b._started && b.Runs)
                {
                    b.Call(b.Messages.LateUpdate);
                }
            }

            Gui(all.Where(b => b.Messages.OnGUI != null).ToArray(), events, mouseBefore);
        }
        finally
        {
            InFrame = false;
            Object.FlushPending();
        }
    }

    // One OnGUI pass per event: Layout, each input event in order, then Repaint.
    private static void Gui(MonoBehaviour[] behaviours, Event[] events, Vector2 mouseBefore)
    {
        var passes = new List<Event> { new Event { type = EventType.Layout, _mouse = mouseBefore } };
        passes.AddRange(events.Select(e => e.Copy()));
        passes.Add(new Event { type = EventType.Repaint, _mouse = _mouse });
        var drawn = new List<GuiItem>();
        foreach (Event e in passes)
        {
            GUI.Drawn = e.type == EventType.Repaint ? drawn : null;
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.Runs)
                {
                    Event.current = e;
                    GUI.Begin(b);
                    b.Call(b.Messages.OnGUI);
                }
            }
        }

        Event.current = null;
        GUI.Drawn = null;
        _lastGui = drawn;
    }

    // The end of a world: every game object not kept by DontDestroyOnLoad goes; assets stay.
    public static void UnloadScene()
    {
        foreach (Object o in Object.Live())
        {
            if (o is GameObject go && !go._destroyed && (object)go.transform._parent == null && !go._keep)
            {
                go.DestroyNow();
            }
        }
    }

    public static void DefineLayer(int layer, string name) => LayerMask.Names[layer] = name;
}
