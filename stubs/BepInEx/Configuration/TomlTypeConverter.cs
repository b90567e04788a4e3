// Stand-in for BepInEx (assembly BepInEx), written for JallaFen: TomlTypeConverter, setting values to and from .cfg text. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        private sealed class Converter
        {
            internal Func<object, Type, string> ToText;
            internal Func<string, Type, object> ToValue;
        }

        /// <summary>
        /// Converters exist only for string, bool, int, long, float, double, enums and
        /// KeyboardShortcut. For types such as byte, short, uint, ulong, decimal, Color or Vector3,
        /// CanConvert therefore gives false and both conversions throw InvalidOperationException,
        /// whereas BepInEx ships converters for all of these.
        /// </summary>
        private static readonly Dictionary<Type, Converter> Converters = new Dictionary<Type, Converter>
        {
            [typeof(string)] = new Converter
            {
                ToText = (value, type) => Escape((string)value),
                // A Windows path written by hand ("C:\Games\...") is kept as it is.
                ToValue = (text, type) => Regex.IsMatch(text, @"^""?\w:\\(?!\\)(?!.+\\\\)") ? text : Unescape(text)
            },
            [typeof(bool)] = new Converter
            {
                ToText = (value, type) => value.ToString().ToLowerInvariant(),
                ToValue = (text, type) => bool.Parse(text)
            },
            [typeof(int)] = new Converter
            {
                ToText = (value, type) => ((int)value).ToString(NumberFormatInfo.InvariantInfo),
                ToValue = (text, type) => int.Parse(text, NumberFormatInfo.InvariantInfo)
            },
            [typeof(long)] = new Converter
            {
                ToText = (value, type) => ((long)value).ToString(NumberFormatInfo.InvariantInfo),
                ToValue = (text, type) => long.Parse(text, NumberFormatInfo.InvariantInfo)
            },
            [typeof(float)] = new Converter
            {
                ToText = (value, type) => ((float)value).ToString(NumberFormatInfo.InvariantInfo),
                ToValue = (text, type) => float.Parse(text, NumberFormatInfo.InvariantInfo)
            },
            [typeof(double)] = new Converter
            {
                ToText = (value, type) => ((double)value).ToString(NumberFormatInfo.InvariantInfo),
                ToValue = (text, type) => double.Parse(text, NumberFormatInfo.InvariantInfo)
            },
            [typeof(Enum)] = new Converter
            {
                ToText = (value, type) => value.ToString(),
                ToValue = (text, type) => Enum.Parse(type, text, true)
            },
            [typeof(KeyboardShortcut)] = new Converter
            {
                ToText = (value, type) => ((KeyboardShortcut)value).Serialize(),
                ToValue = (text, type) => KeyboardShortcut.Deserialize(text)
            }
        };

        public static string ConvertToString(object value, Type valueType)
        {
            Converter converter = GetConverter(valueType);
            if (converter == null)
            {
                throw new InvalidOperationException("Cannot convert from type " + valueType);
            }
            return converter.ToText(value, valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            Converter converter = GetConverter(valueType);
            if (converter == null)
            {
                throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            }
            return converter.ToValue(value, valueType);
        }

        public static bool CanConvert(Type type)
        {
            return GetConverter(type) != null;
        }

        private static Converter GetConverter(Type valueType)
        {
            if (valueType == null)
            {
                throw new ArgumentNullException(nameof(valueType));
            }
            Converter converter;
            if (valueType.IsEnum)
            {
                return Converters[typeof(Enum)];
            }
            return Converters.TryGetValue(valueType, out converter) ? converter : null;
        }

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            StringBuilder builder = new StringBuilder(text.Length + 2);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\0': builder.Append(@"\0"); break;
                    case '\a': builder.Append(@"\a"); break;
                    case '\b': builder.Append(@"\b"); break;
                    case '\t': builder.Append(@"\t"); break;
                    case '\n': builder.Append(@"\n"); break;
                    case '\v': builder.Append(@"\v"); break;
                    case '\f': builder.Append(@"\f"); break;
                    case '\r': builder.Append(@"\r"); break;
                    case '\'': builder.Append(@"\'"); break;
                    case '\\': builder.Append(@"\\"); break;
                    case '"': builder.Append(@"\"""); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            StringBuilder builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length;)
            {
                int next = text.IndexOf('\\', i);
                if (next < 0 || next == text.Length - 1)
                {
                    next = text.Length;
                }
                builder.Append(text, i, next - i);
                if (next >= text.Length)
                {
                    break;
                }
                char c = text[next + 1];
                switch (c)
                {
                    case '0': builder.Append('\0'); break;
                    case 'a': builder.Append('\a'); break;
                    case 'b': builder.Append('\b'); break;
                    case 't': builder.Append('\t'); break;
                    case 'n': builder.Append('\n'); break;
                    case 'v': builder.Append('\v'); break;
                    case 'f': builder.Append('\f'); break;
                    case 'r': builder.Append('\r'); break;
                    case '\'': builder.Append('\''); break;
                    case '"': builder.Append('"'); break;
                    case '\\': builder.Append('\\'); break;
                    default: builder.Append('\\').Append(c); break;
                }
                i = next + 2;
            }
            return builder.ToString();
        }
    }
}
