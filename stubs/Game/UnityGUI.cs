// Stand-in of Unity for this mod: Unity's immediate-mode GUI, events and input (headless), written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;
using RimWorld.Planet;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown,
        MouseUp,
        KeyDown,
        Repaint,
        Layout,
        Used
    }

    public enum KeyCode
    {
        None,
        Return,
        KeypadEnter,
        Escape,
        RightShift,
        LeftShift,
        RightControl,
        LeftControl,
        RightAlt,
        LeftAlt,
        W,
        A,
        S,
        D,
        I
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight
    }

    public partial class Event
    {
        public EventType type;
        public int button;
        public KeyCode keyCode;
        public bool shift;
        public bool control;
        public bool alt;
        public int clickCount;
        public Vector2 mousePosition;

        // Set by HeadlessUI.BeginFrame for the frame's OnGUI pass, null outside a frame (as outside OnGUI).
        public static Event current
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => HeadlessUI.CurrentEvent;
            set => HeadlessUI.CurrentEvent = value;
        }

        public void Use() => type = EventType.Used;
    }

    public static partial class Input
    {
        public static Vector3 mousePosition => new Vector3(HeadlessUI.MousePosition.x, UI.screenHeight - HeadlessUI.MousePosition.y, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKey(KeyCode key) => HeadlessUI.KeysHeld.Contains(key) || HeadlessUI.KeysDownThisFrame.Contains(key);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKeyDown(KeyCode key) => HeadlessUI.KeysDownThisFrame.Contains(key);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetMouseButton(int button) => HeadlessUI.MouseButtonDown == button || HeadlessUI.MouseButtonsHeld.Contains(button);

        public static bool GetMouseButtonDown(int button) => HeadlessUI.MouseButtonDown == button;

        public static bool GetMouseButtonUp(int button) => HeadlessUI.MouseButtonUp == button;
    }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static partial class GUI
    {
        private static string nextControlName;

        public static Color color { get; set; } = Color.white;

        /// <summary>
        /// Draws nothing, unlike Unity, which draws the texture in the rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture2D image) { }

        public static void SetNextControlName(string name) => nextControlName = name;

        public static string GetNameOfFocusedControl() => HeadlessUI.FocusedControl ?? "";

        // The name given by SetNextControlName, handed to the next control drawn.
        public static string TakeNextControlName()
        {
            string name = nextControlName;
            nextControlName = null;
            return name;
        }
    }

    public static partial class GUIUtility
    {
        /// <summary>
        /// Yields 1 whenever any control is focused and 0 otherwise, and setting any value but 0 is
        /// ignored, unlike Unity, which reads and sets the real id of the focused control.
        /// </summary>
        public static int keyboardControl
        {
            get => HeadlessUI.FocusedControl != null ? 1 : 0;
            set { if (value == 0) HeadlessUI.FocusedControl = null; }
        }
    }
}
