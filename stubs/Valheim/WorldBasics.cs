// Stand-in for Valheim (assembly_valheim), written for JallaFen: Vector2i, Utils, the stable string hash and the game version. Not the game's code.
using System;
using UnityEngine;

[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public static readonly Vector2i zero = new Vector2i(0, 0);

    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i v0, Vector2i v1)
    {
        return v0.x == v1.x && v0.y == v1.y;
    }

    public static bool operator !=(Vector2i v0, Vector2i v1)
    {
        return !(v0 == v1);
    }

    public bool Equals(Vector2i other)
    {
        return this == other;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector2i other && this == other;
    }

    public override int GetHashCode()
    {
        return x.GetHashCode() ^ (y.GetHashCode() << 2);
    }

    public override string ToString()
    {
        return "(" + x + ", " + y + ")";
    }
}

public static class StringExtensionMethods
{
    // Valheim's stable hash (the same value on every machine and run), used for prefab names and ZDO keys.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int num = 5381;
            int num2 = num;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                num = ((num << 5) + num) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0')
                {
                    break;
                }
                num2 = ((num2 << 5) + num2) ^ str[i + 1];
            }
            return num + num2 * 1566083941;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        return GetPrefabName(gameObject.name);
    }

    // "Sword(Clone)" and "Sword (1)" are both "Sword".
    public static string GetPrefabName(string name)
    {
        int end = name.IndexOfAny(new[] { '(', ' ' });
        return end >= 0 ? name.Substring(0, end) : name;
    }

    // The first transform of that name under parent, searched depth first.
    internal static Transform FindChild(Transform parent, string name)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.name == name)
            {
                return child;
            }
            Transform found = FindChild(child, name);
            if (found)
            {
                return found;
            }
        }
        return null;
    }
}

[Serializable]
public struct GameVersion
{
    public int m_major;
    public int m_minor;
    public int m_patch;

    public GameVersion(int major, int minor, int patch)
    {
        m_major = major;
        m_minor = minor;
        m_patch = patch;
    }

    public string ToRawString()
    {
        return m_major + "." + m_minor + "." + m_patch;
    }

    public override string ToString()
    {
        return ToRawString();
    }
}

public static class Version
{
    public static GameVersion CurrentVersion { get; } = new GameVersion(1, 0, 16);

    /// <summary>
    /// The argument is ignored here and the version is fixed; the game appends its build hash when
    /// includeMercurialHash is true.
    /// </summary>
    public static string GetVersionString(bool includeMercurialHash = false)
    {
        return CurrentVersion.ToString();
    }
}
