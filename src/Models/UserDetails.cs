/*
 * Keeps the cached account details as one LiteDB record, holding the account data as a raw JSON
 * string plus a separately stored logo. Properties marked BsonIgnore are computed from that JSON
 * on every read. The reader helpers parse JsonData afresh each time and look for the key at the
 * root, then under a data object, then under a user object. Wrong value kinds, missing keys and
 * parse errors give null, 0, a caller-given default or an empty list rather than an exception.
 */
using LiteDB;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BRIREREL.Models;

public class UserDetails
{
    /// <summary>
    /// Defaults to 1, so every instance built without setting it shares the same key.
    /// </summary>
    [BsonId]
    public int Id { get; set; } = 1;

    /// <summary>
    /// Raw account JSON that each computed property below reparses on every read; an empty string
    /// makes them all return their defaults.
    /// </summary>
    public string JsonData { get; set; } = "";

    public string CompanyLogoData { get; set; } = "";

    public DateTime LastUpdated { get; set; } = DateTime.Now;

    /// <summary>
    /// Looks in order at the root object, then root.data, then root.user, and returns the first
    /// string found. For example, {"name":5,"data":{"name":"B"}} gives "B", because the root value
    /// is a number and is skipped.
    /// </summary>
    private string GetStringProperty(string propertyName)
    {
        if (string.IsNullOrEmpty(JsonData))
        {
            return null;
        }

        // Malformed JSON, or a root that is not an object (TryGetProperty then throws), is
        // swallowed and ends in the null below.
        try
        {
            using var doc = JsonDocument.Parse(JsonData);
            var root = doc.RootElement;

            if (root.TryGetProperty(propertyName, out var directProp) &&
                directProp.ValueKind == JsonValueKind.String)
            {
                return directProp.GetString();
            }

            if (root.TryGetProperty("data", out var dataElement) &&
                dataElement.ValueKind == JsonValueKind.Object &&
                dataElement.TryGetProperty(propertyName, out var dataProp) &&
                dataProp.ValueKind == JsonValueKind.String)
            {
                return dataProp.GetString();
            }

            if (root.TryGetProperty("user", out var userElement) &&
                userElement.ValueKind == JsonValueKind.Object &&
                userElement.TryGetProperty(propertyName, out var userProp) &&
                userProp.ValueKind == JsonValueKind.String)
            {
                return userProp.GetString();
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// Uses the same three-place search as GetStringProperty, matching only JSON numbers and
    /// returning 0 when nothing matches.
    /// </summary>
    private int GetIntProperty(string propertyName)
    {
        if (string.IsNullOrEmpty(JsonData))
        {
            return 0;
        }

        try
        {
            using var doc = JsonDocument.Parse(JsonData);
            var root = doc.RootElement;

            if (root.TryGetProperty(propertyName, out var directProp) &&
                directProp.ValueKind == JsonValueKind.Number)
            {
                // GetInt32 throws for values such as 2.5 or values beyond the int range. The catch
                // then returns 0 at once, so {"machine_count":2.5,"data":{"machine_count":3}}
                // gives 0, not 3.
                return directProp.GetInt32();
            }

            if (root.TryGetProperty("data", out var dataElement) &&
                dataElement.ValueKind == JsonValueKind.Object &&
                dataElement.TryGetProperty(propertyName, out var dataProp) &&
                dataProp.ValueKind == JsonValueKind.Number)
            {
                return dataProp.GetInt32();
            }

            if (root.TryGetProperty("user", out var userElement) &&
                userElement.ValueKind == JsonValueKind.Object &&
                userElement.TryGetProperty(propertyName, out var userProp) &&
                userProp.ValueKind == JsonValueKind.Number)
            {
                return userProp.GetInt32();
            }
        }
        catch (Exception)
        {
        }

        return 0;
    }

    [BsonIgnore]
    public string CompanyLogo
    {
        get
        {
            // A non-empty stored logo takes precedence; otherwise the company_logo string from the
            // JSON is used, or null when it is absent.
            if (!string.IsNullOrEmpty(CompanyLogoData))
            {
                return CompanyLogoData;
            }
            return GetStringProperty("company_logo");
        }
    }

    [BsonIgnore]
    public string Name => GetStringProperty("name");

    [BsonIgnore]
    public string Email => GetStringProperty("email");

    [BsonIgnore]
    public int MachineCount => GetIntProperty("machine_count");

    [BsonIgnore]
    public int MachineLimit => GetIntProperty("machine_limit");

    [BsonIgnore]
    public string BsauPrefix => GetStringProperty("bsau_prefix");

    /// <summary>
    /// Per-user gate on the Showroom feature. Defaults to true when the
    /// `showroom_enabled` key is missing from the user JSON.
    /// </summary>
    public bool ShowroomEnabled => GetBoolProperty("showroom_enabled", defaultValue: true);

    /// <summary>
    /// Reads a possibly-missing bool from the user JSON and
    /// the usual data/user wrappers. Returns defaultValue on any
    /// missing/invalid shape.
    /// </summary>
    private bool GetBoolProperty(string propertyName, bool defaultValue)
    {
        // Unlike the string and int readers, this returns the caller's default rather than a fixed
        // value when the JSON is empty or invalid, or the key is missing.
        if (string.IsNullOrEmpty(JsonData)) return defaultValue;
        try
        {
            using var doc = JsonDocument.Parse(JsonData);
            var root = doc.RootElement;

            // GetObject yields a default JsonElement when data or user is missing; its kind is
            // Undefined, so the check below skips it, along with non-object values.
            foreach (var parent in new[] { root, GetObject(root, "data"), GetObject(root, "user") })
            {
                if (parent.ValueKind != JsonValueKind.Object) continue;
                // Only real JSON true or false values count. A string such as "false" is skipped,
                // so the search moves on and can end at the default.
                if (parent.TryGetProperty(propertyName, out var prop)
                    && (prop.ValueKind == JsonValueKind.True || prop.ValueKind == JsonValueKind.False))
                {
                    return prop.GetBoolean();
                }
            }
        }
        catch (Exception) { }
        return defaultValue;
    }

    private static JsonElement GetObject(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var child) ? child : default;

    /// <summary>
    /// Custom buttons from the user JSON → custom_buttons. Same wrapper logic as
    /// GetStringProperty so the array is found whether it's flat or under data/user.
    /// Returns a fresh list every call so callers can't accidentally mutate shared state.
    /// </summary>
    [BsonIgnore]
    public List<CustomButton> CustomButtons
    {
        get
        {
            var list = new List<CustomButton>();
            if (string.IsNullOrEmpty(JsonData)) return list;

            try
            {
                using var doc = JsonDocument.Parse(JsonData);
                var root = doc.RootElement;

                // Takes the first array found at the root, under data or under user; a
                // custom_buttons key that is not an array falls through to the next location.
                JsonElement? arr = null;
                if (root.TryGetProperty("custom_buttons", out var direct) && direct.ValueKind == JsonValueKind.Array)
                    arr = direct;
                else if (root.TryGetProperty("data", out var dataObj) && dataObj.ValueKind == JsonValueKind.Object
                         && dataObj.TryGetProperty("custom_buttons", out var dataArr) && dataArr.ValueKind == JsonValueKind.Array)
                    arr = dataArr;
                else if (root.TryGetProperty("user", out var userObj) && userObj.ValueKind == JsonValueKind.Object
                         && userObj.TryGetProperty("custom_buttons", out var userArr) && userArr.ValueKind == JsonValueKind.Array)
                    arr = userArr;

                if (arr is null) return list;

                foreach (var item in arr.Value.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    var label = item.TryGetProperty("label", out var l) && l.ValueKind == JsonValueKind.String ? l.GetString() ?? "" : "";
                    var url   = item.TryGetProperty("url",   out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() ?? "" : "";
                    // A button needs both a non-empty label and a non-empty url. For example,
                    // [{"label":"Help","url":""},{"label":"Site","url":"x"}] yields only the Site
                    // button.
                    if (string.IsNullOrEmpty(label) || string.IsNullOrEmpty(url)) continue;
                    list.Add(new CustomButton { Label = label, Url = url });
                }
            }
            catch (Exception) { }

            return list;
        }
    }
}
