// Stand-in for the game's ZInput (keyboard and mouse state), written from the plug-in's calls.
// The host sets the keys: held keys, and keys pressed this frame (GetKeyDown is true for one frame; the
// frame loop clears them at its end, or the host calls EndFrame).

using System.Collections.Generic;
using UnityEngine;

public static class ZInput
{
    private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> s_releaseAtEnd = new HashSet<KeyCode>();

    static ZInput()
    {
        Frame.EndOfFrame += EndFrame;
    }

    /// <summary>Host: a key goes down (and stays held) or comes up.</summary>
    public static void SetKey(KeyCode key, bool down)
    {
        if (!down) s_held.Remove(key);
        else if (s_held.Add(key)) s_down.Add(key);
    }

    /// <summary>Host: a key is pressed and released within the next frame.</summary>
    public static void Press(KeyCode key)
    {
        SetKey(key, true);
        s_releaseAtEnd.Add(key);
    }

    /// <summary>Ends the frame: this frame's presses are over.</summary>
    public static void EndFrame()
    {
        s_down.Clear();
        foreach (KeyCode key in s_releaseAtEnd) s_held.Remove(key);
        s_releaseAtEnd.Clear();
    }

    public static bool GetKey(KeyCode key, bool logWarning = true) => s_held.Contains(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_down.Contains(key);
}
