using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Values kept on the device, over PlayerPrefs.
/// </summary>
public static class SaveSystem
{
    public static bool KeyExists(string key)
    {
        return PlayerPrefs.HasKey(key);
    }

    public static string GetString(string key, string defaultValue)
    {
        return PlayerPrefs.GetString(key, defaultValue);
    }

    public static void SetString(string key, string value)
    {
        PlayerPrefs.SetString(key, value);
    }

    /// <summary>
    /// A missing or unparsable value returns defaultValue; RoundtripKind keeps the Kind written by
    /// SetDate.
    /// </summary>
    public static DateTime GetDate(string key, DateTime defaultValue)
    {
        DateTime date;
        if (DateTime.TryParse(PlayerPrefs.GetString(key, string.Empty), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date))
        {
            return date;
        }
        return defaultValue;
    }

    /// <summary>
    /// The round-trip "o" format keeps full precision and the Kind, so GetDate gets back the same
    /// value.
    /// </summary>
    public static void SetDate(string key, DateTime date)
    {
        PlayerPrefs.SetString(key, date.ToString("o", CultureInfo.InvariantCulture));
    }
}
