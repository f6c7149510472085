// Stand-in for ES3 (Easy Save 3), the game's save API, backed by real files: one file per save name,
// relative to the working directory, holding a "key = value" line per key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

public static class ES3
{
    public static void Save<T>(string key, T value, string filePath)
    {
        Dictionary<string, string> values = Read(filePath);
        values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        File.WriteAllLines(filePath, values.Select(pair => pair.Key + " = " + pair.Value));
    }

    public static T Load<T>(string key, string filePath, T defaultValue) =>
        Read(filePath).TryGetValue(key, out string text)
            ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
            : defaultValue;

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    private static Dictionary<string, string> Read(string filePath) =>
        File.Exists(filePath)
            ? File.ReadAllLines(filePath).Where(line => line.Contains(" = "))
                .ToDictionary(line => line.Substring(0, line.IndexOf(" = ", StringComparison.Ordinal)),
                    line => line.Substring(line.IndexOf(" = ", StringComparison.Ordinal) + 3))
            : new Dictionary<string, string>();
}
