using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

public class PictureTests : AppTest
{
    private static readonly HttpClient s_http = new HttpClient();

    private static string PngFile(int width, int height)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, new Texture2D(width, height).EncodeToPNG());
        return path;
    }

    private static Texture2D Download(JsonNode file)
    {
        var texture = new Texture2D(2, 2);
        texture.LoadImage(s_http.GetByteArrayAsync((string)file["url"]).Result);
        return texture;
    }

    // A file uploaded as the app does it, as its REST value
    private static JsonNode Upload(int width, int height)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, Url + "/files/pic.png") { Content = new ByteArrayContent(new Texture2D(width, height).EncodeToPNG()) };
        request.Headers.Add("X-Parse-Application-Id", "divr");
        JsonNode file = JsonNode.Parse(s_http.Send(request).Content.ReadAsStringAsync().Result);
        return new JsonObject { ["__type"] = "File", ["name"] = (string)file["name"], ["url"] = (string)file["url"] };
    }

    // The new diver's profile editor, found under its welcome popup
    private ProfileEditor WelcomedEditor()
    {
        Assert.True(Run(() => Scene.Toolbar.CurrentState is SystemMessagePopup));
        return (ProfileEditor)Field<EventHandler>(Scene.Toolbar.CurrentState, "OnClosed").Target;
    }

    [Fact]
    public void ProfilePictureIsCroppedUploadedAndManaged()
    {
        StartApp();
        string email = CreateAccount();
        ProfileEditor editor = WelcomedEditor();
        AndroidCamera.instance.NextImagePath = PngFile(300, 400);

        // For a new diver the manager clicks the free slot itself: the source dialog, the camera, two croppers
        editor.ChangeProfilePic();
        var manager = (ProfileImageManager)Scene.Toolbar.CurrentState;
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

        var slot = manager.PublicPanel.GetChild(0).GetComponent<AddProfileImageButton>();
        ProfileImage image = slot.ReferencedProfileImage;
        Assert.True(Run(() => image.Registered && !image.Syncing && image.ServerID != string.Empty));
        JsonNode row = Row("ProfileImage", image.ServerID);
        Texture2D full = Download(row["FullSize"]), thumb = Download(row["Thumbnail"]);
        Assert.Equal((600, 800, 150, 200), (full.width, full.height, thumb.width, thumb.height));
        Assert.Equal(User.Instance.Profile.ServerID, (string)row["OwnerProfile"]["objectId"]);

        // The locked slot asks for tokens
        manager.PublicPanel.GetChild(1).GetComponent<AddProfileImageButton>().Clicked();
        Assert.Equal("Not Enough Tokens", AndroidDialog.Last.Title);

        // The picture's menu: private, public, profile picture
        Func<string> profilePic = () => (string)Row("PublicUserData", User.Instance.Profile.ServerID)["ProfilePic"]["objectId"];
        Assert.NotEqual(image.ServerID, profilePic());
        slot.Clicked();
        Assert.True(manager.PictureMenuPanel.GetBool("Show"));
        manager.MoveToPrivateClicked();
        Assert.True(Run(() => (bool)Row("ProfileImage", image.ServerID)["Public"] == false));
        slot.Clicked();
        manager.MoveToPublicClicked();
        Assert.True(Run(() => (bool)Row("ProfileImage", image.ServerID)["Public"]));
        slot.Clicked();
        manager.SetAsProfilePicClicked();
        Assert.True(Run(() => profilePic() == image.ServerID));
        manager.DoneClicked();

        // Logged in again: the editor and the reopened manager load the thumbnail from its URL
        editor.LogoutClicked();
        Scene.Toolbar.PushLogin(false);
        var login = (DIVRLogin)Scene.Toolbar.CurrentState;
        login.UsernameField.text = email;
        login.PasswordField.text = "secret1";
        login.OnLoginClicked();
        Assert.True(Run(() => User.Instance.Verified && Scene.Toolbar.CurrentState is SearchGrid));
        Scene.Toolbar.EditProfile();
        editor = (ProfileEditor)Scene.Toolbar.CurrentState;
        Assert.True(Run(() => editor.ProfileImageField.texture != null));
        editor.ChangeProfilePic();
        manager = (ProfileImageManager)Scene.Toolbar.CurrentState;
        slot = manager.PublicPanel.GetChild(0).GetComponent<AddProfileImageButton>();
        Assert.True(Run(() => slot.ImageField.texture != null && slot.ReferencedProfileImage != null));
        Assert.Equal((string)row["Thumbnail"]["url"], slot.ReferencedProfileImage.Thumbnail.URL);
        Assert.Equal(150, slot.ImageField.texture.width);

        slot.Clicked();
        manager.DeleteClicked();
        Assert.True(Run(() => Row("ProfileImage", image.ServerID)["objectId"] == null));
        Assert.Null(slot.ReferencedProfileImage);
    }
}
