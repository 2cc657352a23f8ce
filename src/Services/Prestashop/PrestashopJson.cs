using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

/// <summary>
/// Navigation and value helpers over <see cref="JsonElement"/> that replace strongly typed models:
/// simple fields, languages, dates and associations (association.{name}).
/// </summary>
public static class PrestashopJson
{
    /// <summary>Keys are dot-separated; each segment is an object property.</summary>
    public static bool TryGet(this JsonElement element, string path, out JsonElement value)
    {
        value = element;
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return false;

        if (string.IsNullOrEmpty(path))
            return true;

        foreach (var segment in path.Split('.'))
        {
            if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty(segment, out var next)
                 && next.ValueKind != JsonValueKind.Null && next.ValueKind != JsonValueKind.Undefined)
            {
                value = next;
                continue;
            }

            value = default;
            return false;
        }

        return true;
    }

    /// <summary>Language id of a multi-language value entry ({"id":N,...} or {"i":N,...}).</summary>
    private static int LangIdOf(JsonElement entry)
        => entry.Int("id") ?? entry.Int("i") ?? 0;

    private static string LangTextOf(JsonElement entry)
        => entry.ValueKind == JsonValueKind.String ? entry.GetString() : entry.Str("value");

    public static JsonElement? Get(this JsonElement element, string path)
        => element.TryGet(path, out var value) ? value : null;

    public static string Str(this JsonElement element, string path)
    {
        if (!element.TryGet(path, out var v))
            return null;

        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.True or JsonValueKind.False or JsonValueKind.Number => v.GetRawText(),
            _ => v.GetRawText(),
        };
    }

    /// <summary>Number-or-string tolerant decimal (Prestashop often serialises numbers as strings).</summary>
    public static decimal? Dec(this JsonElement element, string path)
    {
        if (!element.TryGet(path, out var v))
            return null;

        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var number))
            return number;

        if (v.ValueKind == JsonValueKind.String
            && decimal.TryParse(v.GetString(), NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var parsed))
            return parsed;

        return null;
    }

    /// <summary>Saturating decimal->int: positive overflow -> int.MaxValue, negative -> int.MinValue.</summary>
    public static int? Int(this JsonElement element, string path)
    {
        var value = element.Dec(path);
        if (!value.HasValue)
            return null;

        if (value.Value > int.MaxValue) return int.MaxValue;
        if (value.Value < int.MinValue) return int.MinValue;
        return (int)Math.Round(value.Value);
    }

    public static long? Long(this JsonElement element, string path)
    {
        var value = element.Dec(path);
        return value.HasValue ? (long)Math.Round(value.Value) : null;
    }

    /// <summary>id shortcut (every resource element carries an "id" attribute).</summary>
    public static long Id(this JsonElement element) => element.Long("id") ?? 0;

    /// <summary>
    /// Boolean with full numeric-string support ("0","0.0","1","1.000000" are boolean false/true — Prestashop
    /// elements routinely carry them as strings) and JSON true/false. An empty string is false.
    /// </summary>
    public static bool? BoolN(this JsonElement element, string path)
    {
        if (!element.TryGet(path, out var v))
            return null;

        switch (v.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Number:
                return v.TryGetDecimal(out var number) ? number != 0 : null;
            case JsonValueKind.String:
                var text = v.GetString()?.Trim();
                if (string.IsNullOrEmpty(text))
                    return false;

                if (bool.TryParse(text, out var asBool))
                    return asBool;

                return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed != 0 : null;
            default:
                return null;
        }
    }

    /// <summary>Boolean decode with a default for missing or undecodable values.</summary>
    public static bool Bool(this JsonElement element, string path, bool defaultValue = false)
        => element.BoolN(path) ?? defaultValue;

    public static DateTime? PsDate(this JsonElement element, string path, TimeZoneInfo timeZone)
        => PsDateHelper.Parse(element.Str(path), timeZone);

    /// <summary>Date at a path read without a shop time zone (as UTC).</summary>
    public static DateTime? Date(this JsonElement element, string path)
        => element.PsDate(path, null);

    /// <summary>Array at a path as a list; empty when the path is missing or not an array.</summary>
    public static IList<JsonElement> Arr(this JsonElement element, string path)
        => element.TryGet(path, out var array) && array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray().ToList()
            : new List<JsonElement>();

    /// <summary>Associated node wrapper -> list (handles the single-object case ("association/categories")).</summary>
    public static IList<JsonElement> Assoc(this JsonElement element, string name)
    {
        if (!element.TryGet("association." + name, out var node))
            return new List<JsonElement>();

        return node.ValueKind switch
        {
            JsonValueKind.Object => new List<JsonElement> { node },
            JsonValueKind.Array => node.EnumerateArray()
                .Where(item => item.ValueKind is JsonValueKind.Object or JsonValueKind.String or JsonValueKind.Number)
                .ToList(),
            _ => new List<JsonElement>(),
        };
    }

    /// <summary>Ids inside an association (node items are objects with "id", sometimes plain ids).</summary>
    public static IList<long> AssocIds(this JsonElement element, string name)
        => element.Assoc(name)
            .Select(item => item.ValueKind == JsonValueKind.Object ? item.Long("id") ?? 0 :
                    item.ValueKind == JsonValueKind.String ? long.TryParse(item.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0 :
                    item.TryGetInt64(out var number) ? number : 0)
            .Where(id => id > 0)
            .Distinct()
            .ToList();

    /// <summary>
    /// Language holder: either a plain string, a multi-language list ([{id, value}, ...]) or
    /// {"language":[...]}. Falls back to the fallback language's entry when the selected language
    /// has no value; a single entry is used when no language is selected.
    /// </summary>
    public static string Lang(this JsonElement element, string path, int languageId, int fallbackLanguageId = 0)
    {
        if (!element.TryGet(path, out var raw))
            return null;

        string LangOf(JsonElement array, int want, int fallback)
        {
            var entries = array.EnumerateArray().ToList();
            var selected = entries.FirstOrDefault(entry => LangIdOf(entry) == want);

            var value = selected.ValueKind != JsonValueKind.Undefined ? LangTextOf(selected) : null;
            if (!string.IsNullOrEmpty(value) || fallback == 0 || fallback == want)
                return value ?? (entries.Count == 1 && want == 0 ? LangTextOf(entries[0]) : null);

            var fallbackEntry = entries.FirstOrDefault(entry => LangIdOf(entry) == fallback);
            return fallbackEntry.ValueKind != JsonValueKind.Undefined ? LangTextOf(fallbackEntry) : value;
        }

        return raw.ValueKind switch
        {
            JsonValueKind.String => raw.GetString(),
            JsonValueKind.Number => raw.GetRawText(),
            JsonValueKind.Object when raw.TryGet("language", out var inner) =>
                inner.ValueKind == JsonValueKind.Array ? LangOf(inner, languageId, fallbackLanguageId) : LangTextOf(inner),
            JsonValueKind.Object => LangTextOf(raw),
            JsonValueKind.Array => LangOf(raw, languageId, fallbackLanguageId),
            _ => null,
        };
    }

    /// <summary>All language variants of a multi-language value as languageId -> value (eg. category names).</summary>
    public static IDictionary<int, string> Langs(this JsonElement element, string path)
    {
        var result = new Dictionary<int, string>();
        if (!element.TryGet(path, out var raw))
            return result;

        if (raw.ValueKind == JsonValueKind.Object && raw.TryGet("language", out var inner))
            raw = inner;

        switch (raw.ValueKind)
        {
            case JsonValueKind.String:
                result[0] = raw.GetString();
                break;
            case JsonValueKind.Number:
                result[0] = raw.GetRawText();
                break;
            case JsonValueKind.Object:
                result[LangIdOf(raw)] = LangTextOf(raw);
                break;
            case JsonValueKind.Array:
                foreach (var entry in raw.EnumerateArray())
                    result[LangIdOf(entry)] = LangTextOf(entry);
                break;
        }

        return result;
    }

    /// <summary>Array items as strings, dropping empty entries.</summary>
    public static IList<string> Strings(this JsonElement element, string path)
        => element.Arr(path)
            .Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() : item.GetRawText())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToList();

    /// <summary>Parse a raw JSON string into a detached, thread-safe element (clone owns its backing document).</summary>
    public static JsonElement Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return default;

        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }

    public static string ToJson(this JsonElement element)
        => element.ValueKind == JsonValueKind.Undefined ? null : element.GetRawText();
}
