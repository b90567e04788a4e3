// Stand-in for Unity (UnityEngine), written for JallaFen: the host-side frame driver (Host), Time, Input, Screen, Debug and Application. Not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    // Does what the Unity player does around the scripts: steps frames, holds key state, clears everything for tests.
    public static class Host
    {
        private static readonly HashSet<KeyCode> pressedNext = new HashSet<KeyCode>();

        public static Vector2 PointerPosition { get; set; }

        // The key is down during the next Step only.
        public static void Press(KeyCode key)
        {
            pressedNext.Add(key);
        }

        public static void Step()
        {
            Input.down.Clear();
            Input.down.UnionWith(pressedNext);
            pressedNext.Clear();
            List<MonoBehaviour> behaviours = LiveBehaviours();
            foreach (MonoBehaviour b in behaviours)
            {
                if (!b.m_Started && b.isActiveAndEnabled)
                {
                    b.m_Started = true;
                    Lifecycle.Send(b, "Start");
                }
            }
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.m_Started && b.isActiveAndEnabled) Lifecycle.Send(b, "Update");
            }
            foreach (MonoBehaviour b in LiveBehaviours())
            {
                if (b.m_Started && b.isActiveAndEnabled) Lifecycle.Send(b, "LateUpdate");
            }
            foreach (Object o in Registry.Snapshot())
            {
                if (o is ParticleSystem ps && !ps.m_Destroyed) ps.Advance(Time.deltaTime, Time.unscaledDeltaTime);
            }
            Registry.FlushDestroys();
            Input.down.Clear();
            Time.frameCount++;
            Time.time += Time.deltaTime;
            Time.unscaledTime += Time.unscaledDeltaTime;
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            List<MonoBehaviour> result = new List<MonoBehaviour>();
            foreach (Object o in Registry.Snapshot())
            {
                if (o is MonoBehaviour b && !b.m_Destroyed) result.Add(b);
            }
            // Oldest first, as the objects were made.
            result.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return result;
        }

        public static void Reset()
        {
            Registry.Reset();
            pressedNext.Clear();
            Input.down.Clear();
            PointerPosition = Vector2.zero;
            PlayerPrefs.values = null;
            EventSystems.EventSystem.ResetAll();
            Time.frameCount = 0;
            Time.time = 0f;
            Time.unscaledTime = 0f;
        }
    }

    public class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }

        /// <summary>
        /// Both deltas are fixed at 1/60 here, so every Step advances time and unscaledTime by
        /// exactly 1/60 and 60 Steps make one second. In Unity they are measured from each frame's
        /// real length, and deltaTime also follows the time scale.
        /// </summary>
        public static float unscaledDeltaTime
        {
            get { return 1f / 60f; }
        }

        public static float deltaTime
        {
            get { return 1f / 60f; }
        }
    }

    public class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key)
        {
            return down.Contains(key);
        }

        /// <summary>
        /// Gives the same as GetKey in this stub, because a pressed key is down for a single Step
        /// only. In Unity, GetKey stays true for as long as the key is held.
        /// </summary>
        public static bool GetKeyDown(KeyCode key)
        {
            return down.Contains(key);
        }

        public static Vector3 mousePosition
        {
            get { return new Vector3(Host.PointerPosition.x, Host.PointerPosition.y, 0f); }
        }
    }

    public sealed class Screen
    {
        /// <summary>
        /// These are a fixed 1920 by 1080 here, whatever the window. Unity reports the current
        /// screen or window size.
        /// </summary>
        public static int width
        {
            get { return 1920; }
        }

        public static int height
        {
            get { return 1080; }
        }
    }

    public class Debug
    {
        public static void LogError(object message)
        {
            Application.Write(message == null ? "Null" : message.ToString());
        }

        public static void LogException(Exception exception)
        {
            Application.Write(exception.ToString());
        }
    }

    public class Application
    {
        // Where a Linux player keeps its data: unity3d/<company>/<product> under $XDG_CONFIG_HOME, else ~/.config.
        public static string persistentDataPath
        {
            get
            {
                string persistent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "unity3d", "IronGate", "Valheim");
                Directory.CreateDirectory(persistent);
                return persistent;
            }
        }

        // Unity's player log goes to standard error here.
        internal static void Write(string text)
        {
            Console.Error.WriteLine(text);
        }
    }
}
