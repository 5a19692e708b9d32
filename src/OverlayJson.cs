/*
 * Shared helpers over JavaScriptSerializer: a configured serializer, lenient lookups that turn
 * missing, null or wrongly typed values into fallbacks, and a save that writes a .tmp file and
 * then replaces or moves it into place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

internal static class OverlayJson
{
    internal static JavaScriptSerializer New()
    {
        return new JavaScriptSerializer { MaxJsonLength = 33554432, RecursionLimit = 64 };
    }

    internal static Dictionary<string, object> Obj(object value)
    {
        // Any value that is not a JSON object, including null, becomes an empty dictionary, so
        // later lookups fall back instead of throwing.
        return value as Dictionary<string, object> ?? new Dictionary<string, object>();
    }
    internal static object Get(Dictionary<string, object> d, string key)
    {
        object value;
        return d.TryGetValue(key, out value) ? value : null;
    }
    internal static string Str(Dictionary<string, object> d, string key, string fallback = "")
    {
        object value = Get(d, key);
        return value == null ? fallback : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
    internal static double Num(Dictionary<string, object> d, string key, double fallback = 0)
    {
        double value;
        // This goes through Str, so numeric strings also parse. A missing key, unparseable text,
        // infinity or NaN returns fallback.
        return double.TryParse(Str(d, key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
            !double.IsInfinity(value) && !double.IsNaN(value) ? value : fallback;
    }
    internal static bool Bool(Dictionary<string, object> d, string key)
    {
        // Only a boxed true counts; the string "true" gives false.
        return Equals(Get(d, key), true);
    }
    internal static IEnumerable<Dictionary<string, object>> Rows(object value)
    {
        // Strings are excluded because they enumerate as characters, and non-object elements are
        // skipped.
        if (value is IEnumerable && !(value is string))
            foreach (object row in (IEnumerable)value)
            {
                if (row is Dictionary<string, object>) yield return (Dictionary<string, object>)row;
            }
    }
    internal static string Token(string s)
    {
        // Example: "$Foo_Name;" becomes "foo".
        return (s ?? "").Trim('$', ';').Replace("_Name", "").Replace("_name", "").ToLowerInvariant();
    }

    internal static void Save(string file, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
        // The target is only touched after the full write to file.tmp succeeds. File.Replace needs
        // an existing target, hence the Move branch.
        File.WriteAllText(file + ".tmp", New().Serialize(value), new UTF8Encoding(false));
        if (File.Exists(file)) File.Replace(file + ".tmp", file, null);
        else File.Move(file + ".tmp", file);
    }
}
