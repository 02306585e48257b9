/*
 * Exercises the search grid against a back end seeded by administrator posts. Diver creates a
 * diver as a current GeoPresence row plus a PublicUserData row pointing to it, and Between builds
 * Interaction rows or queries. The grid's private fields m_profiles, m_needUsersUI and
 * m_localCache are read through Field. ToGrid and LogInAgain bring the app to a state where the
 * grid loads what was seeded. Showing is the condition most tests wait for: every tile loaded and
 * in a given order. Local, city, favourite and chat searches are covered, and so are the viewer's
 * like, report and hide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using UnityEngine;
using Xunit;

public class SearchTests : AppTest
{
    /// <summary>
    /// The grid is the toolbar's default state; the cast throws if it is anything else.
    /// </summary>
    private SearchGrid Grid => (SearchGrid)Scene.Toolbar.DefaultInstance;
    private List<MiniProfile> Tiles => Field<List<MiniProfile>>(Grid, "m_profiles");
    private MiniProfile Tile(string id) => Tiles.Single(t => t.LinkedProfile.ServerID == id);
    private static object Geo(double latitude, double longitude) => new { __type = "GeoPoint", latitude, longitude };
    /// <summary>
    /// Dates go to the back end as a Date object with a UTC iso string to milliseconds.
    /// </summary>
    private static object Date(DateTime time) => new { __type = "Date", iso = time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") };
    /// <summary>
    /// Posts with admin rights and returns the new row's objectId.
    /// </summary>
    private static string Post(string className, object row) => (string)Admin(HttpMethod.Post, "/classes/" + className, row)["objectId"];

    // A diver as the back end holds one: a current GeoPresence and its PublicUserData
    private static string Diver(double latitude, double longitude, string name, params (string, object)[] fields)
    {
        // Extra fields go in first, then DisplayName and Presence overwrite any entries of the
        // same name; a key repeated in fields makes ToDictionary throw.
        Dictionary<string, object> row = fields.ToDictionary(f => f.Item1, f => f.Item2);
        row["DisplayName"] = name;
        // The presence is posted first because the profile row needs its objectId.
        row["Presence"] = Pointer("GeoPresence", Post("GeoPresence", new { Current = true, Location = Geo(latitude, longitude) }));
        return Post("PublicUserData", row);
    }

    /// <summary>
    /// Offsets only latitude from the test position, so a bigger north value puts the diver farther
    /// away, as the expected tile orders assume.
    /// </summary>
    private string Near(double north, string name, params (string, object)[] fields) => Diver(Latitude + north, Longitude, name, fields);

    // An Interaction of the user's with another diver (with these flags set), as a row or a query
    private static Dictionary<string, object> Between(string own, string other, string flag = null)
    {
        var row = new Dictionary<string, object> { { "OwnerProfile", Pointer("PublicUserData", own) }, { "OtherProfile", Pointer("PublicUserData", other) } };
        // With no flag, the same dictionary serves as a query matching any interaction between the
        // two profiles.
        if (flag != null)
        {
            row[flag] = true;
        }
        return row;
    }

    // The grid's tiles, once loaded, are these cards in this order
    private bool Showing(params string[] ids) => Tiles.All(t => t && !t.Loading && Field<bool>(t, "m_profileSet")) && Tiles.Select(t => t.LinkedProfile.ServerID).SequenceEqual(ids);

    private string Needed()
    {
        NeedUsersScreen screen = Field<NeedUsersScreen>(Grid, "m_needUsersUI");
        // Returns null when the need-more-users screen is absent or hidden, otherwise its count
        // text.
        return screen != null && screen.gameObject.activeSelf ? screen.NumberText.text : null;
    }

    private void AgeCache(double hours)
    {
        object cache = Field<object>(Grid, "m_localCache");
        // Sets the cached list's Timestamp back by reflection, so cache expiry is reached without
        // waiting.
        cache.GetType().GetField("Timestamp").SetValue(cache, DateTime.Now.AddHours(-hours));
    }

    // Past the new account's welcome, onto the grid
    private void ToGrid()
    {
        // The new account's welcome must be up before the grid is opened.
        Assert.True(Run(() => Scene.Toolbar.CurrentState is SystemMessagePopup));
        // The device reports its position again: the grid drops a list cached before the divers above were made
        Input.location.SetPosition(Latitude, Longitude);
        Scene.Toolbar.SearchWindowClicked();
    }

    // From the grid: out through the profile editor and back in, so the app reads what the back end now holds
    private void LogInAgain(string email)
    {
        Scene.Toolbar.EditProfile();
        Assert.True(Run(() => Scene.Toolbar.CurrentState is SystemMessagePopup)); // the welcome again: no profile saved yet
        // Popping the welcome leaves the editor, whose logout is then used.
        Scene.Toolbar.Pop();
        ((ProfileEditor)Scene.Toolbar.CurrentState).LogoutClicked();
        LogIn(email);
    }

    [Fact]
    public void LocalSearchShowsNearDiversOwnFirstAndCountsWhoIsMissing()
    {
        StartApp();
        CreateAccount();
        string own = User.Instance.Profile.ServerID;
        // A 3x4 texture, so a tile image height of 4 below shows Ann's picture was loaded.
        var pic = new ProfileImage { Thumbnail = new CloudFileReference("thumb", new Texture2D(3, 4)) };
        pic.Register();
        Assert.True(Run(() => pic.Registered && !pic.Syncing));
        string ann = Near(0.01, "Ann", ("Headline", "Reef hunter"), ("CertLevel", 3), ("Nitrox", true), ("ProfilePic", Pointer("ProfileImage", pic.ServerID)));
        ToGrid();

        // You and Ann: one short of AreaUnlockProfiles (3)
        Assert.True(Run(() => Needed() == "1"));
        string bo = Near(0.02, "Bo");
        // Within SearchCacheHours (2) the grid keeps its list, past them it asks FindUsers again
        AgeCache(1.5);
        Scene.Toolbar.Refresh();
        Assert.Equal("1", Needed());
        // 2.5 hours is past it, so Refresh fetches again and Bo fills the third place.
        AgeCache(2.5);
        Scene.Toolbar.Refresh();
        Assert.True(Run(() => Showing(own, ann, bo)));
        // Three tiles meet the unlock count, so the screen is gone.
        Assert.Null(Needed());

        Assert.Equal("Reef hunter", Tile(ann).DisplayName.text);
        // The expected flags differ by the seeded certification fields; Bo, with none set, gets
        // 240 + 1.
        Assert.Equal(240 + 3 + 6, Tile(ann).FlagIcon.CurrentFlag);
        Assert.Equal(4, Tile(ann).ProfileImage.texture.height);
        Assert.Equal("Bo", Tile(bo).DisplayName.text);
        Assert.Equal(240 + 1, Tile(bo).FlagIcon.CurrentFlag);
    }

    [Fact]
    public void OwnProfileComesFirstOnceWhereverFindUsersPutsIt()
    {
        StartApp();
        CreateAccount();
        string own = User.Instance.Profile.ServerID;
        string presence = User.Instance.Profile.Presence.ServerID;
        string ann = Near(0.01, "Ann"), bo = Near(0.02, "Bo");
        // Waits for the app's own location write, so the admin change below is not overwritten by
        // it.
        Assert.True(Run(() => Row("GeoPresence", presence)["Location"] != null));
        // Your presence farther than theirs: FindUsers lists you last
        Admin(HttpMethod.Put, "/classes/GeoPresence/" + presence, new { Location = Geo(Latitude + 0.5, Longitude) });
        ToGrid();
        // Own tile first even though FindUsers puts it last.
        Assert.True(Run(() => Showing(own, ann, bo)));

        // Your presence no longer current: FindUsers leaves you out
        Admin(HttpMethod.Put, "/classes/GeoPresence/" + presence, new { Current = false });
        string cy = Near(0.03, "Cy");
        // Three hours is past the cache window, so Refresh fetches the list again.
        AgeCache(3);
        Scene.Toolbar.Refresh();
        // The own tile is still added first although FindUsers left it out.
        Assert.True(Run(() => Showing(own, ann, bo, cy)));
    }

    [Fact]
    public void CitySearchFindsCitiesByNameAndSearchesAroundThePickedOne()
    {
        StartApp();
        // Posted before any account exists; the city search runs for an anonymous user.
        string diver = Diver(28.5091, 34.5136, "Dahab diver");
        Grid.GlobalSearchClicked();
        var window = (CitySearchWindow)Scene.Toolbar.CurrentState;
        // One tick lets the window start before anything is typed.
        Engine.Tick();
        // Sets the text, fires TextChanged by hand, waits for the loading icon to hide and returns
        // the result rows.
        Func<string, List<SearchResult>> search = text =>
        {
            window.SearchBox.text = text;
            window.TextChanged();
            Assert.True(Run(() => !window.LoadingIcon.activeSelf));
            return window.ResultPanel.GetComponentsInChildren<SearchResult>().ToList();
        };

        // Matching ignores case: "DAH" here and "dahab" below each find the same single city.
        Assert.Equal("Dahab, Egypt", search("DAH").Single().NameText.text);
        Assert.False(window.NoResultsText.gameObject.activeSelf);
        // No matches shows the no-results text and hides it again on the next match.
        Assert.Empty(search("Atlantis"));
        Assert.True(window.NoResultsText.gameObject.activeSelf);

        SearchResult dahab = search("dahab").Single();
        dahab.Clicked();
        // Picking a city stores its ID as the profile's LastSearch and returns to the grid in
        // Global mode.
        Assert.Equal(dahab.Data.ID, User.Instance.Profile.LastSearch);
        Assert.Same(Grid, Scene.Toolbar.CurrentState);
        Assert.Equal(SearchGrid.SearchType.Global, Grid.CurrentSearch);
        // Tiles may be destroyed or not yet linked while loading, hence the checks before ServerID
        // is read.
        Assert.True(Run(() => Tiles.Any(t => t && t.LinkedProfile != null && t.LinkedProfile.ServerID == diver)));
    }

    [Fact]
    public void FavouritesAndChatsTabsListTheirDiversAndHiddenOnesStayOut()
    {
        StartApp();
        // Divers posted before the account exists; the own tile comes first, then these three by
        // distance.
        string fav = Near(0.01, "Fav"), hidden = Near(0.02, "Hidden"), buddy = Near(0.03, "Buddy");
        string email = CreateAccount();
        string own = User.Instance.Profile.ServerID;
        ToGrid();
        Assert.True(Run(() => Showing(own, fav, hidden, buddy)));
        Grid.FavoriteSearchClicked();
        // Before any interaction both tabs show their empty text.
        Assert.True(Grid.NoFavoritesText.activeSelf);
        Scene.Toolbar.MessageWindowClicked();
        Assert.True(Grid.NoChatMessageText.activeSelf);

        Post("Interaction", Between(own, fav, "Favorite"));
        Post("Interaction", Between(own, hidden, "Blocked"));
        // The ids are joined in ordinal order, so the identifier is the same whichever participant
        // is listed first.
        Post("ChatGroup", new { Participants = new[] { own, buddy }, ChatIdentifier = string.Join("_", new[] { own, buddy }.OrderBy(s => s, StringComparer.Ordinal)) });
        LogInAgain(email);
        // Waits until the fresh login has loaded one favourite and one chat group.
        Assert.True(Run(() => InteractionHelper.Instance.GetFavorites().Count == 1 && Scene.Toolbar.MessageManager.KnownGroups.Count == 1));

        Grid.FavoriteSearchClicked();
        Assert.True(Run(() => Showing(fav)));
        Assert.False(Grid.NoFavoritesText.activeSelf);
        Scene.Toolbar.MessageWindowClicked();
        Assert.True(Run(() => Showing(buddy)));
        Assert.False(Grid.NoChatMessageText.activeSelf);
        Grid.LocalSearchClicked();
        // Back on local search, the Blocked diver is left out.
        Assert.True(Run(() => Showing(own, fav, buddy)));
    }

    [Fact]
    public void ProfileViewerShowsTheDiverAndSavesLikeReportAndHide()
    {
        StartApp();
        string email = CreateAccount();
        string own = User.Instance.Profile.ServerID;
        // A next dive set for tomorrow, linked from Cai's profile below.
        string dive = Post("ScheduledEvent", new { SiteName = "Blue Hole", CityName = "Dahab", BoatDive = true, NightDive = true, DiveTime = Date(DateTime.Now.AddDays(1)) });
        // A birthday 30 years and 100 days back gives the age 30 shown in the viewer.
        string cai = Near(0.01, "Cai", ("Birthday", Date(DateTime.Now.AddYears(-30).AddDays(-100))), ("Female", true), ("HomeCity", "Dahab"), ("CertLevel", 2),
            ("DiveCount", 40), ("Description", "Wrecks and caves"), ("Flags", new[] { 5, 7 }), ("NextEvent", Pointer("ScheduledEvent", dive)));
        string dee = Near(0.02, "Dee"), eve = Near(0.03, "Eve"), fin = Near(0.04, "Fin");
        // E-mail verified, and asks before chatting: the viewer offers a like
        Admin(HttpMethod.Put, "/users/" + User.Instance.PrivateData.ServerID, new { Verified = true });
        Admin(HttpMethod.Put, "/classes/PublicUserData/" + own, new { RequiresChatPermission = true });
        ToGrid();
        LogInAgain(email);
        // Also waits for Cai's next event to load, so the viewer has the dive on first open.
        Assert.True(Run(() => Showing(own, cai, dee, eve, fin) && Tile(cai).LinkedProfile.GetNextEvent().SiteName != string.Empty));

        // The own profile offers no like, chat, hide or report.
        Tile(own).Tapped();
        var viewer = (ProfileViewer)Scene.Toolbar.CurrentState;
        Assert.False(viewer.OkayImage.transform.parent.gameObject.activeSelf || viewer.ChatButton.gameObject.activeSelf
            || viewer.HideImage.gameObject.activeSelf || viewer.ReportButton.gameObject.activeSelf);
        viewer.BackClicked();

        Tile(cai).Tapped();
        viewer = (ProfileViewer)Scene.Toolbar.CurrentState;
        Assert.Equal("30, Female from Dahab", viewer.AgeGenderField.text);
        Assert.Equal("Wrecks and caves", viewer.Description.text);
        Assert.Equal(new[] { 5, 7 }, viewer.FlagParent.GetComponentsInChildren<FlagSetter>().Select(f => f.CurrentFlag));
        Assert.Equal("Blue Hole in Dahab: This is a boat dive at night", viewer.DiveSite.text + " in " + viewer.CityDive.text + ": " + viewer.DiveInfo.text);
        // The certification text is read only after 30 frames pass.
        Engine.RunFrames(30);
        // Level 2 with 40 dives gives this text.
        Assert.Equal("Advanced Open Water ~40 dives", viewer.CertificationText.text);

        Assert.True(viewer.OkayImage.transform.parent.gameObject.activeSelf);
        viewer.OkayClicked();
        Assert.True(Run(() => (bool?)Rows("Interaction", Between(own, cai)).SingleOrDefault()?["HasLiked"] == true));
        viewer.ReportClicked();
        // YES confirms the report dialog.
        AndroidDialog.Last.Answer(AndroidDialogResult.YES);
        Assert.True(Run(() => Rows("ReportedUserPacket", new { Reporter = Pointer("PublicUserData", own), OffendingUser = Pointer("PublicUserData", cai) }).Count == 1));
        // The report hides the diver too, in the same Interaction
        Assert.True(Run(() => (bool?)Rows("Interaction", Between(own, cai)).Single()["Blocked"] == true && Showing(own, dee, eve, fin)));

        Tile(dee).Tapped();
        ((ProfileViewer)Scene.Toolbar.CurrentState).HideClicked();
        AndroidDialog.Last.Answer(AndroidDialogResult.YES);
        Assert.Same(Grid, Scene.Toolbar.CurrentState);
        Assert.True(Run(() => (bool?)Rows("Interaction", Between(own, dee)).SingleOrDefault()?["Blocked"] == true && Showing(own, eve, fin)));
    }
}
