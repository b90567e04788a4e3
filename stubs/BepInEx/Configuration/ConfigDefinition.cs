// Stand-in for BepInEx (assembly BepInEx), written for JallaFen: ConfigDefinition and ConfigDescription. Not BepInEx's code.
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Unlike BepInEx's ConfigDefinition, which overloads == and != to compare section and key,
    /// this stub leaves both as reference comparisons, so only Equals matches two separately built
    /// definitions.
    /// </summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] InvalidConfigChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            CheckInvalidConfigChars(section, nameof(section));
            CheckInvalidConfigChars(key, nameof(key));
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        private static void CheckInvalidConfigChars(string value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
            if (value != value.Trim())
            {
                throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", name);
            }
            if (value.Any(c => InvalidConfigChars.Contains(c)))
            {
                throw new ArgumentException(@"Cannot use any of the following characters in section and key names: = \n \t \ "" ' [ ]", name);
            }
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Key, other.Key) && string.Equals(Section, other.Section);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Key, Section);
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }
}
