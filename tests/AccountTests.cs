/*
 * Drives account flows end to end through the running app, then checks the back end's rows and the
 * outbox mail file. The flows are creating an account from either login screen, input checks,
 * logging in and out, password reset mails, editing and deleting an account, and a revoked saved
 * login. Each test starts the app through AppTest, calls screen handlers directly and uses Run to
 * advance the engine until a condition holds. Reopen imitates a relaunch by rebuilding the scene
 * while keeping the saved Username preference. ReopenAndLogOutFromEditor builds on Reopen and
 * needs exactly one counted login before it is called.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Parse;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class AccountTests : AppTest
{
    /// <summary>
    /// Expected error texts shared by several tests; they must match what the login screens write
    /// to their error field word for word.
    /// </summary>
    private const string Missing = "Please enter your email and password.", BadEmail = "Please use a valid email address.";

    /// <summary>
    /// True once the anonymous user exists, has a server id and has finished syncing, which is how
    /// the tests know a logout or relaunch has settled.
    /// </summary>
    private static bool AnonRegistered() => User.Instance.Anonymous != null && !string.IsNullOrEmpty(User.Instance.Anonymous.ServerID) && !User.Instance.Anonymous.Syncing;

    /// <summary>
    /// Reads the LoginCount column of the _User row through the admin API; a row with no such value
    /// counts as 0, so a fresh account reads 0.
    /// </summary>
    private static int LoginCount(string id) => (int?)Row("_User", id)["LoginCount"] ?? 0;

    // The app opened again later: the device keeps the saved login and its PlayerPrefs
    private void Reopen()
    {
        // The preference is read before Engine.Reset and written back after it, so the rebuilt
        // scene starts with the saved login whatever the reset does to preferences.
        string username = PlayerPrefs.GetString("Username");
        Engine.Reset();
        PlayerPrefs.SetString("Username", username);
        Input.location.SetPosition(Latitude, Longitude);
        // Scene has a private setter on AppTest, so a subclass can only replace it through
        // reflection; without this, later calls would use the old scene.
        typeof(AppTest).GetProperty("Scene", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, Scene.Build());
        Engine.Tick();
        Engine.SendMessageToAll("OnApplicationFocus", true);
    }

    private void ReopenAndLogOutFromEditor()
    {
        // The id is taken before Reopen because the check that follows looks the row up by it.
        string id = ParseUser.CurrentUser.ObjectId;
        Reopen();
        // The saved login is verified again and counted
        Assert.True(Run(() => User.Instance.Verified && LoginCount(id) == 2));
        Scene.Toolbar.EditProfile();
        // Checked before logout so the later HasKey false shows that logging out removed the saved
        // login.
        Assert.True(PlayerPrefs.HasKey("Username"));
        ((ProfileEditor)Scene.Toolbar.CurrentState).LogoutClicked();
        Assert.True(Run(AnonRegistered));
        Assert.Equal(CloudUser.AccountState.NoAccount, User.Instance.State);
        Assert.Null(ParseUser.CurrentUser);
        Assert.False(PlayerPrefs.HasKey("Username"));
        Assert.IsType<SearchGrid>(Scene.Toolbar.CurrentState);
    }

    private static string Code(string email, int mails = 1)
    {
        // Waits up to 10 seconds until exactly the given number of mails has reached the address,
        // then takes the first six-digit run in the newest one. With mails = 2 this returns the
        // resent code, not the first.
        Assert.True(Run(() => Mails(email).Count == mails, 10));
        return Regex.Match((string)Mails(email).Last()["text"], @"\d{6}").Value;
    }

    // The _User, its DIVRCard and its UserInventory exist, are linked and are the app's own
    private static void AssertAccountRows(string email)
    {
        // Single fails if the address matches no row or more than one, so duplicate accounts are
        // caught here.
        var user = Rows("_User", new { email }).Single();
        Assert.Equal(email, (string)user["username"]);
        // Both links are followed to their rows and compared with the ids the app holds, so a
        // dangling pointer fails as well as a wrong one.
        Assert.Equal(User.Instance.Profile.ServerID, (string)Row("PublicUserData", (string)user["PublicData"]["objectId"])["objectId"]);
        Assert.Equal(User.Instance.UserData.IAP.ServerID, (string)Row("UserInventory", (string)user["Inventory"]["objectId"])["objectId"]);
    }

    [Fact]
    public void CreateAccountThroughDIVRLoginLinksRowsAndMailsCode()
    {
        StartApp();
        string email = CreateAccount();

        AssertAccountRows(email);
        Assert.Equal(CloudUser.AccountState.Verified, User.Instance.State);
        // The toolbar's private m_stack is read by reflection. The welcome popup is the current
        // state, and the profile editor must be the entry at index 1.
        var stack = (List<UIState>)typeof(UIManager).GetField("m_stack", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Scene.Toolbar);
        Assert.IsType<ProfileEditor>(stack[1]);
        Assert.StartsWith("Welcome to DIVR!", ((SystemMessagePopup)Scene.Toolbar.CurrentState).MessageText.text);
        Assert.Matches(@"^\d{6}$", Code(email));
        // A new account counts its first login as 1; later tests build on this count.
        Assert.True(Run(() => LoginCount(ParseUser.CurrentUser.ObjectId) == 1));
    }

    [Fact]
    public void CreateChecksEmailPasswordAndAgeThenUILoginStateCreates()
    {
        StartApp();
        var login = LoginScreen("", "");
        // Each tuple is email, password, age ticked and the expected error. Each case is tried
        // through both create handlers.
        var cases = new[] { (NewEmail(), "", true, Missing), ("diver@example", "secret1", true, BadEmail), ("@example.com", "secret1", true, BadEmail),
            ("diver@example.", "secret1", true, BadEmail), (NewEmail(), "secret1", false, "Please verify your age.") };
        foreach (var (email, password, ofAge, message) in cases)
        {
            login.UsernameField.text = email;
            login.PasswordField.text = password;
            login.IsOfAgeToggle.isOn = ofAge;
            login.OnDIVRCreateClicked();
            Assert.Equal(message, login.ErrorField.text);
            // Cleared between the two handlers so the second assertion can't pass on text left by
            // the first.
            login.ErrorField.text = string.Empty;
            login.OnCreateClicked();
            Assert.Equal(message, login.ErrorField.text);
            // A few frames are run so any late request would show: no dialog opens and no _User
            // row appears for rejected input.
            Engine.RunFrames(5);
            Assert.Empty(AndroidDialog.Open);
            Assert.Empty(Rows("_User", new { username = email }));
        }

        // The password is still "secret1" from the last case, and that case left the age toggle
        // off, so only the toggle is set again.
        string good = NewEmail();
        // Typed in upper case while the rows are checked under the lowercase address. The test
        // therefore expects the account to be stored in lowercase.
        login.UsernameField.text = good.ToUpper();
        login.IsOfAgeToggle.isOn = true;
        login.OnCreateClicked();
        // Waits for the inventory id and the finished profile sync too, so AssertAccountRows sees
        // linked rows.
        Assert.True(Run(() => User.Instance.Verified && User.Instance.UserData.IAP.ServerID != string.Empty && !User.Instance.Profile.Syncing));
        AssertAccountRows(good);
        Assert.NotEmpty(Code(good));
    }

    [Fact]
    public void LogOutFromEditorThenLogInWrongAndRight()
    {
        StartApp();
        string email = CreateAccount();
        string id = ParseUser.CurrentUser.ObjectId;
        string cardId = User.Instance.Profile.ServerID;
        // The display name is changed on the back end only, so the later login must load it from
        // there to pass.
        Admin(HttpMethod.Put, "/classes/PublicUserData/" + cardId, new { DisplayName = "Reef Shark" });
        ReopenAndLogOutFromEditor();

        // Upper-case address with a wrong password: the check expects the mismatch message, not a
        // missing-account one.
        var login = LoginScreen(email.ToUpper(), "wrong1");
        login.OnLoginClicked();
        Assert.True(Run(() => login.ErrorField.text != string.Empty && !login.IsLoading));
        Assert.Equal("Your email or password didn't match.", login.ErrorField.text);
        Assert.Equal(CloudUser.AccountState.NoAccount, User.Instance.State);

        login.PasswordField.text = "secret1";
        login.OnLoginClicked();
        // The false test on login holds once the screen object has been destroyed, meaning the
        // screen closed after success.
        Assert.True(Run(() => User.Instance.Verified && !login));
        Assert.IsType<SearchGrid>(Scene.Toolbar.CurrentState);
        // The count reaches 3 from the creation, the relaunch in ReopenAndLogOutFromEditor and
        // this login.
        Assert.True(Run(() => LoginCount(id) == 3));
        // The fresh PrivateData takes the account's own DIVRCard and inventory from the back end
        Assert.Equal(cardId, User.Instance.Profile.ServerID);
        Assert.True(Run(() => User.Instance.Profile.DisplayName == "Reef Shark"));
        Assert.Equal((string)Row("_User", id)["Inventory"]["objectId"], User.Instance.UserData.IAP.ServerID);
    }

    [Fact]
    public void ForgotPasswordMailsResetOrSaysWhy()
    {
        StartApp();
        string email = NewEmail();
        // The user is created straight through the admin API, so no app mail reaches this address
        // before the reset requests.
        Admin(HttpMethod.Post, "/users", new { username = email, password = "secret1", email });
        var login = LoginScreen(email, "");
        foreach (var (address, message) in new[] { (email, "Password reset email sent successfully! Please check your inbox."),
            (NewEmail(), "We couldn't find an account with that email, is there a typo?"), ("diver@example", BadEmail) })
        {
            login.UsernameField.text = address;
            // Cleared so the wait below sees the message of this request, not the previous one.
            login.ErrorField.text = string.Empty;
            login.SendForgotPasswordEmail();
            Assert.True(Run(() => login.ErrorField.text != string.Empty && !login.IsLoading));
            Assert.Equal(message, login.ErrorField.text);
        }
        // Single holds only if the lookup miss and the malformed address sent nothing, and the
        // created user got no other mail.
        Assert.Contains("request_password_reset?token=", (string)Mails(email).Single()["text"]);
    }

    [Fact]
    public void MultiPartLoginStepsChecksAndCreatesThenLogsIn()
    {
        StartApp();
        var login = (MultiPartLogin)Scene.Toolbar.Push(Scene.Template<MultiPartLogin>());
        InputField user = login.UsernamePanel.GetComponentInChildren<InputField>(true);
        InputField password = login.PasswordPanel.GetComponentInChildren<InputField>(true);
        // Builds a string of the visible panels, for example "UP" when both the username and
        // password panels are active. Each step can then be checked with one comparison.
        System.Func<string> panels = () => (login.MainPanel.activeSelf ? "M" : "") + (login.UsernamePanel.gameObject.activeSelf ? "U" : "") + (login.PasswordPanel.gameObject.activeSelf ? "P" : "");

        login.CreateNewAccountClicked();
        // Back from the username step returns to the main panel alone.
        login.Back();
        Assert.Equal("M", panels());
        login.CreateNewAccountClicked();
        user.text = "diver@example";
        login.Next();
        // An address without a dot after the @ keeps the username panel showing and turns its
        // button red.
        Assert.Equal((Color.red, "U"), (login.UsernameOKButton.image.color, panels()));
        string email = NewEmail();
        user.text = email;
        login.Next();
        Assert.Equal((Color.green, "P"), (login.UsernameOKButton.image.color, panels()));
        password.text = "x";
        login.Next();
        // A one-character password stays on the password panel with a red button, and IsLoading
        // false shows no request started.
        Assert.Equal((Color.red, "P", false), (login.PasswordOKButton.image.color, panels(), login.IsLoading));
        login.Back();
        Assert.Equal("U", panels());
        // The valid address is still in the field, so Next goes straight back to the password
        // panel.
        login.Next();
        password.text = "secret1";
        login.Next();
        Assert.True(Run(() => User.Instance.Verified && !login));
        Assert.Equal(email, (string)Rows("_User", new { username = email }).Single()["email"]);
        Assert.NotEmpty(Code(email));

        // This account's single counted login so far is its creation, as ReopenAndLogOutFromEditor
        // requires.
        ReopenAndLogOutFromEditor();
        login = (MultiPartLogin)Scene.Toolbar.Push(Scene.Template<MultiPartLogin>());
        login.LoginExistingAccountClicked();
        login.UsernamePanel.GetComponentInChildren<InputField>().text = email;
        login.Next();
        login.PasswordPanel.GetComponentInChildren<InputField>().text = "secret1";
        login.Next();
        // The screen stays open after logging in with an existing account here, so the wait is on
        // IsLoading instead of the screen closing. Cancel then returns to the grid.
        Assert.True(Run(() => User.Instance.Verified && !login.IsLoading));
        Assert.Equal(email, ParseUser.CurrentUser.Username);
        login.Cancel();
        Assert.IsType<SearchGrid>(Scene.Toolbar.CurrentState);
    }

    [Fact]
    public void EditAccountChecksInputVerifiesCodeResendsAndDeletes()
    {
        StartApp();
        string email = CreateAccount();
        string id = ParseUser.CurrentUser.ObjectId;
        // The first code comes from the mail sent at creation; it is used below as a wrong code.
        string firstCode = Code(email);
        Scene.Toolbar.ShowMenu();
        // Opens the window from the settings menu each time, so every call returns the window that
        // is current after reopening.
        Func<EditAccountWindow> open = () =>
        {
            ((SettingsMenu)Scene.Toolbar.CurrentState).EditAccountClicked();
            return (EditAccountWindow)Scene.Toolbar.CurrentState;
        };
        var window = open();
        Assert.Equal(email, window.EmailField.text);

        // Both bad inputs are rejected by Save before any code is checked, each with its own
        // message.
        window.EmailField.text = "diver.example.com";
        window.Save();
        Assert.Equal("Your new email address isn't valid.", window.VerifyMessage.text);
        window.EmailField.text = email;
        window.PasswordField.text = "abc12";
        window.Save();
        Assert.Equal("Your new password must be at least 6 characters.", window.VerifyMessage.text);

        window.ReSendVerifyEmail();
        // Waits for the second mail and takes its code, the one the back end now expects.
        string code = Code(email, 2);
        // If the resend produced the same code, "1" is typed; otherwise the stale first code.
        // Either way the entry is wrong.
        window.VerificationField.text = firstCode == code ? "1" : firstCode;
        window.Validate();
        Assert.True(Run(() => !window.IsLoading));
        Assert.Equal("The code you entered wasn't valid.", window.VerifyMessage.text);
        Assert.False(User.Instance.PrivateData.Verified);

        // One Save with the code, a new address and a new password: verified, then saved once, back to the menu
        window.VerificationField.text = code;
        window.EmailField.text = email = NewEmail();
        window.PasswordField.text = "secret2";
        // Console output is captured during the save to count the "PASSWORD CHANGED" lines.
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        window.Save();
        Assert.True(Run(() => User.Instance.PrivateData.Verified && Scene.Toolbar.CurrentState is SettingsMenu && !User.Instance.PrivateData.Dirty && !User.Instance.PrivateData.Syncing));
        // Extra frames after the wait give a second save the time to log, so the single match
        // below means the password was saved once.
        Engine.RunFrames(30);
        // Restored before the assertions so a failure leaves later output on the real console.
        Console.SetOut(console);
        Assert.Single(Regex.Matches(log.ToString(), "PASSWORD CHANGED"));
        Assert.IsType<SettingsMenu>(Scene.Toolbar.CurrentState);
        // The window object still holds its last message after the toolbar has gone back to the
        // menu.
        Assert.Equal("Code Verified!", window.VerifyMessage.text);
        JsonNode user = Row("_User", id);
        // The _User row must have both email and username moved to the new address and be marked
        // verified.
        Assert.Equal((true, email, email), ((bool)user["Verified"], (string)user["email"], (string)user["username"]));
        Assert.Equal(email, User.Instance.PrivateData.Email);

        // Resend with another address typed: saved, and the code goes there
        email = NewEmail();
        window = open();
        window.EmailField.text = email;
        window.ReSendVerifyEmail();
        Assert.NotEmpty(Code(email));
        user = Row("_User", id);
        Assert.Equal((email, email), ((string)user["email"], (string)user["username"]));

        window = open();
        // Adding the user id makes the reason unique to this account, so the DeleteRequest lookups
        // match only this test's row.
        string reason = "Moving away " + id;
        window.DeleteReason.text = reason;
        // The first click only shows the reason field; after five frames no request row exists.
        window.DeleteClicked();
        Assert.True(window.DeleteReason.gameObject.activeSelf);
        Engine.RunFrames(5);
        Assert.Empty(Rows("DeleteRequest", new { Reason = reason }));
        // The second click submits. The wait ends once the request row exists and the app has
        // logged out.
        window.DeleteClicked();
        Assert.True(Run(() => Rows("DeleteRequest", new { Reason = reason }).Count == 1 && ParseUser.CurrentUser == null));
        // The request's Owner pointer must name the deleted account.
        Assert.Equal(id, (string)Rows("DeleteRequest", new { Reason = reason }).Single()["Owner"]["objectId"]);
        Assert.Equal("Success", AndroidMessage.Last.Title);
        Assert.Equal(CloudUser.AccountState.NoAccount, User.Instance.State);
        Assert.IsType<DIVRLogin>(Scene.Toolbar.CurrentState);

        // The new address finds the account for a password reset, and logs in with the new password
        var login = LoginScreen(email, "secret2");
        login.SendForgotPasswordEmail();
        Assert.True(Run(() => Mails(email).Any(m => ((string)m["text"]).Contains("request_password_reset?token="))));
        login.OnLoginClicked();
        Assert.True(Run(() => User.Instance.Verified && ParseUser.CurrentUser?.ObjectId == id));
    }

    [Fact]
    public void RevokedSavedLoginAtStartLogsOutAndAsksToLogIn()
    {
        StartApp();
        CreateAccount();
        string id = ParseUser.CurrentUser.ObjectId;
        // Every session of the user is deleted with the master key, which revokes the saved
        // session token.
        foreach (var session in Rows("_Session", new { user = Pointer("_User", id) }))
        {
            Admin(HttpMethod.Delete, "/classes/_Session/" + (string)session["objectId"]);
        }
        // The back end keeps sessions in a cache for a few seconds
        string token = ParseUser.CurrentUser.SessionToken;
        // Polls /users/me with the old token for up to 20000 ms until the back end refuses it.
        // Without this, Reopen could still be accepted from the cache.
        Assert.True(SpinWait.SpinUntil(() =>
        {
            var me = new HttpRequestMessage(HttpMethod.Get, Url + "/users/me");
            me.Headers.Add("X-Parse-Application-Id", "divr");
            me.Headers.Add("X-Parse-Session-Token", token);
            return !new HttpClient().Send(me).IsSuccessStatusCode;
        }, 20000));

        Reopen();
        // On relaunch the refused saved login is dropped and an anonymous user is registered
        // instead.
        Assert.True(Run(() => ParseUser.CurrentUser == null && AnonRegistered()));
        // Ten more frames confirm the app does not log back in on its own before the login screen
        // check.
        Engine.RunFrames(10);
        Assert.False(User.Instance.LoggedIn);
        Assert.IsType<DIVRLogin>(Scene.Toolbar.CurrentState);
    }
}
