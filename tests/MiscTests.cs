/*
 * Tests of the feedback screen, of SystemMessage popups, and of small UI components driven frame
 * by frame with Engine.Tick and Engine.RunFrames. SystemMessage inserts a message row for the
 * logged-in profile, and Verified brings a new account to the search grid with its welcome popup
 * gone. The small-component test builds each component on bare GameObjects and checks its state
 * after a set number of frames.
 */
using System;
using System.Linq;
using System.Net.Http;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MiscTests : AppTest
{
    [Fact]
    public void FeedbackIsSavedThankedAndPopped()
    {
        StartApp();
        Scene.Toolbar.ShowMenu();
        var menu = (SettingsMenu)Scene.Toolbar.CurrentState;
        menu.FeedbackClicked();
        var screen = (FeedbackScreen)Scene.Toolbar.CurrentState;
        // Rows with empty feedback are counted first, so the first submit can be shown to add none
        // regardless of rows left by other runs.
        int empty = Rows("UserFeedback", new { Feedback = "" }).Count;

        // Submitting with an empty field must stay on the screen and leave no loading state and no
        // message open, even after ten frames.
        screen.SubmitText();
        Engine.RunFrames(10);
        Assert.Same(screen, Scene.Toolbar.CurrentState);
        Assert.False(screen.IsLoading);
        Assert.Empty(AndroidMessage.Open);
        Assert.Equal(empty, Rows("UserFeedback", new { Feedback = "" }).Count);

        // The Guid suffix makes the text unique, so Single finds only this run's row.
        string text = "More dive sites please " + Guid.NewGuid();
        screen.FeedbackField.text = text;
        screen.SubmitText();
        Assert.True(Run(() => AndroidMessage.Open.Count == 1));
        Assert.Equal("Feedback Sent", AndroidMessage.Open[0].Title);
        // A successful send opens exactly one "Feedback Sent" message and pops back to the
        // settings menu.
        Assert.Same(menu, Scene.Toolbar.CurrentState);
        Assert.Single(Rows("UserFeedback", new { Feedback = text }));
    }

    /// <summary>
    /// Receiver is the logged-in profile. Expires is written as a Parse Date object with an ISO
    /// 8601 "o" timestamp, now plus days. For example, days of -1 gives a message that has already
    /// expired. Link is added only when given. The method returns the new row's objectId.
    /// </summary>
    private string SystemMessage(string text, string link = null, bool read = false, int days = 1)
    {
        var row = new System.Collections.Generic.Dictionary<string, object>
        {
            { "Receiver", Pointer("PublicUserData", User.Instance.Profile.ServerID) }, { "Read", read }, { "Message", text },
            { "Expires", new { __type = "Date", iso = DateTime.UtcNow.AddDays(days).ToString("o") } },
        };
        if (link != null)
        {
            row["Link"] = link;
        }
        return (string)Admin(HttpMethod.Post, "/classes/SystemMessage", row)["objectId"];
    }

    private void Verified()
    {
        StartApp();
        CreateAccount();
        Assert.True(Run(() => Scene.Toolbar.CurrentState is SystemMessagePopup)); // the editor's welcome
        // Switching to the search window leaves the welcome popup behind, so later popups come
        // only from the rows these tests insert.
        Scene.Toolbar.SearchWindowClicked();
        // The grid refreshes when shown again: let that search end, as two searches at once each show a message
        Run(() => false, 2);
    }

    [Fact]
    public void SystemMessageShowsWithLinkIsMarkedReadAndCloses()
    {
        Verified();
        string id = SystemMessage("Dive meetup on Saturday!", "https://divr.example/meetup");
        // The refresh is what fetches the new row and opens it as a popup.
        Scene.Toolbar.Refresh();
        Assert.True(Run(() => Scene.Toolbar.CurrentState is SystemMessagePopup));
        var popup = (SystemMessagePopup)Scene.Toolbar.CurrentState;
        Assert.Equal("Dive meetup on Saturday!", popup.MessageText.text);
        // The link button is active only because this message was given a Link.
        Assert.True(popup.LinkButton.gameObject.activeSelf);
        popup.LinkClicked();
        // Application.OpenedURLs records every URL the app asked to open, so the click can be
        // checked without a browser.
        Assert.Contains("https://divr.example/meetup", Application.OpenedURLs);
        Assert.True(Run(() => (bool)Row("SystemMessage", id)["Read"]));

        bool closed = false;
        popup.OnClosed += (sender, e) => closed = true;
        popup.CloseClicked();
        // OnClosed has already fired by the time CloseClicked returns, and the grid is current
        // again.
        Assert.True(closed);
        Assert.IsType<SearchGrid>(Scene.Toolbar.CurrentState);
    }

    [Fact]
    public void OnlyUnreadUnexpiredMessagesShowAndOnlyOnce()
    {
        Verified();
        // Three rows are inserted: one already expired, one already read, and one that is fresh
        // and unread. Only the last may be shown.
        SystemMessage("old news", days: -1);
        SystemMessage("seen", read: true);
        SystemMessage("Welcome aboard");
        Scene.Toolbar.Refresh();
        Assert.True(Run(() => Scene.Toolbar.CurrentState is SystemMessagePopup));
        var popup = (SystemMessagePopup)Scene.Toolbar.CurrentState;
        Assert.Equal("Welcome aboard", popup.MessageText.text);
        // The fresh message has no Link, so its link button stays hidden.
        Assert.False(popup.LinkButton.gameObject.activeSelf);
        Assert.True(Run(() => Rows("SystemMessage", new { Receiver = Pointer("PublicUserData", User.Instance.Profile.ServerID), Read = false }).Count == 1));

        popup.CloseClicked();
        Scene.Toolbar.Refresh();
        Engine.RunFrames(5);
        // After closing, another refresh plus extra frames must not bring back any popup, which
        // shows a message is displayed only once.
        Assert.False(Run(() => Scene.Toolbar.CurrentState is SystemMessagePopup, 3));
    }

    [Fact]
    public void SmallUIPartsRunAsTheEngineRunsThem()
    {
        // FlipPrivacy toggles the input type between Password and Standard on each call.
        var password = new GameObject("Password").AddComponent<InputField>();
        password.inputType = InputField.InputType.Password;
        var flip = password.gameObject.AddComponent<FlipPasswordInput>();
        flip.FlipPrivacy();
        Assert.Equal(InputField.InputType.Standard, password.inputType);
        flip.FlipPrivacy();
        Assert.Equal(InputField.InputType.Password, password.inputType);

        int clicks = 0;
        // Each call builds a fresh button whose clicks increment the shared counter, with the same
        // UniqueID and DisableIfSeen set.
        Func<HitHelpButtonFirstTime> help = () =>
        {
            var button = new GameObject("Help").AddComponent<Button>();
            button.onClick.AddListener(() => clicks++);
            var first = button.gameObject.AddComponent<HitHelpButtonFirstTime>();
            first.UniqueID = "SearchHelp";
            first.DisableIfSeen = true;
            return first;
        };
        help();
        Engine.Tick();
        HitHelpButtonFirstTime again = help();
        Engine.Tick();
        // Only the first button was clicked on its first tick. The second, sharing the id, was not
        // clicked and was deactivated instead.
        Assert.Equal(1, clicks);
        Assert.False(again.gameObject.activeSelf);

        var fader = new GameObject("Fader").AddComponent<AlphaControl>();
        // The CanvasGroup is fetched right after AddComponent, so AlphaControl comes with one.
        var group = fader.GetComponent<CanvasGroup>();
        Engine.Tick();
        fader.FadeOut();
        Engine.RunFrames(5);
        // Five frames into a fade the alpha is strictly between its ends, so the fade is spread
        // over frames rather than applied at once.
        Assert.InRange(group.alpha, 0.01f, 0.99f);
        Engine.RunFrames(20);
        Assert.Equal(0, group.alpha);
        Assert.False(group.interactable);
        fader.FadeIn();
        Engine.RunFrames(20);
        Assert.Equal(1, group.alpha);
        Assert.True(group.blocksRaycasts);
        fader.DestroyOnFadeOut = true;
        fader.FadeOut();
        Engine.RunFrames(20);
        // Unity's bool conversion on an object is false once it has been destroyed, so this proves
        // DestroyOnFadeOut removed the fader.
        Assert.False(fader);

        var label = new GameObject("Label").AddComponent<Text>();
        var states = label.gameObject.AddComponent<LocalizedTextState>();
        // Each state is a LocalizedString whose Text is set directly; index 0 is what the label
        // shows after the first tick.
        states.States = new[] { "Offline", "Online" }.Select(t => { var s = new GameObject(t).AddComponent<LocalizedString>(); s.Text = t; return s; }).ToArray();
        Engine.Tick();
        Assert.Equal("Offline", label.text);
        states.ChangeState(1);
        // ChangeState drops crossFadeAlpha to 0 at once. The new text is only in place, and the
        // alpha back at 1, after the following frames.
        Assert.Equal(0, label.crossFadeAlpha);
        Engine.RunFrames(10);
        Assert.Equal("Online", label.text);
        Assert.Equal(1, label.crossFadeAlpha);

        var background = new GameObject("Background").AddComponent<TextBackground>();
        var shown = new GameObject("Text").AddComponent<Text>();
        shown.transform.SetParent(background.transform);
        Engine.Tick();
        // The background's CanvasGroup is hidden while its child text is empty and shown once the
        // text is not empty.
        Assert.Equal(0, background.GetComponent<CanvasGroup>().alpha);
        shown.text = "hello";
        Engine.Tick();
        Assert.Equal(1, background.GetComponent<CanvasGroup>().alpha);

        var input = new GameObject("Input").AddComponent<ExpandingTextInput>();
        input.MainTextField = new GameObject("Main").AddComponent<Text>();
        input.PlaceHolderField = new GameObject("Placeholder").AddComponent<Text>();
        string submitted = null;
        // The submitted text arrives as the event's sender, not in its event args.
        input.OnTextSubmitted += (sender, e) => submitted = (string)sender;
        input.BeginTyping();
        Engine.Tick();
        Assert.True(input.PlaceHolderField.gameObject.activeSelf);
        // TouchScreenKeyboard.Last is the keyboard most recently opened. Setting its text and done
        // on it simulates the user finishing.
        TouchScreenKeyboard.Last.text = "Going diving";
        TouchScreenKeyboard.Last.done = true;
        Engine.Tick();
        Assert.Equal("Going diving", submitted);
        Assert.Equal("Going diving", input.MainTextField.text);
        Assert.False(input.PlaceHolderField.gameObject.activeSelf);

        var prompt = new GameObject("Prompt").AddComponent<KeyboardPrompt>();
        string typed = null;
        prompt.Callback = value => typed = value;
        prompt.StartingText = "Cozumel";
        prompt.Show();
        Engine.Tick();
        // The callback is not called when the prompt is shown, only once the keyboard reports
        // done.
        Assert.Null(typed);
        TouchScreenKeyboard.Last.text = "Cozumel, Mexico";
        TouchScreenKeyboard.Last.done = true;
        Engine.Tick();
        Assert.Equal("Cozumel, Mexico", typed);

        // The target sits high in a 1000 tall view: the scroller moves up by Speed a frame until it is near
        var scroller = new GameObject("Scroller").AddComponent<SmoothScroller>();
        var scroll = scroller.gameObject.AddComponent<ScrollRect>();
        ((RectTransform)scroller.transform).sizeDelta = new Vector2(100, 1000);
        var target = new GameObject("Target").AddComponent<Image>().rectTransform;
        target.position = new Vector3(0, 400, 0);
        Engine.Tick();
        scroller.ScrollToRect(target, 0.5f);
        Engine.RunFrames(4);
        // The third argument is xUnit's decimal precision, so positions are compared to three
        // places.
        Assert.Equal(0.2f, scroll.verticalNormalizedPosition, 3);
        target.position = new Vector3(0, 10, 0);
        Engine.RunFrames(4);
        Assert.Equal(0.25f, scroll.verticalNormalizedPosition, 3);
        // Away from the origin the target is read in the scroller's own rect: low in it, so down
        scroller.transform.position = new Vector3(0, 2000, 0);
        target.position = new Vector3(0, 1600, 0);
        scroller.ScrollToRect(target, 0.5f);
        Engine.RunFrames(2);
        Assert.Equal(0.15f, scroll.verticalNormalizedPosition, 3);

        var canvas = new GameObject("Canvas").AddComponent<Canvas>();
        var expander = new GameObject("Grid").AddComponent<AutoExpander>();
        expander.transform.SetParent(canvas.transform);
        // Padding is 20, and the grid's vertical spacing of 10 is added once for each row.
        expander.Padding = 20;
        var grid = expander.GetComponent<GridLayoutGroup>();
        grid.spacing = new Vector2(0, 10);
        for (int i = 0; i < 4; i++)
        {
            new GameObject("Cell" + i).transform.SetParent(expander.transform);
        }
        Engine.RunFrames(2);
        // 4 cells, 2 a row: 2 rows of 100, the padding and a spacing for each row
        Assert.Equal(240, ((RectTransform)expander.transform).sizeDelta.y);
        new GameObject("Cell4").transform.SetParent(expander.transform);
        // The fifth cell makes a third row, which traces to 3 × 100 + 20 + 3 × 10 = 350.
        Engine.RunFrames(2);
        // a fifth cell starts a third row
        Assert.Equal(350, ((RectTransform)expander.transform).sizeDelta.y);

        // 100 wide cells on a 1080 wide screen: 10 a row
        var fitted = new GameObject("Fitted").AddComponent<GridLayoutGroup>();
        // The constraint count starts at 3, so the later value of 10 can only have been set by
        // AutoGridManager within the three frames.
        fitted.constraintCount = 3;
        fitted.gameObject.AddComponent<AutoGridManager>();
        Engine.RunFrames(3);
        Assert.Equal(10, fitted.constraintCount);
    }
}
