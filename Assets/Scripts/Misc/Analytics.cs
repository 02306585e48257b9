using System.Collections.Generic;
using Parse;

/// <summary>
/// Sends one analytics event carrying a single key/value pair.
/// </summary>
public static class Analytics
{
    public static void Track(string eventName, string key, string value)
    {
        // The returned task is not awaited, so the caller never waits and never sees a send
        // failure.
        ParseAnalytics.TrackEventAsync(eventName, new Dictionary<string, string> { { key, value } });
    }
}
