/*
 * Drives the profile screens end to end through UI states on the toolbar's stack, then reads the
 * back-end rows they wrote with Row and Rows. NewDiverEditor creates an account and walks past the
 * welcome popup and picture screen to reach the editor. ViewOwnProfile opens the viewer and digs
 * it out of the toolbar's private stack, because a verification window sits on top of it. Tests
 * fill fields, call the save entry points and wait with Run until the back end matches. Some then
 * rebuild the scene to show the saved values load back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

public class ProfileTests : AppTest
{
    // A new account: the editor comes up by itself with a welcome popup; closing it opens the picture screen, back returns
    private ProfileEditor NewDiverEditor()
    {
        StartApp();
        CreateAccount();
        // The popup is awaited through Run, as elsewhere for state that appears only after
        // back-end work finishes.
        Assert.True(Run(() => Scene.Toolbar.CurrentState is SystemMessagePopup));
        var welcome = (SystemMessagePopup)Scene.Toolbar.CurrentState;
        Assert.StartsWith("Welcome to DIVR!", welcome.MessageText.text);
        welcome.CloseClicked();
        Assert.IsType<ProfileImageManager>(Scene.Toolbar.CurrentState);
        Scene.Toolbar.CurrentState.PopFromStack();
        // Frames let the pop finish, so CurrentState is the editor beneath; the cast throws if
        // anything else is on top.
        Engine.RunFrames(10);
        return (ProfileEditor)Scene.Toolbar.CurrentState;
    }

    private ProfileViewer ViewOwnProfile()
    {
        Scene.Toolbar.ViewProfile(User.Instance.Profile);
        // an account whose e-mail isn't verified yet gets the verification screen over the viewer
        Assert.IsType<EditAccountWindow>(Scene.Toolbar.CurrentState);
        // m_stack is private, so reflection reads it; Single throws if the stack holds no viewer
        // or more than one.
        return ((List<UIState>)typeof(UIManager).GetField("m_stack", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(Scene.Toolbar)).OfType<ProfileViewer>().Single();
    }

    [Fact]
    public void EditProfileSavesEveryFieldAndShowsThemAgain()
    {
        ProfileEditor editor = NewDiverEditor();
        // A first-time editor hides Cancel and starts the dive count at "0"; the reloaded editor
        // below shows Cancel instead.
        Assert.False(editor.CancelButton.gameObject.activeSelf);
        Assert.Equal("0", editor.DiveCountField.text);
        // A code unique to each run, so the FriendReferral query below counts only the row this
        // save makes.
        string code = "friend" + Guid.NewGuid().ToString("N").Substring(0, 8);
        editor.DisplayNameField.text = "Reef Rider";
        editor.HeadlineText.text = "Wrecks please";
        editor.BirthMonth.text = "7";
        editor.BirthYear.text = "1985";
        editor.FemaleToggle.isOn = true;
        // A blank dive count is saved as 0 (see the joined row below), not rejected.
        editor.DiveCountField.text = "";
        editor.NitroxToggle.isOn = true;
        editor.TechnicalToggle.isOn = true;
        editor.CertificationField.value = 3;
        // CertSliderChanged is called by hand so the label and flag panel react to the new slider
        // value.
        editor.CertSliderChanged();
        editor.Description.text = "Cave and wreck diver";
        editor.HomeCity.text = "Cairns";
        editor.ChatPrivacyToggle.isOn = true;
        editor.FriendReferral.text = code;
        Assert.True(Run(() => editor.CertificationLabel.text == "Rescue Diver"));
        // With level 3 chosen and Nitrox and Technical on, the panel must show FirstScubaFlag + 3
        // + 6.
        Assert.Equal(Toolbar.Instance.FirstScubaFlag + 3 + 6, editor.FlagPanel.CurrentFlag);

        editor.SaveProfile();
        string id = User.Instance.Profile.ServerID;
        // One wait covers three separate writes: the description, this code's FriendReferral row
        // and HasReferral on the private _User row.
        Assert.True(Run(() => (string)Row("PublicUserData", id)["Description"] == "Cave and wreck diver" && Rows("FriendReferral", new { ReferredBy = code }).Count == 1
            && (bool?)Row("_User", User.Instance.PrivateData.ServerID)["HasReferral"] == true));
        JsonNode row = Row("PublicUserData", id);
        // Only month and year were entered, so the stored birthday falls on day 1; Male is false
        // because only Female was toggled.
        Assert.Equal("Reef Rider|Wrecks please|1985-07-01T00:00:00.000Z|false|true|0|3|true|true|Cairns|true",
            string.Join("|", new[] { "DisplayName", "Headline", "Birthday", "Male", "Female", "DiveCount", "CertLevel", "Nitrox", "Technical", "HomeCity", "RequiresChatPermission" }
                .Select(k => k == "Birthday" ? (string)row[k]["iso"] : row[k].ToString())));
        // Saving shows a success message, then leaves a popup about validating the account on top.
        Assert.Equal("Success!", AndroidMessage.Last.Title);
        Assert.StartsWith("In order to validate your account", ((SystemMessagePopup)Scene.Toolbar.CurrentState).MessageText.text);
        // Save also writes the device position into the profile's GeoPresence row, compared here
        // to 4 decimal places.
        JsonNode where = Row("GeoPresence", User.Instance.Profile.Presence.ServerID)["Location"];
        Assert.Equal(Latitude, (double)where["latitude"], 4);
        Assert.Equal(Longitude, (double)where["longitude"], 4);

        // The app started again with the saved login: the editor shows what the back end holds
        Engine.Reset();
        // Reset drops in-memory state, so Build and Tick bring the app up from the stored login;
        // the wait covers verification and the profile fetch.
        Scene scene = Scene.Build();
        Engine.Tick();
        Assert.True(Run(() => User.Instance.Verified && !User.Instance.Profile.Syncing));
        scene.Toolbar.EditProfile();
        var again = (ProfileEditor)scene.Toolbar.CurrentState;
        Assert.True(Run(() => again.CertificationLabel.text == "Rescue Diver"));
        // Reloaded, the toggles render as C# True/False and the birthday is rebuilt from the
        // month, day and year fields.
        Assert.Equal("Reef Rider|Wrecks please|7/1/1985|False|True|0|3|True|True|Cave and wreck diver|Cairns|True",
            string.Join("|", again.DisplayNameField.text, again.HeadlineText.text, again.BirthMonth.text + "/" + again.BirthDay.text + "/" + again.BirthYear.text,
                again.MaleToggle.isOn, again.FemaleToggle.isOn, again.DiveCountField.text, again.CertificationField.value, again.NitroxToggle.isOn,
                again.TechnicalToggle.isOn, again.Description.text, again.HomeCity.text, again.ChatPrivacyToggle.isOn));
        // A saved profile shows Cancel and hides the group around the referral field.
        Assert.True(again.CancelButton.gameObject.activeSelf);
        Assert.False(again.FriendReferral.transform.parent.gameObject.activeSelf);
    }

    [Fact]
    public void FlagSelectorShowsChosenFlagsTogglesAndSaves()
    {
        ProfileEditor editor = NewDiverEditor();
        editor.SelectFlagsClicked();
        var selector = (FlagSelector)Scene.Toolbar.CurrentState;
        FlagSetter[] flags = selector.FlagGrid.GetComponentsInChildren<FlagSetter>();
        // The grid has one setter per flag number below FirstScubaFlag, so index i in flags is
        // flag i.
        Assert.Equal(Toolbar.Instance.FirstScubaFlag, flags.Length);
        // Clicks toggle: 7 is clicked twice, on then off, leaving 3 and 12, which save as [3,12].
        foreach (int i in new[] { 3, 7, 12, 7 })
        {
            flags[i].Clicked();
        }
        selector.Save();
        // Save pops back to the very editor that opened the selector.
        Assert.Same(editor, Scene.Toolbar.CurrentState);
        Assert.True(Run(() => Row("PublicUserData", User.Instance.Profile.ServerID)["Flags"]?.ToJsonString() == "[3,12]"));

        editor.SelectFlagsClicked();
        selector = (FlagSelector)Scene.Toolbar.CurrentState;
        // Frames let the reopened selector mark the saved flags before they are read.
        Engine.RunFrames(5);
        flags = selector.FlagGrid.GetComponentsInChildren<FlagSetter>();
        Assert.Equal(new[] { 3, 12 }, flags.Where(f => f.Selected).Select(f => f.CurrentFlag));
        // Clicking a selected flag removes it, leaving [3].
        flags[12].Clicked();
        selector.Save();
        Assert.True(Run(() => Row("PublicUserData", User.Instance.Profile.ServerID)["Flags"]?.ToJsonString() == "[3]"));

        ProfileViewer viewer = ViewOwnProfile();
        // The viewer makes one setter per saved flag, and its sprite is named after the flag
        // number.
        Assert.Equal(new[] { "flag3" }, viewer.FlagParent.GetComponentsInChildren<FlagSetter>().Select(f => f.FlagImage.sprite.name));
    }

    [Fact]
    public void SchedulerSavesNextDiveShownByViewer()
    {
        NewDiverEditor();
        Scene.Toolbar.PushScheduler();
        var scheduler = (SchedulerUI)Scene.Toolbar.CurrentState;
        // Three days ahead at 09:30 local time, matching TimeField, so the stored DiveTime can be
        // compared exactly.
        DateTime when = DateTime.Now.AddDays(3).Date.AddHours(9).AddMinutes(30);
        scheduler.SiteField.text = "SS Yongala";
        scheduler.CityField.text = "Townsville";
        // InvariantCulture keeps the MM/dd/yyyy form independent of the machine's culture; the
        // same string is expected back in DateField.
        string day = when.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        scheduler.DateField.text = day;
        scheduler.TimeField.text = "09:30";
        scheduler.BoatToggle.isOn = true;
        scheduler.NightToggle.isOn = true;
        scheduler.TechnicalToggle.isOn = true;
        scheduler.NotesField.text = "Bring a torch";
        scheduler.SaveClicked();
        // A successful save leaves the scheduler.
        Assert.IsNotType<SchedulerUI>(Scene.Toolbar.CurrentState);

        string eventId = User.Instance.Profile.NextEvent.ServerID;
        Assert.True(Run(() => (string)Row("ScheduledEvent", eventId)["Notes"] == "Bring a torch"));
        // The profile's NextEvent becomes a pointer to the new event row.
        Assert.Equal(eventId, (string)Row("PublicUserData", User.Instance.Profile.ServerID)["NextEvent"]["objectId"]);
        JsonNode evnt = Row("ScheduledEvent", eventId);
        // Only the boat, night and technical toggles were set, so BeachDive is false.
        Assert.Equal("SS Yongala|Townsville|false|true|true|true", string.Join("|", new[] { "SiteName", "CityName", "BeachDive", "BoatDive", "NightDive", "TechnicalDive" }.Select(k => evnt[k].ToString())));
        // Both sides go to UTC, since the back end returns the time as a UTC iso string.
        Assert.Equal(when.ToUniversalTime(), DateTime.Parse((string)evnt["DiveTime"]["iso"]).ToUniversalTime());

        ProfileViewer viewer = ViewOwnProfile();
        Assert.True(viewer.ScheduleButton.transform.parent.gameObject.activeSelf);
        // The viewer joins the long date and time as shown, and words the toggles in the order
        // boat, technical, night.
        Assert.Equal("SS Yongala|Townsville|" + when.ToLongDateString() + " @ 09:30 A|This is a boat technical dive at night|Bring a torch",
            string.Join("|", viewer.DiveSite.text, viewer.CityDive.text, viewer.DiveTime.text, viewer.DiveInfo.text, viewer.DiveNotes.text));

        // Opened again, the scheduler shows the saved dive
        Scene.Toolbar.PushScheduler();
        scheduler = (SchedulerUI)Scene.Toolbar.CurrentState;
        Assert.Equal("SS Yongala|" + day + "|09:30|True",
            string.Join("|", scheduler.SiteField.text, scheduler.DateField.text, scheduler.TimeField.text, scheduler.NightToggle.isOn));
    }

    [Fact]
    public void SaveProfileKeepsBirthdayForThisYearAndNoCertNoCodeNoDive()
    {
        ProfileEditor editor = NewDiverEditor();
        editor.DisplayNameField.text = "Newbie";
        editor.BirthMonth.text = "3";
        // Month 3 of the current year is not kept as a birthday: the row holds the same iso value
        // the invalid month gives later.
        editor.BirthYear.text = DateTime.Now.Year.ToString();
        editor.MaleToggle.isOn = true;
        editor.CertificationField.value = 0;
        editor.CertSliderChanged();
        // Level 0 reads Not certified and moves the flag panel to 173.
        Assert.True(Run(() => editor.CertificationLabel.text == "Not certified"));
        Assert.Equal(173, editor.FlagPanel.CurrentFlag);
        editor.SaveProfile();

        Assert.True(Run(() => (string)Row("PublicUserData", User.Instance.Profile.ServerID)["DisplayName"] == "Newbie"));
        JsonNode row = Row("PublicUserData", User.Instance.Profile.ServerID);
        Assert.Equal("1900-01-01T00:00:00.000Z", (string)row["Birthday"]["iso"]);
        Assert.Equal(0, (int)row["CertLevel"]);
        // This save opens no message, unlike the filled-in save in the first test that showed
        // Success!.
        Assert.Empty(AndroidMessage.Open);
        // No referral code was entered, so HasReferral stays false.
        Assert.False(User.Instance.PrivateData.HasReferral);

        // A month past 12 leaves the birthday out; the rest is saved
        Scene.Toolbar.EditProfile();
        editor = (ProfileEditor)Scene.Toolbar.CurrentState;
        // Waits for the reopened editor to load the saved name before editing, so loading cannot
        // overwrite the new values.
        Assert.True(Run(() => editor.DisplayNameField.text == "Newbie"));
        editor.BirthMonth.text = "13";
        editor.BirthYear.text = "1990";
        editor.HeadlineText.text = "Shore dives";
        editor.SaveProfile();
        Assert.True(Run(() => (string)Row("PublicUserData", User.Instance.Profile.ServerID)["Headline"] == "Shore dives"));
        Assert.Equal("1900-01-01T00:00:00.000Z", (string)Row("PublicUserData", User.Instance.Profile.ServerID)["Birthday"]["iso"]);

        // No age without a birthday; no next dive, so no schedule button
        ProfileViewer viewer = ViewOwnProfile();
        // With no birthday and no home city, only the gender shows.
        Assert.Equal("Male", viewer.AgeGenderField.text);
        Assert.False(viewer.ScheduleButton.transform.parent.gameObject.activeSelf);
    }

    [Fact]
    public void ShowMenuPushesTheSceneMenuItself()
    {
        StartApp();
        // The prefab reference itself, not a copy, is expected on the stack.
        SettingsMenu menu = Scene.Toolbar.SettingsMenuPrefab;
        Scene.Toolbar.ShowMenu();
        Assert.Same(menu, Scene.Toolbar.CurrentState);
        menu.FeedbackClicked();
        Assert.IsType<FeedbackScreen>(Scene.Toolbar.CurrentState);
        Scene.Toolbar.PopToDefault();
        Engine.RunFrames(30);
        // A destroyed Unity object converts to false; after popping to default and 30 frames the
        // menu must still exist to be pushed again.
        Assert.True(menu);
        Scene.Toolbar.ShowMenu();
        Assert.Same(menu, Scene.Toolbar.CurrentState);
    }
}
