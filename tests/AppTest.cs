/*
 * Base class for the app tests, run one at a time in the same process. Each test builds the scene
 * through the app's host, and the back end is reached over HTTP. The constructor clears client
 * state left by earlier tests and picks a location free of other players. StartApp must be called
 * before any helper that uses Scene. The static helpers read and write back end rows with the
 * master key and read sent mails from a JSON-lines outbox file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Parse;
using Realtime.Messaging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts the app from a clean engine through the host's Scene, against the running back end.
/// </summary>
public abstract class AppTest : IDisposable
{
    /// <summary>
    /// One client shared by all admin calls.
    /// </summary>
    private static readonly HttpClient s_http = new HttpClient();
    private static readonly System.Random s_random = new System.Random();

    /// <summary>
    /// Both locations come from the environment when set, otherwise from local defaults; Outbox is
    /// the JSON-lines file that Mails reads.
    /// </summary>
    protected static readonly string Url = Environment.GetEnvironmentVariable("PARSE_SERVER_URL") ?? "http://127.0.0.1:1337/parse";
    protected static readonly string Outbox = Path.Combine(Environment.GetEnvironmentVariable("DIVR_DATA_DIR") ?? "/tmp/divr-parse", "outbox.jsonl");

    protected Scene Scene { get; private set; }
    protected float Latitude { get; private set; }
    protected float Longitude { get; private set; }

    protected AppTest()
    {
        // Logs out any leftover Parse user and resets the engine and messenger first, so no
        // session or scene from an earlier test carries over.
        ParseUser.LogOutAsync().Wait();
        Engine.Reset();
        RealtimeMessenger.Reset();
        // Every static delegate field, public or not, on these three types is set to null so
        // handlers set by an earlier test cannot fire in this one.
        foreach (Type type in new[] { typeof(ChatPushManager), typeof(TokenReceipt), typeof(AndroidInAppPurchaseManager) })
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (typeof(Delegate).IsAssignableFrom(field.FieldType))
                {
                    field.SetValue(null, null);
                }
            }
        }
        AndroidDialog.Open.Clear();
        AndroidMessage.Open.Clear();
        // A place of its own for each test, with no divers of earlier tests near
        do
        {
            // Latitude falls in [-60, 60) and longitude in [-170, 170); for example NextDouble 0.5
            // gives 0 for both.
            Latitude = (float)(s_random.NextDouble() * 120 - 60);
            Longitude = (float)(s_random.NextDouble() * 340 - 170);
        }
        // A point is drawn again while any GeoPresence row lies within the $maxDistance of it by a
        // $nearSphere query.
        while (Rows("GeoPresence", new { Location = new Dictionary<string, object> { { "$nearSphere", new { __type = "GeoPoint", latitude = Latitude, longitude = Longitude } },
            { "$maxDistance", 0.08 } } }).Count > 0);
    }

    public void Dispose()
    {
        // xUnit disposes each test's instance, so the engine is reset after every test as well as
        // before it.
        Engine.Reset();
    }

    // Runs the host's start: scene built, focus given, anonymous user registered
    protected void StartApp(bool gps = true)
    {
        // With gps false no position is set, for tests that start without a location.
        if (gps)
        {
            Input.location.SetPosition(Latitude, Longitude);
        }
        Scene = Scene.Build();
        Engine.Tick();
        Engine.SendMessageToAll("OnApplicationFocus", true);
        // Waits until the anonymous user is registered and synced and the config has an
        // AreaUnlockProfiles value readable as an int.
        Assert.True(Run(() => User.Instance.Anonymous != null && !string.IsNullOrEmpty(User.Instance.Anonymous.ServerID) && !User.Instance.Anonymous.Syncing && ParseConfig.CurrentConfig.TryGetValue("AreaUnlockProfiles", out int n)));
    }

    // A private field of the app's, as a test reads what the screen holds
    protected static T Field<T>(object owner, string name)
    {
        // Looks only at instance fields of the owner's exact type that aren't public, and throws
        // if the name isn't found there.
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    protected static bool Run(Func<bool> done, float seconds = 30)
    {
        // The result is what Engine.RunUntil reports for the condition within the given seconds,
        // 30 by default; callers wrap it in Assert.True.
        return Engine.RunUntil(done, seconds);
    }

    protected static string NewEmail()
    {
        // The GUID is formatted without hyphens and cut to 12 hex characters, giving a fresh
        // address per call such as "diver" plus 12 hex digits at example.com.
        return "diver" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@example.com";
    }

    // Creates an account the way a person does: login screen, fields, create, dialog answered yes
    protected string CreateAccount(string email = null, string password = "secret1")
    {
        email = email ?? NewEmail();
        LoginScreen(email, password).OnDIVRCreateClicked();
        // The create handler opens a confirmation dialog; answering YES lets creation go on.
        AndroidDialog.Last.Answer(AndroidDialogResult.YES);
        // Waits for the profile, its sync, the inventory id and the NewUser flag, so callers can
        // read all account rows at once.
        Assert.True(Run(() => User.Instance.Verified && User.Instance.Profile.Registered && !User.Instance.Profile.Syncing
            && User.Instance.UserData.IAP != null && User.Instance.UserData.IAP.ServerID != string.Empty && User.Instance.NewUser));
        return email;
    }

    // The login screen pushed and filled in, age ticked
    protected DIVRLogin LoginScreen(string email, string password)
    {
        // The argument is false in every call shown, and the cast expects the pushed state to be a
        // DIVRLogin.
        Scene.Toolbar.PushLogin(false);
        var login = (DIVRLogin)Scene.Toolbar.CurrentState;
        login.UsernameField.text = email;
        login.PasswordField.text = password;
        login.IsOfAgeToggle.isOn = true;
        return login;
    }

    // Logs in through the login screen, back on the grid once verified
    protected void LogIn(string email)
    {
        LoginScreen(email, "secret1").OnLoginClicked();
        Assert.True(Run(() => User.Instance.Verified && Scene.Toolbar.CurrentState is SearchGrid));
    }

    // The back end as an administrator sees it (master key)
    protected static JsonNode Admin(HttpMethod method, string path, object body = null)
    {
        var request = new HttpRequestMessage(method, Url + path);
        // Application id and master key come from the environment when set, otherwise from local
        // defaults.
        request.Headers.Add("X-Parse-Application-Id", Environment.GetEnvironmentVariable("PARSE_APP_ID") ?? "divr");
        request.Headers.Add("X-Parse-Master-Key", Environment.GetEnvironmentVariable("PARSE_MASTER_KEY") ?? "divr-master");
        if (body != null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }
        // The request is sent synchronously and the body is parsed whatever the status, so an
        // error reply comes back as its JSON instead of throwing.
        HttpResponseMessage response = s_http.Send(request);
        return JsonNode.Parse(response.Content.ReadAsStringAsync().Result);
    }

    protected static JsonNode Row(string className, string id)
    {
        // Users live under /users/, other classes under /classes/{name}/.
        return Admin(HttpMethod.Get, (className == "_User" ? "/users/" : "/classes/" + className + "/") + id);
    }

    protected static JsonArray Rows(string className, object where)
    {
        // The where object is serialized to JSON and escaped into the query string; only the
        // results array is returned.
        return Admin(HttpMethod.Get, "/classes/" + className + "?where=" + Uri.EscapeDataString(JsonSerializer.Serialize(where)))["results"].AsArray();
    }

    protected static object Pointer(string className, string id)
    {
        // The Parse pointer shape, for where clauses that match a pointer column such as a
        // session's user.
        return new Dictionary<string, string> { { "__type", "Pointer" }, { "className", className }, { "objectId", id } };
    }

    protected static List<JsonNode> Mails(string to)
    {
        // No outbox file yet means no mail has been written, so an empty list is returned instead
        // of an error.
        if (!File.Exists(Outbox))
        {
            return new List<JsonNode>();
        }
        // Lines keep file order, so Last is the newest mail to that exact address.
        return File.ReadAllLines(Outbox).Select(l => JsonNode.Parse(l)).Where(m => (string)m["to"] == to).ToList();
    }
}
