/*
 * Checks start-up with no account: the service singletons and config are up, an AnonUser row
 * exists, the grid is the default state and it uses the device position. The second test starts
 * without a position and checks that the grid waits for GPS before showing how many divers are
 * still needed.
 */
using System;
using System.Net.Http;
using System.Text.Json.Nodes;
using Parse;
using UnityEngine;
using Xunit;

public class StartTests : AppTest
{
    [Fact]
    public void StartComesUpAnonymousWithConfigAndSearchGrid()
    {
        StartApp();

        Assert.NotNull(Server.Instance);
        Assert.NotNull(SocketManager.Instance);
        Assert.NotNull(StoreManager.Instance);
        Assert.NotNull(InteractionHelper.Instance);
        Assert.NotNull(CitySearch.Instance);
        Assert.NotNull(Scene.Toolbar.MessageManager);
        // No account yet, so the user is anonymous and its AnonUser row records the device.
        Assert.Equal(CloudUser.AccountState.NoAccount, User.Instance.State);
        Assert.Equal("Android", (string)Row("AnonUser", User.Instance.Anonymous.ServerID)["Device"]);
        Assert.Equal(3, ParseConfig.CurrentConfig.Get<int>("AreaUnlockProfiles"));
        Assert.IsType<SearchGrid>(Scene.Toolbar.CurrentState);
        Assert.Same(Scene.Toolbar.DefaultInstance, Scene.Toolbar.CurrentState);
        // The position, once the device reports it, reaches the AnonUser row and the grid stops asking for it
        Func<JsonNode, bool> here = at => Math.Abs((double)at["latitude"] - Latitude) + Math.Abs((double)at["longitude"] - Longitude) < 1e-4;
        Assert.True(Run(() => here(Row("AnonUser", User.Instance.Anonymous.ServerID)["Location"])));
        Assert.False(((SearchGrid)Scene.Toolbar.CurrentState).NoGPSText.activeSelf);
    }

    [Fact]
    public void SearchWaitsForGpsThenAsksFindUsers()
    {
        // StartApp(false) leaves the position unset, so after 120 frames the grid still shows
        // NoGPSText.
        StartApp(false);
        var grid = (SearchGrid)Scene.Toolbar.DefaultInstance;
        Engine.RunFrames(120);
        Assert.True(grid.NoGPSText.activeSelf);

        Input.location.SetPosition(Latitude, Longitude);
        // Nobody near: the grid asks for more divers with the number still needed
        Assert.True(Run(() => Field<NeedUsersScreen>(grid, "m_needUsersUI") != null));
        // With nobody near, all 3 of AreaUnlockProfiles are still needed.
        Assert.Equal("3", Field<NeedUsersScreen>(grid, "m_needUsersUI").NumberText.text);
        Assert.False(grid.NoGPSText.activeSelf);
    }
}
