/*
 * Stores rendered monster icons as single files on disk and manages the folders that hold them.
 * Key and Setup build the identity string of a render, and FileName and Label turn inputs into
 * file and folder names. Write and Read serialise the pixels behind a header that repeats the key,
 * so a file written for different settings fails to load instead of showing the wrong image.
 * TryLoad and Save wrap Read and Write with file handling, and Save publishes each file through a
 * temporary one. RemoveStale, Clear and Count walk the folders afterwards, and the Mix overloads
 * and Hash share one 64-bit byte hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace JallaFen
{
    internal static class IconDiskCache
    {
        /// <summary>
        /// Every header carries this value, and Read rejects any file that stores a different one.
        /// </summary>
        internal const int FormatVersion = 1;
        internal const string Extension = ".icon";
        private const string Temporary = ".tmp";
        /// <summary>
        /// Longest prefix of a look that FileName keeps before it appends a hash.
        /// </summary>
        private const int LookLength = 32;

        /// <summary>
        /// Starting value of the 64-bit hash; each step xors in one byte and then multiplies by
        /// HashPrime.
        /// </summary>
        internal const ulong HashStart = 14695981039346656037UL;
        private const ulong HashPrime = 1099511628211UL;

        /// <summary>
        /// Joins every input into one string that Write stores in the header and Read compares byte
        /// for byte. Changing any part, even the linear or gamma flag, makes existing files fail to
        /// load. The model value is written as 16 hex digits.
        /// </summary>
        internal static string Key(string look, IconLayout layout, int render, string game, string mod, string build, string setup, bool linear, string environment, ulong model)
        {
            return "JallaFen monster icon|render " + render + "|look " + look + "|layout " + layout + "|game " + game + "|mod " + mod + " " + build + "|setup " + setup + (linear ? "|linear" : "|gamma") + "|graphics " + environment + "|model " + model.ToString("x16");
        }

        /// <summary>
        /// Condenses a game build and a plugin list into eight hex digits. Sorting ordinally first
        /// makes the result independent of list order, and duplicates are kept, so they change it.
        /// A null list hashes like an empty one. The 64-bit hash is folded to 32 bits by xoring its
        /// two halves.
        /// </summary>
        internal static string Setup(string gameBuild, IEnumerable<string> plugins)
        {
            List<string> names = new List<string>();
            if (plugins != null) names.AddRange(plugins);
            names.Sort(StringComparer.Ordinal);
            ulong hash = Mix(Mix(HashStart, gameBuild), names.Count);
            foreach (string name in names) hash = Mix(hash, name);
            return ((uint)(hash ^ (hash >> 32))).ToString("x8");
        }

        internal static string Label(string game, string mod, string build, int render)
        {
            // Clean caps the label at 96 characters and replaces anything other than ASCII
            // letters, digits, '.', '-' and '_'.
            return Clean("game-" + game + "_mod-" + mod + "-" + build + "_render-" + render, 96);
        }

        internal static string FileName(string look, IconLayout layout)
        {
            // A look that had to be shortened or sanitised gets a hash of its full text, so names cannot collide.
            string name = Clean(look, LookLength);
            if (name != look) name = name + "_" + ((uint)Hash(look)).ToString("x8");
            // For example, the look "Troll" passes Clean unchanged and becomes "Troll_", then the
            // layout's enum number, then ".icon". The suffix uses only the low 32 bits of Hash.
            return name + "_" + ((int)layout).ToString() + Extension;
        }

        internal static string TemporaryPath(string path)
        {
            // ChangeExtension replaces ".icon", so "a.icon" becomes "a." plus eight random hex
            // digits plus ".tmp". Path.GetExtension then reports ".tmp", which is how Sweep
            // recognises leftover temporaries.
            return Path.ChangeExtension(path, Guid.NewGuid().ToString("N").Substring(0, 8) + Temporary);
        }

        private static string Clean(string text, int length)
        {
            // Characters are copied until length is reached, so longer text is truncated, not
            // rejected. Null or empty text, or a length of zero, yields "_", so a name is never
            // empty.
            StringBuilder result = new StringBuilder(Math.Min(text?.Length ?? 0, length));
            if (!string.IsNullOrEmpty(text))
                foreach (char ch in text)
                {
                    if (result.Length == length) break;
                    result.Append(ch < 128 && (char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == '_') ? ch : '_');
                }
            return result.Length <= 0 ? "_" : result.ToString();
        }

        internal static ulong Mix(ulong hash, int value)
        {
            // Feeds the four bytes of value lowest first; for example, -1 mixes four 0xFF bytes.
            for (int index = 0; index < 4; ++index) { hash ^= (byte)(value >> (index * 8)); hash *= HashPrime; }
            return hash;
        }

        internal static ulong Mix(ulong hash, float value)
        {
            // The explicit layout overlays the float on an int, so the exact bit pattern is hashed
            // and 0f and -0f give different results.
            FloatBits bits = new FloatBits { Float = value };
            return Mix(hash, bits.Bits);
        }

        internal static ulong Mix(ulong hash, string text)
        {
            // Distinguish "no value" from an empty value when tuple segments are optional.
            if (text == null) return Mix(hash, -1);
            // Mixing the length first keeps "ab" then "c" apart from "a" then "bc". Each char then
            // adds its low byte, then its high byte.
            hash = Mix(hash, text.Length);
            foreach (char ch in text) { hash ^= (byte)ch; hash *= HashPrime; hash ^= (byte)(ch >> 8); hash *= HashPrime; }
            return hash;
        }

        internal static ulong Hash(string text)
        {
            return Mix(HashStart, text);
        }

        // This validates cache integrity and partial writes, not an attacker.
        private static uint Checksum(byte[] data, int length)
        {
            // Covers only the first length bytes, so extra bytes in a larger buffer do not affect
            // it.
            uint hash = 2166136261U;
            for (int index = 0; index < length; ++index) { hash ^= data[index]; hash *= 16777619U; }
            return hash;
        }

        internal static void Write(Stream stream, string key, int width, int height, byte[] rgba)
        {
            int length = width * height * 4;
            byte[] text = Encoding.UTF8.GetBytes(key);
            // leaveOpen is true: disposing the writer flushes it but leaves the caller's stream
            // open.
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // Read mirrors this order exactly: magic bytes, then four little-endian Int32
                // values (version, width, height, key byte count), then the key bytes with no
                // prefix, the checksum and the pixels.
                writer.Write(Magic);
                writer.Write(FormatVersion);
                writer.Write(width); writer.Write(height);
                writer.Write(text.Length); writer.Write(text);
                writer.Write(Checksum(rgba, length));
                writer.Write(rgba, 0, length);
            }
        }

        internal static bool Read(Stream stream, string key, int width, int height, byte[] rgba)
        {
            int length = width * height * 4;
            byte[] text = Encoding.UTF8.GetBytes(key);
            // The exact size is checked before anything is read. For a 64x64 icon and a 40-byte
            // key it must be 4 + 16 + 40 + 4 + 16384 = 16448 bytes, so a truncated or padded file
            // fails here. Stream.Length needs a seekable stream.
            if (rgba == null || rgba.Length < length || stream.Length != Magic.Length + 16 + text.Length + 4 + length) return false;
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                foreach (byte expected in Magic) if (reader.ReadByte() != expected) return false;
                if (reader.ReadInt32() != FormatVersion || reader.ReadInt32() != width || reader.ReadInt32() != height || reader.ReadInt32() != text.Length) return false;
                foreach (byte expected in text) if (reader.ReadByte() != expected) return false;
                uint checksum = reader.ReadUInt32();
                // Read may return fewer bytes than requested, so this loops, and a zero return
                // means the stream ended early. Pixels land in rgba as they arrive, so after a
                // false result the buffer may already be partly overwritten.
                for (int offset = 0; offset < length; )
                {
                    int read = reader.Read(rgba, offset, length - offset);
                    if (read <= 0) return false;
                    offset += read;
                }
                return Checksum(rgba, length) == checksum;
            }
        }

        internal static bool TryLoad(string path, string key, int width, int height, byte[] rgba, out Exception error)
        {
            error = null;
            try
            {
                // A missing file is an ordinary miss and returns false with error null. An
                // exception also returns false but fills error, so callers can tell the two cases
                // apart.
                if (!File.Exists(path)) return false;
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    return Read(stream, key, width, height, rgba);
            }
            catch (Exception exception)
            {
                error = exception;
                return false;
            }
        }

        internal static bool Save(string path, string key, int width, int height, byte[] rgba, out Exception error)
        {
            error = null;
            string temporary = TemporaryPath(path);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The temporary name is random, and CreateNew refuses to overwrite an existing
                // file. The finished file appears under path only through the move.
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    Write(stream, key, width, height, rgba);
                // File.Move fails when the target exists, so the old file is deleted first.
                // Between these two steps TryLoad sees no file and reports a miss.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temporary, path);
                return true;
            }
            catch (Exception exception)
            {
                error = exception;
                // A failed cleanup is swallowed, so error keeps the exception from the save
                // itself.
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch (Exception) { }
                return false;
            }
        }

        internal static int RemoveStale(string root, string keep, out Exception error)
        {
            // Deletes icons from every version folder except keep, plus leftover temporaries
            // everywhere, and returns the number of icons deleted.
            return Sweep(root, keep, false, out error);
        }

        internal static int Clear(string root, string keep, out Exception error)
        {
            // Works like RemoveStale but also empties keep. The keep folder itself is never
            // deleted.
            return Sweep(root, keep, true, out error);
        }

        internal static int Count(string folder)
        {
            int count = 0;
            try { if (!Directory.Exists(folder)) return 0;
                // Only the folder itself is counted, not subfolders, and the extension match
                // ignores case. If an error occurs, the count reached so far is returned.
                foreach (string file in Directory.GetFiles(folder)) if (string.Equals(Path.GetExtension(file), Extension, StringComparison.OrdinalIgnoreCase)) ++count; }
            catch (Exception) { }
            return count;
        }

        // Never recurse below the immediate version directories, and never follow a reparse point.
        private static int Sweep(string root, string keep, bool everything, out Exception error)
        {
            error = null;
            int removed = 0;
            try
            {
                // Trimming trailing separators makes GetFileName return the last folder name. Only
                // a folder named icons whose parent is named JallaFen passes, ignoring case;
                // anything else is reported through error and nothing is deleted.
                string icons = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!string.Equals(Path.GetFileName(icons), "icons", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(Path.GetFileName(Path.GetDirectoryName(icons)), "JallaFen", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Not the JallaFen icon cache: " + root);
                if (!Directory.Exists(icons)) return 0;
                foreach (string directory in Directory.GetDirectories(icons))
                {
                    if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0)
                    {
                        bool current = string.Equals(Path.GetFileName(directory), keep, StringComparison.OrdinalIgnoreCase);
                        foreach (string file in Directory.GetFiles(directory))
                        {
                            string extension = Path.GetExtension(file);
                            bool temporary = string.Equals(extension, Temporary, StringComparison.OrdinalIgnoreCase);
                            // Temporaries are deleted in every folder, including keep, but are not
                            // counted. Icon files are always deleted outside keep, and inside keep
                            // only when everything is true. Other files are left alone.
                            if (temporary || string.Equals(extension, Extension, StringComparison.OrdinalIgnoreCase) && (!current || everything))
                            {
                                // A failed deletion records only the first error, and the sweep
                                // continues with the next file.
                                try { File.Delete(file); if (!temporary) ++removed; }
                                catch (Exception exception) { error = error ?? exception; }
                            }
                        }
                        if (!current)
                        {
                            // The delete is not recursive and is tried only when the folder is
                            // empty, so a folder holding other files or subfolders stays.
                            try { if (Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory, false); }
                            catch (Exception exception) { error = error ?? exception; }
                        }
                    }
                }
            }
            catch (Exception exception) { error = error ?? exception; }
            return removed;
        }

        private static readonly byte[] Magic = new byte[] { 0x47, 0x43, 0x49, 0x43 };

        [StructLayout(LayoutKind.Explicit)] private struct FloatBits
        {
            [FieldOffset(0)] internal float Float;
            [FieldOffset(0)] internal int Bits;
        }
    }
}
