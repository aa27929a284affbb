// Replacement for Easy Save 3's static ES3 class (ships with the game). Works on real files: each save file is text,
// one line per key, "key<TAB>type<TAB>base64(value)". Values are strings, bools, numbers, enums, and arrays or lists
// of those. Relative paths resolve under ES3.SaveFolder, which is this replacement's own (the host sets it; default
// the current directory).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

public static class ES3
{
    // The replacement's own: where relative save paths resolve.
    public static string SaveFolder { get; set; } = Environment.CurrentDirectory;

    public static void Save<T>(string key, T value, string filePath)
    {
        var entries = Read(filePath);
        entries[key] = (TypeName(typeof(T)), Encode(Write(value, typeof(T))));
        WriteAll(filePath, entries);
    }

    public static T Load<T>(string key, string filePath)
    {
        // A missing file ends here in KeyNotFoundException, because Read gives an empty table for
        // it; Easy Save 3 throws FileNotFoundException when the file does not exist.
        if (!Read(filePath).TryGetValue(key, out var entry))
            throw new KeyNotFoundException($"Key \"{key}\" was not found in file \"{filePath}\".");
        return (T)Parse(Decode(entry.value), typeof(T));
    }

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static void DeleteKey(string key, string filePath)
    {
        var entries = Read(filePath);
        if (entries.Remove(key)) WriteAll(filePath, entries);
    }

    public static bool FileExists(string filePath) => File.Exists(Resolve(filePath));

    public static void DeleteFile(string filePath)
    {
        string path = Resolve(filePath);
        if (File.Exists(path)) File.Delete(path);
    }

    // ---- files ----

    private static string Resolve(string filePath) => Path.IsPathRooted(filePath) ? filePath : Path.Combine(SaveFolder, filePath);

    private static Dictionary<string, (string type, string value)> Read(string filePath)
    {
        var entries = new Dictionary<string, (string, string)>();
        string path = Resolve(filePath);
        if (!File.Exists(path)) return entries;
        foreach (string line in File.ReadAllLines(path))
        {
            string[] parts = line.Split('\t');
            if (parts.Length == 3) entries[Decode(parts[0])] = (parts[1], parts[2]);
        }
        return entries;
    }

    private static void WriteAll(string filePath, Dictionary<string, (string type, string value)> entries)
    {
        string path = Resolve(filePath);
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllLines(path, entries.Select(e => $"{Encode(e.Key)}\t{e.Value.type}\t{e.Value.value}"));
    }

    private static string Encode(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
    private static string Decode(string s) => Encoding.UTF8.GetString(Convert.FromBase64String(s));

    // ---- values ----

    // A collection becomes its elements, each encoded, joined by commas; a null collection is "~".
    private static string Write(object value, Type type)
    {
        Type element = ElementType(type);
        if (element == null) return Scalar(value);
        if (value == null) return "~";
        return string.Join(",", ((IEnumerable)value).Cast<object>().Select(v => Encode(Scalar(v))));
    }

    private static object Parse(string text, Type type)
    {
        Type element = ElementType(type);
        if (element == null) return ParseScalar(text, type);
        if (text == "~") return null;
        var items = text.Length == 0 ? new string[0] : text.Split(',');
        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
        foreach (string item in items) list.Add(ParseScalar(Decode(item), element));
        if (!type.IsArray) return list;
        Array array = Array.CreateInstance(element, list.Count);
        list.CopyTo(array, 0);
        return array;
    }

    // For the reader's eye only: the value's C#-like type name.
    private static string TypeName(Type type) => type.IsGenericType
        ? type.Name.Split('`')[0] + "<" + string.Join(",", type.GetGenericArguments().Select(TypeName)) + ">"
        : type.Name;

    /// <summary>
    /// Only arrays and List&lt;T&gt; count as collections here, so a HashSet or Dictionary falls to
    /// Scalar and is written with ToString; Easy Save 3 serializes those types as collections.
    /// </summary>
    private static Type ElementType(Type type)
    {
        if (type.IsArray) return type.GetElementType();
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return type.GetGenericArguments()[0];
        return null;
    }

    private static string Scalar(object value) => value switch
    {
        null => "",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    /// <summary>
    /// Only strings, enums and IConvertible types parse here: Convert.ChangeType throws
    /// InvalidCastException for a type such as Vector3, which Easy Save 3 can store.
    /// </summary>
    private static object ParseScalar(string text, Type type)
    {
        if (type == typeof(string)) return text;
        if (type.IsEnum) return Enum.Parse(type, text);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
