/*
 * Reports whether a BepInEx keyboard shortcut fires this frame, reading keys through Valheim's
 * ZInput. The main key must go down this frame and every modifier must be held. Any key whose read
 * throws is remembered and then counts as not pressed.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using UnityEngine;

namespace JallaFen
{
    internal static class ShortcutInput
    {
        internal static bool Down(KeyboardShortcut shortcut)
        {
            // An unbound main key (KeyCode.None) never fires. The main key is read as a fresh
            // press (down = true, GetKeyDown), while each modifier below is read as held (GetKey).
            if (shortcut.MainKey == KeyCode.None || !Read(shortcut, shortcut.MainKey, true)) { return false; }
            if (shortcut.Modifiers != null)
            {
                foreach (KeyCode modifier in shortcut.Modifiers)
                {
                    if (!Read(shortcut, modifier, false)) { return false; }
                }
            }
            return true;
        }

        private static readonly HashSet<int> Unreadable = new HashSet<int>();
        private static bool Read(KeyboardShortcut shortcut, KeyCode key, bool down)
        {
            // A key that threw once stays in Unreadable and returns false from then on, without
            // another ZInput call or warning. The Count check skips the hash lookup in the usual
            // case where no key has failed.
            if (Unreadable.Count > 0 && Unreadable.Contains((int)key)) { return false; }
            try { return down ? ZInput.GetKeyDown(key, false) : ZInput.GetKey(key, false); }
            catch (System.Exception error)
            {
                Unreadable.Add((int)key);
                Plugin.WarnOnce("Shortcut " + shortcut + " uses " + key + ", a key Valheim cannot read; it is ignored", error);
                return false;
            }
        }
    }
}
