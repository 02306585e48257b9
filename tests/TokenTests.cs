/*
 * Covers spending tokens (coins) held on the user's UserInventory row, which the tests set as
 * administrator and the app reads back on Refresh. Ready makes the account and brings its coin
 * count onto the toolbar. Diver posts another profile and registers it as a card, and Receipts
 * lists TokenReceipt rows owned by the current user. Tests check that spending writes a receipt
 * and lowers Coins, that the back end refuses a stale local count, that infinite coins cost
 * nothing, how often the store shows its sale, and targets switched by inventory flags.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Net.Http;
using Parse;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class TokenTests : AppTest
{
    // Coins and subscriptions come from the back end: an administrator sets them on the user's UserInventory row
    private void SetInventory(object values)
    {
        Admin(HttpMethod.Put, "/classes/UserInventory/" + User.Instance.UserData.IAP.ServerID, values);
    }

    private int Coins()
    {
        return (int)Row("UserInventory", User.Instance.UserData.IAP.ServerID)["Coins"];
    }

    // A verified user past the profile editor, whose toolbar shows the coins set on the back end
    private void Ready(int coins)
    {
        CreateAccount();
        Assert.True(Run(() => Scene.Toolbar.CurrentState is SystemMessagePopup)); // the editor's welcome
        Scene.Toolbar.SearchWindowClicked();
        SetInventory(new { Coins = coins });
        Scene.Toolbar.Refresh();
        // Refresh makes the toolbar read the count just set on the back end.
        Assert.True(Run(() => Scene.Toolbar.TokenCountText.text == coins.ToString()));
    }

    // Another diver, as the grid loads one
    private DIVRCard Diver()
    {
        // Created from the new row's objectId, then Init and Register load it as the grid would.
        DIVRCard card = SyncObject.Create<DIVRCard>((string)Admin(HttpMethod.Post, "/classes/PublicUserData", new { DisplayName = "Other" })["objectId"]);
        card.Init();
        card.Register();
        Assert.True(Run(() => card.Registered && !card.Syncing));
        return card;
    }

    private JsonArray Receipts()
    {
        // Receipts are filtered by an owner pointer to the logged-in Parse user.
        return Rows("TokenReceipt", new { Owner = Pointer("_User", ParseUser.CurrentUser.ObjectId) });
    }

    [Fact]
    public void TokenButtonSpendsBackEndCoinsThenAsksForTheStore()
    {
        StartApp();
        Ready(2);
        DIVRCard other = Diver();
        Scene.Toolbar.ViewProfile(other);
        Scene.Toolbar.Pop(); // the e-mail verification window over the viewer
        var viewer = (ProfileViewer)Scene.Toolbar.CurrentState;
        viewer.FavoriteClicked();
        // YES confirms spending a coin on the favourite.
        AndroidDialog.Last.Answer(AndroidDialogResult.YES);

        Assert.True(Run(() => Rows("Interaction", new { OtherProfile = Pointer("PublicUserData", other.ServerID), Favorite = true }).Count == 1));
        // Two coins less the favourite leaves 1, with one receipt whose Item is Favorite.
        Assert.Equal(1, Coins());
        Assert.Equal("Favorite", (string)Receipts().Single()["Item"]);
        Assert.True(Run(() => Scene.Toolbar.TokenCountText.text == "1"));

        // More users cost 3: two missing
        Scene.Toolbar.PopToDefault();
        ((SearchGrid)Scene.Toolbar.CurrentState).LoadMoreUsersPanel.UseTokenClicked();
        Assert.Equal("Not Enough Tokens", AndroidDialog.Last.Title);
        Assert.StartsWith("You need 2 more tokens", AndroidDialog.Last.Message);
        // YES on the shortage dialog opens the store, and no receipt is added.
        AndroidDialog.Last.Answer(AndroidDialogResult.YES);
        Assert.IsType<IAPMenu>(Scene.Toolbar.CurrentState);
        Assert.Single(Receipts());
    }

    [Fact]
    public void BackEndRefusesStaleCoinsAndInfiniteCoinsCostNothing()
    {
        StartApp();
        Ready(1);
        DIVRCard other = Diver();

        // The app still believes in 1 coin; the back end has none and refuses: no favourite
        SetInventory(new { Coins = 0 });
        Scene.Toolbar.ViewProfile(other);
        Scene.Toolbar.Pop();
        var viewer = (ProfileViewer)Scene.Toolbar.CurrentState;
        bool? failed = null;
        // sender carries the failure flag as a bool; the cast throws if it is anything else.
        viewer.GetComponentInChildren<TokenButton>().OnPurchaseFinished += (sender, e) => failed = (bool)sender;
        viewer.FavoriteClicked();
        AndroidDialog.Last.Answer(AndroidDialogResult.YES);
        Assert.True(Run(() => failed == true));
        // No interaction and no receipt: nothing of the refused favourite is kept.
        Assert.Null(InteractionHelper.Instance.LookupInteraction(other));
        Assert.Empty(Receipts());

        SetInventory(new { InfiniteCoins = true });
        Scene.Toolbar.Refresh();
        // Waits until the app has read InfiniteCoins before trying again.
        Assert.True(Run(() => User.Instance.UserData.IAP.InfiniteCoins));

        // Asked again after the refusal, the favourite is made once and stays on
        viewer.FavoriteClicked();
        AndroidDialog.Last.Answer(AndroidDialogResult.YES);
        Assert.True(Run(() => Rows("Interaction", new { OtherProfile = Pointer("PublicUserData", other.ServerID), Favorite = true }).Count == 1));
        Assert.True(InteractionHelper.Instance.LookupInteraction(other).Favorite);
        Scene.Toolbar.StartChat(other);
        Assert.True(Run(() => Scene.Toolbar.CurrentState is ChatWindow));
        var chat = (ChatWindow)Scene.Toolbar.CurrentState;
        // Saving the chat posts a message and sets Saved while Coins stays 0, and the button then
        // hides.
        chat.SaveMessageButton.UseTokenClicked();
        Assert.True(Run(() => Rows("MessagePacket", new { ChatGroup = Pointer("ChatGroup", chat.Group.ServerID), Message = "I saved our chat!" }).Count == 1));
        Assert.True((bool)Row("ChatGroup", chat.Group.ServerID)["Saved"]);
        Assert.Equal(0, Coins());
        Assert.False(chat.SaveMessageButton.gameObject.activeSelf);
    }

    [Fact]
    public void StoreNeedsLoginShowsSaleOnceADayAndPurchaseIsUnpaid()
    {
        StartApp();
        Scene.Toolbar.IAPWindowClicked();
        // Without an account the store asks for one, and YES opens the login screen.
        Assert.Equal("Account Required", AndroidDialog.Last.Title);
        AndroidDialog.Last.Answer(AndroidDialogResult.YES);
        Assert.IsType<DIVRLogin>(Scene.Toolbar.CurrentState);
        Scene.Toolbar.Pop();

        Ready(0);
        Scene.Toolbar.IAPWindowClicked();
        var menu = (IAPMenu)Scene.Toolbar.CurrentState;
        // The sale text includes its line break exactly as shown.
        Assert.Equal("Sale! \r\nDouble tokens this week", menu.SaleText.text);
        Assert.True(Run(() => menu.SalePanel.gameObject.activeSelf));
        IAPButton[] buttons = menu.GetComponentsInChildren<IAPButton>();
        Assert.Equal("10 tokens for $", buttons[0].GetComponentInChildren<Text>().text);
        Assert.Equal("50 tokens for $", buttons[1].GetComponentInChildren<Text>().text);
        buttons[0].Purchase();
        // The purchase ends with a single Purchase Failed message open.
        Assert.Equal("Purchase Failed", AndroidMessage.Last.Title);
        Assert.Single(AndroidMessage.Open);

        // Same day: no sale; a day later: the sale again
        Scene.Toolbar.Pop();
        Scene.Toolbar.IAPWindowClicked();
        menu = (IAPMenu)Scene.Toolbar.CurrentState;
        Engine.RunFrames(10);
        Assert.False(menu.SalePanel.gameObject.activeSelf);
        Scene.Toolbar.Pop();
        // Dating LastSale to the day before brings the sale back, so LastSale is what limits it to
        // once a day.
        SaveSystem.SetString("LastSale", DateTime.Now.AddDays(-1).ToLongDateString());
        Scene.Toolbar.IAPWindowClicked();
        menu = (IAPMenu)Scene.Toolbar.CurrentState;
        Assert.True(Run(() => menu.SalePanel.gameObject.activeSelf));
    }

    /// <summary>
    /// Builds an enabler whose Test flags are set by set, and returns the target whose activeSelf
    /// it drives.
    /// </summary>
    private static GameObject Enabler(Action<IAPEnabler> set)
    {
        IAPEnabler enabler = new GameObject("Enabler").AddComponent<IAPEnabler>();
        enabler.Target = new GameObject("Target");
        set(enabler);
        return enabler.Target;
    }

    [Fact]
    public void SubscriptionDateAndEnablersFollowTheInventory()
    {
        StartApp();
        GameObject whenVerified = Enabler(e => { e.TestVerified = true; e.EnableWhenVerified = true; });
        GameObject whenAdFree = Enabler(e => { e.TestAdFree = true; e.EnabledWhenAdFree = true; });
        GameObject unlessInfinite = Enabler(e => { e.TestInfinity = true; e.EnabledWhenInfinity = false; });
        // Before login the verified enabler keeps its target off.
        Engine.RunFrames(2);
        Assert.False(whenVerified.activeSelf);

        Ready(0);
        Assert.True(whenVerified.activeSelf);
        Assert.False(whenAdFree.activeSelf);
        // With EnabledWhenInfinity false the target is on while coins are finite and off once
        // InfiniteCoins is set.
        Assert.True(unlessInfinite.activeSelf);

        SetInventory(new { AdFree = true, InfiniteCoins = true, InfiniteExpiration = new { __type = "Date", iso = "2027-03-04T12:00:00.000Z" } });
        Scene.Toolbar.Refresh();
        Assert.True(Run(() => whenAdFree.activeSelf && !unlessInfinite.activeSelf));
        // AdFree also reaches the ad manager.
        Assert.True(BelmelorAdManager.Instance.AdFree);

        var text = new GameObject("Expiry").AddComponent<Text>();
        text.text = "Infinite tokens until {0}";
        text.gameObject.AddComponent<SubscriptionEndDateChecker>();
        Engine.RunFrames(2);
        // The checker fills {0} with InfiniteExpiration in local short date form.
        Assert.Equal("Infinite tokens until " + new DateTime(2027, 3, 4, 12, 0, 0, DateTimeKind.Utc).ToLocalTime().ToShortDateString(), text.text);
    }
}
