// Stand-in for the Easy Save 3 asset the game saves with: keys per save file, kept in memory for the process.
using System.Collections.Generic;

public static class ES3
{
    // Save file name -> key -> value.
    public static readonly Dictionary<string, Dictionary<string, object>> Files = new Dictionary<string, Dictionary<string, object>>();

    public static void Save<T>(string key, T value, string filePath)
    {
        if (!Files.TryGetValue(filePath, out var f)) Files[filePath] = f = new Dictionary<string, object>();
        f[key] = value;
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
        => Files.TryGetValue(filePath, out var f) && f.TryGetValue(key, out var v) && v is T t ? t : defaultValue;

}
