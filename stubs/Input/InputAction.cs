// Stand-in for Unity's input system: InputAction bound to a keyboard path, and a Keyboard the host presses keys on.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public struct CallbackContext { }

        public string name { get; }
        public string binding { get; }
        public bool enabled { get; private set; }

        public InputAction(string name, string binding) { this.name = name; this.binding = binding; }
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public bool WasPressedThisFrame() => enabled && binding != null && Keyboard.WasPressed(binding);
    }

    public static class Keyboard
    {
        static readonly object gate = new object();
        static readonly Dictionary<string, int> presses = new Dictionary<string, int>();
        static int lastFrame;

        // Host call: presses a key ("<Keyboard>/f6" or "f6"); the next frame run by EngineLoop.Step sees it.
        public static void Press(string path)
        {
            lock (gate) { Forget(); presses[Key(path)] = Time.frameCount + 1; }
        }

        internal static bool WasPressed(string path)
        {
            lock (gate) { Forget(); return presses.TryGetValue(Key(path), out var frame) && frame == Time.frameCount; }
        }

        // A frame count that went back (EngineLoop.Reset) drops presses made for the old count.
        static void Forget()
        {
            if (Time.frameCount < lastFrame) presses.Clear();
            lastFrame = Time.frameCount;
        }

        static string Key(string path) =>
            (path.StartsWith("<Keyboard>/", StringComparison.OrdinalIgnoreCase) ? path.Substring(11) : path).Trim().ToLowerInvariant();
    }
}
