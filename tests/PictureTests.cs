/*
 * Tests of profile and chat pictures end to end. PngFile writes blank PNGs of a given size for the
 * stubbed camera. Upload posts PNG bytes straight to the files endpoint and tags the reply as a
 * File value, so it can be stored in a row. Download fetches such a value's url into a texture.
 * The tests walk the camera, crop and upload flow, slots bought with tokens, another diver's
 * pictures in the viewer, and a chat picture opened full screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using Parse;
using UnityEngine;
using Xunit;

public class PictureTests : AppTest
{
    /// <summary>
    /// One client is shared by every test for its downloads and uploads.
    /// </summary>
    private static readonly HttpClient s_http = new HttpClient();

    private static string PngFile(int width, int height)
    {
        // GetTempFileName creates an empty unique file, which is then overwritten with the PNG
        // bytes.
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, new Texture2D(width, height).EncodeToPNG());
        return path;
    }

    private static Texture2D Download(JsonNode file)
    {
        // The 2 by 2 size is only a starting value; LoadImage resizes the texture to the decoded
        // PNG.
        var texture = new Texture2D(2, 2);
        texture.LoadImage(s_http.GetByteArrayAsync((string)file["url"]).Result);
        return texture;
    }

    // A PNG file uploaded as the app uploads one, as its REST value
    private static JsonNode Upload(int width, int height)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, Url + "/files/pic.png") { Content = new ByteArrayContent(new Texture2D(width, height).EncodeToPNG()) };
        // The application id comes from PARSE_APP_ID when that variable is set, otherwise from the
        // fixed fallback.
        request.Headers.Add("X-Parse-Application-Id", Environment.GetEnvironmentVariable("PARSE_APP_ID") ?? "divr");
        JsonNode file = JsonNode.Parse(s_http.Send(request).Content.ReadAsStringAsync().Result);
        // The reply's name and url become a Parse File pointer once "__type" is set to "File".
        file["__type"] = "File";
        return file;
    }

    // The new diver's profile editor, found under its welcome popup
    private ProfileEditor WelcomedEditor()
    {
        Assert.True(Run(() => Scene.Toolbar.CurrentState is SystemMessagePopup));
        // The popup's OnClosed delegate was subscribed by the editor, so its Target is the editor
        // instance left under the popup.
        return (ProfileEditor)Field<EventHandler>(Scene.Toolbar.CurrentState, "OnClosed").Target;
    }

    [Fact]
    public void ProfilePictureIsCroppedUploadedAndManaged()
    {
        StartApp();
        string email = CreateAccount();
        ProfileEditor editor = WelcomedEditor();
        AndroidCamera.instance.NextImagePath = PngFile(300, 400);

        // For a new diver the manager clicks the free slot itself: the source dialog, the camera, two croppers, the upload
        editor.ChangeProfilePic();
        var manager = (ProfileImageManager)Scene.Toolbar.CurrentState;
        // One run of the crop helper goes from the "Image Source?" dialog to the first cropper,
        // which shows the 300-wide source. Its CroppedImage is handed to a second, thumbnail
        // cropper, and the flow then returns to the manager. The picture uploaded into the slot at
        // index is returned once registered with a ServerID.
        Func<int, ProfileImage> crop = index =>
        {
            Assert.Equal("Image Source?", AndroidDialog.Last.Message);
            AndroidDialog.Last.Answer(AndroidDialogResult.YES);
            var cropper = (ImageCropper)Scene.Toolbar.CurrentState;
            Assert.Equal(300, cropper.ImageUI.texture.width);
            cropper.CropImageClicked();
            Assert.True(Run(() => Scene.Toolbar.CurrentState != cropper));
            var thumbCropper = (ImageCropper)Scene.Toolbar.CurrentState;
            Assert.Same(cropper.CroppedImage, thumbCropper.ImageUI.texture);
            thumbCropper.CropImageClicked();
            Assert.True(Run(() => Scene.Toolbar.CurrentState == manager));
            ProfileImage uploaded = manager.PublicPanel.GetChild(index).GetComponent<AddProfileImageButton>().ReferencedProfileImage;
            Assert.True(Run(() => uploaded.Registered && !uploaded.Syncing && uploaded.ServerID != string.Empty));
            return uploaded;
        };
        ProfileImage image = crop(0);
        var slot = manager.PublicPanel.GetChild(0).GetComponent<AddProfileImageButton>();
        JsonNode row = Row("ProfileImage", image.ServerID);
        Texture2D full = Download(row["FullSize"]), thumb = Download(row["Thumbnail"]);
        // Both stored sizes keep the 300 by 400 source's 3:4 shape: 600 by 800 for the full size
        // and 150 by 200 for the thumbnail.
        Assert.Equal((600, 800, 150, 200), (full.width, full.height, thumb.width, thumb.height));
        Assert.Equal(User.Instance.Profile.ServerID, (string)row["OwnerProfile"]["objectId"]);

        // The locked slot asks for tokens
        var locked = manager.PublicPanel.GetChild(1).GetComponent<AddProfileImageButton>();
        locked.Clicked();
        // A new account starts without coins, so the second slot only offers a purchase and
        // reports the shortage.
        Assert.Equal("Not Enough Tokens", AndroidDialog.Last.Title);

        // The picture's menu: private, public, profile picture
        Func<string> profilePic = () => (string)Row("PublicUserData", User.Instance.Profile.ServerID)["ProfilePic"]["objectId"];
        Assert.NotEqual(image.ServerID, profilePic());
        slot.Clicked();
        // The picture menu is shown through an Animator bool named "Show".
        Assert.True(manager.PictureMenuPanel.GetBool("Show"));
        manager.MoveToPrivateClicked();
        Assert.True(Run(() => (bool)Row("ProfileImage", image.ServerID)["Public"] == false));
        slot.Clicked();
        manager.MoveToPublicClicked();
        Assert.True(Run(() => (bool)Row("ProfileImage", image.ServerID)["Public"]));
        slot.Clicked();
        manager.SetAsProfilePicClicked();
        Assert.True(Run(() => profilePic() == image.ServerID));

        // Bought with tokens, the slot takes a second picture and the inventory keeps it; that picture made private
        string inventory = User.Instance.UserData.IAP.ServerID;
        // Coins are set to 5 on the server, and RefreshTokens is needed before the app sees them.
        Admin(HttpMethod.Put, "/classes/UserInventory/" + inventory, new { Coins = 5 });
        Scene.Toolbar.RefreshTokens();
        Assert.True(Run(() => User.Instance.UserData.IAP.Coins == 5));
        locked.Clicked();
        Assert.True(Run(() => AndroidDialog.Last.Message == "Image Source?"));
        ProfileImage second = crop(1);
        JsonNode bought = Row("UserInventory", inventory);
        // Buying the slot took 5 down to 3 coins and raised PicSlots to 2.
        Assert.Equal((3, 2), ((int)bought["Coins"], (int)bought["PicSlots"]));
        // The locked slot now holds the second picture, so clicking it opens that picture's menu
        // instead of the purchase.
        locked.Clicked();
        manager.MoveToPrivateClicked();
        Assert.True(Run(() => (bool)Row("ProfileImage", second.ServerID)["Public"] == false));
        manager.DoneClicked();

        // Logged in again: the editor and the reopened manager load the thumbnails from their URLs, the private one into the private panel
        editor.LogoutClicked();
        LogIn(email);
        Scene.Toolbar.EditProfile();
        editor = (ProfileEditor)Scene.Toolbar.CurrentState;
        Assert.True(Run(() => editor.ProfileImageField.texture != null));
        editor.ChangeProfilePic();
        manager = (ProfileImageManager)Scene.Toolbar.CurrentState;
        // A holder is a button in the given panel that references the picture and has already
        // loaded a texture, so waiting on it waits for the thumbnail download.
        Func<RectTransform, ProfileImage, AddProfileImageButton> holder = (panel, picture) => panel.GetComponentsInChildren<AddProfileImageButton>()
            .FirstOrDefault(b => b.ReferencedProfileImage?.ServerID == picture.ServerID && b.ImageField.texture != null);
        Assert.True(Run(() => holder(manager.PublicPanel, image) != null && holder(manager.PrivatePanel, second) != null));
        slot = holder(manager.PublicPanel, image);
        // After a fresh login the thumbnail is reloaded from the same stored URL and is the
        // 150-wide thumbnail, not the full size.
        Assert.Equal((string)row["Thumbnail"]["url"], slot.ReferencedProfileImage.Thumbnail.URL);
        Assert.Equal(150, slot.ImageField.texture.width);
        // The private picture's menu, as the scene's private slot opens it: back to public
        manager.ShowMenuForImage(holder(manager.PrivatePanel, second));
        manager.MoveToPublicClicked();
        Assert.True(Run(() => (bool)Row("ProfileImage", second.ServerID)["Public"]));
        manager.DoneClicked();

        // Reopened once the profile is saved: both pictures in the two free slots, the bought one not charged again
        Assert.True(Run(() => !User.Instance.Profile.Dirty && !User.Instance.Profile.Syncing));
        editor.ChangeProfilePic();
        manager = (ProfileImageManager)Scene.Toolbar.CurrentState;
        Assert.True(Run(() => holder(manager.PublicPanel, image) != null && holder(manager.PublicPanel, second) != null));
        // Exactly two slots hold a picture without showing a token price.
        Assert.Equal(2, manager.PublicPanel.GetComponentsInChildren<AddProfileImageButton>().Count(b => !b.Tokens.gameObject.activeSelf && b.ReferencedProfileImage != null));
        // Only one PicSlot receipt exists for this user, so reopening did not buy the slot again.
        Assert.Single(Rows("TokenReceipt", new { Item = "PicSlot", Owner = Pointer("_User", ParseUser.CurrentUser.ObjectId) }));

        slot = holder(manager.PublicPanel, image);
        slot.Clicked();
        manager.DeleteClicked();
        // A deleted row comes back without an objectId, and the slot's reference is cleared as
        // well.
        Assert.True(Run(() => Row("ProfileImage", image.ServerID)["objectId"] == null));
        Assert.Null(slot.ReferencedProfileImage);
    }

    [Fact]
    public void FailedPickOrCanceledCropUploadsNothing()
    {
        StartApp();
        CreateAccount();
        ProfileEditor editor = WelcomedEditor();
        // The Guid path is never written, so this pick has no file to read.
        AndroidCamera.instance.NextImagePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        editor.ChangeProfilePic();
        var manager = (ProfileImageManager)Scene.Toolbar.CurrentState;

        // The gallery hands back nothing: the manager stays
        AndroidDialog.Last.Answer(AndroidDialogResult.NO);
        Assert.Same(manager, Scene.Toolbar.CurrentState);

        // A picture, but its crop canceled: back to the manager, the slot still empty
        AndroidCamera.instance.NextImagePath = PngFile(30, 40);
        var slot = manager.PublicPanel.GetChild(0).GetComponent<AddProfileImageButton>();
        slot.Clicked();
        // This time the source dialog is answered NO and a cropper still opens; cancelling it must
        // return to the manager.
        AndroidDialog.Last.Answer(AndroidDialogResult.NO);
        ((ImageCropper)Scene.Toolbar.CurrentState).CancelClicked();
        Engine.RunFrames(30);
        Assert.Same(manager, Scene.Toolbar.CurrentState);
        Assert.Null(slot.ReferencedProfileImage);
        // Neither the failed pick nor the cancelled crop left a ProfileImage row owned by this
        // profile.
        Assert.Empty(Rows("ProfileImage", new { OwnerProfile = Pointer("PublicUserData", User.Instance.Profile.ServerID) }));
    }

    [Fact]
    public void ViewerShowsAnotherDiversThumbnailsAndTheTappedPicture()
    {
        StartApp();
        // Another diver with two pictures (and a presence elsewhere: FindUsers ranks divers by it)
        string presence = (string)Admin(HttpMethod.Post, "/classes/GeoPresence", new { Current = false })["objectId"];
        string card = (string)Admin(HttpMethod.Post, "/classes/PublicUserData", new { DisplayName = "Other", Presence = Pointer("GeoPresence", presence) })["objectId"];
        // For width w the thumbnail is w/4 by w/3 and the full size w by 4w/3. For example, 60
        // gives 15 by 20 and 60 by 80, and 120 gives 30 by 40 and 120 by 160.
        Func<int, string> picture = w => (string)Admin(HttpMethod.Post, "/classes/ProfileImage", new
        {
            Public = true, Thumbnail = Upload(w / 4, w / 3), FullSize = Upload(w, w * 4 / 3), OwnerProfile = Pointer("PublicUserData", card)
        })["objectId"];
        string primary = picture(60), other = picture(120);
        Admin(HttpMethod.Put, "/classes/PublicUserData/" + card, new { ProfilePic = Pointer("ProfileImage", primary) });

        // Loaded as a MiniProfile loads it, then tapped
        DIVRCard diver = SyncObject.Create<DIVRCard>(card);
        diver.Init();
        diver.Register();
        // The wait also requires the card's full-size URL, so the viewer opens with its main
        // picture already known.
        Assert.True(Run(() => !diver.Syncing && diver.Images.FullSize.URL != string.Empty));
        Scene.Toolbar.ViewProfile(diver);
        var viewer = (ProfileViewer)Scene.Toolbar.CurrentState;
        Assert.True(Run(() => viewer.ThumbnailParent.childCount == 2 && viewer.MainImagePanel.texture != null));
        // The main panel first shows the primary picture's full size, which is 60 wide.
        Assert.Equal(60, viewer.MainImagePanel.texture.width);
        RibbonPanel[] ribbons = Enumerable.Range(0, 2).Select(i => viewer.ThumbnailParent.GetChild(i).GetComponent<RibbonPanel>()).ToArray();
        // Thumbnail widths are sorted before comparing, so their order in the ribbon does not
        // matter.
        Assert.Equal(new[] { 15, 30 }, ribbons.Select(r => r.Image.texture.width).OrderBy(w => w));

        ribbons.Single(r => ((ProfileImage)r.ReferencedObject).ServerID == other).Clicked();
        // Tapping the other picture's ribbon loads its full size, 120 by 160, into the main panel.
        Assert.True(Run(() => viewer.MainImagePanel.texture.width == 120 && !viewer.IsLoading));
        Assert.Equal(160, viewer.MainImagePanel.texture.height);
    }

    [Fact]
    public void ChatPictureOpensFullScreenAndBackPops()
    {
        StartApp();
        UIState grid = Scene.Toolbar.CurrentState;
        // A TextNode is made from the scene template and placed under the grid, outside any chat
        // window.
        TextNode node = UnityEngine.Object.Instantiate(Scene.Template<TextNode>());
        node.transform.SetParent(grid.transform);

        // No picture: nothing opens
        node.ShowFullScreenImage();
        Assert.Same(grid, Scene.Toolbar.CurrentState);

        var picture = new Texture2D(40, 30);
        node.Image = picture;
        node.ShowFullScreenImage();
        var viewer = (ImageViewer)Scene.Toolbar.CurrentState;
        Assert.Same(picture, viewer.ImagePanel.texture);
        // The viewer sizes its image rect to the texture's width.
        Assert.Equal(40, viewer.ImagePanel.rectTransform.sizeDelta.x);
        bool closed = false;
        viewer.OnViewerClosed += (s, e) => closed = true;
        viewer.BackButtonClicked();
        // Back pops straight to the grid and raises OnViewerClosed.
        Assert.Same(grid, Scene.Toolbar.CurrentState);
        Assert.True(closed);
    }
}
