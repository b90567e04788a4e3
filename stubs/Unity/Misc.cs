// Stand-in for Unity (UnityEngine), written for JallaFen: Animator, physics and audio components, render/quality settings, SystemInfo and PlayerPrefs. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Keeps its parameters; nothing is animated.
    public class Animator : Behaviour
    {
        private Dictionary<string, bool> m_Bools = new Dictionary<string, bool>();

        public bool GetBool(string name)
        {
            return m_Bools.TryGetValue(name, out bool v) && v;
        }

        public void SetBool(string name, bool value)
        {
            m_Bools[name] = value;
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class Collider : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }
    }

    // Nothing moves: the body keeps its settings.
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public Vector3 velocity { get; set; }
    }

    // No sound is played.
    public sealed class AudioSource : Behaviour
    {
        public void Stop()
        {
        }
    }

    public enum ColorSpace
    {
        Linear = 1
    }

    public enum AnisotropicFiltering
    {
        Enable = 1
    }

    public sealed class RenderSettings : Object
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static bool fog { get; set; }
    }

    public sealed class QualitySettings : Object
    {
        /// <summary>
        /// These values are fixed. Unity reports the settings of the project and of the current
        /// quality level.
        /// </summary>
        public static ColorSpace activeColorSpace
        {
            get { return ColorSpace.Linear; }
        }

        public static int globalTextureMipmapLimit
        {
            get { return 0; }
        }

        public static AnisotropicFiltering anisotropicFiltering
        {
            get { return AnisotropicFiltering.Enable; }
        }

        public static bool streamingMipmapsActive
        {
            get { return false; }
        }
    }

    public enum GraphicsDeviceType
    {
        Null = 4
    }

    public sealed class SystemInfo
    {
        /// <summary>
        /// This is fixed to a device with no graphics. Unity reports the device actually in use,
        /// which is Null only when running without graphics.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType
        {
            get { return GraphicsDeviceType.Null; }
        }

        public static string graphicsDeviceName
        {
            get { return "Null Device"; }
        }

        public static string graphicsDeviceVersion
        {
            get { return "NULL 1.0 [1.0]"; }
        }
    }

    // Kept in memory and written to a text file in Application.persistentDataPath (one "key<TAB>value" a line),
    // read back the first time a value is asked for, so a restart keeps them.
    public class PlayerPrefs
    {
        internal static Dictionary<string, int> values;

        private static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"); }
        }

        private static Dictionary<string, int> Values
        {
            get
            {
                if (values == null) Load();
                return values;
            }
        }

        private static void Load()
        {
            values = new Dictionary<string, int>();
            if (!File.Exists(FilePath)) return;
            foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                string[] parts = line.Split('\t');
                if (parts.Length != 2) continue;
                if (int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                {
                    values[Uri.UnescapeDataString(parts[0])] = value;
                }
            }
        }

        public static void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, int> entry in Values)
            {
                text.Append(Uri.EscapeDataString(entry.Key)).Append('\t').Append(entry.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            File.WriteAllText(FilePath, text.ToString(), Encoding.UTF8);
        }

        public static bool HasKey(string key)
        {
            return Values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            Values.Remove(key);
            Save();
        }

        public static int GetInt(string key, int defaultValue)
        {
            return Values.TryGetValue(key, out int v) ? v : defaultValue;
        }

        /// <summary>
        /// Every change rewrites the whole file at once. Unity keeps changes in memory until Save
        /// is called or the application quits.
        /// </summary>
        public static void SetInt(string key, int value)
        {
            Values[key] = value;
            Save();
        }
    }
}
