// Stand-in for the game's Localization, StringExtensionMethods.GetStableHashCode and Utils:
// $tokens replaced from a dictionary (unknown ones left as they are), a stable string hash and
// prefab names, written for this project from the bundle's callers.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Localization
{
    private static Localization m_instance;
    private static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");

    public static Localization instance => m_instance ??= new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string value)
    {
        m_translations[key.TrimStart('$')] = value;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }

    // The token's text with $1, $2, ... replaced by words.
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = words.Length - 1; i >= 0; i--) result = result.Replace("$" + (i + 1), words[i]);
        return result;
    }
}

public static class StringExtensionMethods
{
    // FNV-1a: the same number for the same text on every run and machine.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    // The name without the "(Clone)" that a copy of a prefab gets.
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
}
