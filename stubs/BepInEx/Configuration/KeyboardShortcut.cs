// Stand-in for BepInEx (assembly BepInEx), written for JallaFen: KeyboardShortcut, a main key with modifier keys. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Unlike BepInEx's KeyboardShortcut, this stub has no IsDown, IsPressed or IsUp, so a shortcut
    /// here only holds and compares keys and never reads whether they are held.
    /// </summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        // The main key first, then the modifiers without duplicates in KeyCode order.
        private readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) : this(new[] { mainKey }.Concat(modifiers).ToArray())
        {
            if (mainKey == KeyCode.None && modifiers.Any())
            {
                throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
            }
        }

        private KeyboardShortcut(KeyCode[] keys)
        {
            allKeys = keys.Length == 0 || keys[0] == KeyCode.None
                ? new[] { KeyCode.None }
                : new[] { keys[0] }.Concat(keys.Skip(1).Distinct().Where(x => x != keys[0]).OrderBy(x => (int)x)).ToArray();
        }

        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] parts = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x)).ToArray();
                return new KeyboardShortcut(parts);
            }
            catch (SystemException ex)
            {
                ManualLogSource.BepInEx.Log(LogLevel.Error, "Failed to read keybind from settings: " + ex.Message);
                return Empty;
            }
        }

        public string Serialize()
        {
            return allKeys == null ? string.Empty : string.Join(" + ", allKeys.Select(x => x.ToString()));
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut shortcut && MainKey == shortcut.MainKey && Modifiers.SequenceEqual(shortcut.Modifiers);
        }

        public override int GetHashCode()
        {
            if (MainKey == KeyCode.None)
            {
                return 0;
            }
            return allKeys.Aggregate(allKeys.Length, (current, item) => unchecked(current * 31 + (int)item));
        }

        public override string ToString()
        {
            if (MainKey == KeyCode.None)
            {
                return "Not set";
            }
            return string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(c => c.ToString()));
        }
    }
}
