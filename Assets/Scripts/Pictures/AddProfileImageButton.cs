/*
 * Drives one profile-picture slot from its first click to an uploaded image. A locked slot first
 * spends a token. On success it unlocks, clones MyPrefab as a new locked slot beside it, and
 * continues as if unlocked. An unlocked empty slot asks for a source, camera or gallery, and sends
 * the picked image through a full-size cropper and then a thumbnail cropper, both pushed on the
 * Toolbar. The two crops meet in SetNewImage, which creates or updates the ProfileImage record and
 * either registers it or marks it dirty.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class AddProfileImageButton : MonoBehaviour 
{
    /// <summary>
    /// Prefab cloned to add the next locked slot once a token unlocks this one.
    /// </summary>
    public AddProfileImageButton MyPrefab;

    public RawImage ImageField;
    public ImageCropper FullSizeCropper;
    public ImageCropper ThumbnailCropper;
    public GameObject PrimaryIndicator;
    public TokenButton Tokens;

    /// <summary>
    /// Full-size crop held between the two crop steps so SetNewImage can pair it with the
    /// thumbnail; destroyed along with this button.
    /// </summary>
    private Texture2D m_fullSizeWaiting;

    /// <summary>
    /// False routes clicks through the token purchase; SetAsFree turns it on.
    /// </summary>
    private bool m_free = false;
    /// <summary>
    /// Texture shown before any photo is chosen; ClearImage puts it back.
    /// </summary>
    private Texture m_defaultImage;

    public ProfileImage ReferencedProfileImage { get; set; }
    private bool m_primary = false;

    void Start()
    {
        // Captures the inspector texture before any image is set so ClearImage has something to
        // return to.
        m_defaultImage = ImageField.texture;
    }

    void OnDestroy()
    {
        if(m_fullSizeWaiting != null)
        {
            Destroy(m_fullSizeWaiting);
        }
    }

    public void Clicked()
    {
        if(m_free)
        {
            HandleUnlockedClick();
        }
        else
        {
            // Removing before adding keeps repeated clicks from stacking subscriptions, which
            // would otherwise run the handler once per click on a single purchase.
            Tokens.OnPurchaseFinished -= HandleOnPurchaseFinished;
            Tokens.OnPurchaseFinished += HandleOnPurchaseFinished;
            Tokens.UseTokenClicked();
        }
    }

    void HandleOnPurchaseFinished (object sender, EventArgs e)
    {
        // The purchase event passes a boxed bool as sender, where true means the purchase was
        // canceled.
        bool canceled = (bool)sender;
        if(canceled)
        {
            // After a cancel the handler stays attached; the next Clicked call replaces it rather
            // than adding a second one.
            return;
        }
        else
        {
            // Unlock this slot and hide its token button before spawning the replacement locked
            // slot.
            SetAsFree();

            //Make a new button
            AddProfileImageButton newButton = GameObject.Instantiate(MyPrefab);
            // The clone goes under the same parent at unit scale and zero local position, starts
            // locked and not primary, and shows its own token button.
            newButton.transform.SetParent(transform.parent);
            newButton.transform.localScale = Vector3.one;
            newButton.transform.localPosition = Vector3.zero;
            newButton.PrimaryImage = false;
            newButton.m_free = false;
            newButton.Tokens.gameObject.SetActive(true);
            Tokens.OnPurchaseFinished -= HandleOnPurchaseFinished;

            //Trigger click event
            HandleUnlockedClick();
        }
    }

    void HandleUnlockedClick()
    {
        // An empty slot goes straight to picking a photo. A filled one opens the
        // ProfileImageManager menu, and falls back to picking when no such manager is among the
        // parents.
        if(ReferencedProfileImage == null)
        {
            ChangePhoto();
        }
        else
        {
            //Pop up menu of things to do with the photo
            ProfileImageManager manager = GetComponentInParent<ProfileImageManager>();
            if(manager == null)
            {
                ChangePhoto();
            }
            else
            {
                manager.ShowMenuForImage(this);
            }
        }
    }

    public void ChangePhoto()
    {
        // A YES result opens the camera; any other result opens the gallery.
        AndroidDialog dialog = AndroidDialog.Create(string.Empty, "Image Source?", "Take Photo", "Choose Existing Photo");
        dialog.OnComplete += PopupCompleteAndroid;
    }

    void PopupComplete(IOSDialogResult result)
    {
        if(result == IOSDialogResult.YES)
        {
            ISN_Singleton<IOSCamera>.instance.GetImageFromCamera();
        }
        else
        {
            ISN_Singleton<IOSCamera>.instance.GetImageFromAlbum();
        }
    }

    void PopupCompleteAndroid(AndroidDialogResult result)
    {
        // Subscribed once per request and removed in ImagePickedAndroid, so each pick is handled
        // exactly once.
        SA_Singleton<AndroidCamera>.instance.OnImagePicked += ImagePickedAndroid;
        if(result == AndroidDialogResult.YES)
        {
            SA_Singleton<AndroidCamera>.instance.GetImageFromCamera();
        }
        else
        {
            SA_Singleton<AndroidCamera>.instance.GetImageFromGallery();
        }
    }

    void ImagePickedAndroid(AndroidImagePickResult result)
    {
        // Unsubscribe before checking success, so a failed or canceled pick also releases the
        // handler.
        SA_Singleton<AndroidCamera>.instance.OnImagePicked -= ImagePickedAndroid;
        if(result.IsSucceeded)
        {
            // The full-size crop comes first; its output becomes the input of the thumbnail crop.
            ImageCropper cropper = (Toolbar.Instance.Push(FullSizeCropper) as ImageCropper);
            cropper.SetImage(result.image);
            cropper.OnImageCropped += HandleOnFullImageCropped;
        }
    }

    void ImagePickedIOS(IOSImagePickResult result)
    {
        // Same flow as the Android handler, for the iOS picker result.
        ISN_Singleton<IOSCamera>.instance.OnImagePicked -= ImagePickedIOS;
        if(result.IsSucceeded)
        {
            ImageCropper cropper = (Toolbar.Instance.Push(FullSizeCropper) as ImageCropper);
            cropper.SetImage(result.image);
            cropper.OnImageCropped += HandleOnFullImageCropped;
        }
    }

    void HandleOnFullImageCropped (object sender, EventArgs e)
    {
        ImageCropper cropper = sender as ImageCropper;
        // Detach immediately so later events from this cropper don't start another thumbnail step.
        cropper.OnImageCropped -= HandleOnFullImageCropped;
        Texture2D fullSize = cropper.CroppedImage;
        // Kept until the thumbnail crop finishes, because both textures are needed together in
        // SetNewImage.
        m_fullSizeWaiting = fullSize;
        ImageCropper smallCropper = (Toolbar.Instance.Push(ThumbnailCropper) as ImageCropper);
        smallCropper.SetImage(fullSize);
        smallCropper.OnImageCropped += HandleOnSmallImageCropped;
    }

    void HandleOnSmallImageCropped (object sender, EventArgs e)
    {
        ImageCropper cropper = sender as ImageCropper;
        SetNewImage(cropper.CroppedImage, m_fullSizeWaiting);
    }

    public void SetThumbnail(Texture2D thumbnail)
    {
        ImageField.texture = thumbnail;
    }

    public void SetNewImage(Texture2D thumbnail, Texture2D fullSize)
    {
        SetThumbnail(thumbnail);

        // The first image in this slot creates the record and tags it with the current user's
        // profile.
        if(ReferencedProfileImage == null)
        {
            ReferencedProfileImage = new ProfileImage();
            ReferencedProfileImage.Set("OwnerProfile", new CloudObjectReference(User.Instance.Profile)); // the manager and viewer find pictures by it
        }
        if(thumbnail != null)
        {
            // A null texture is only logged and leaves any earlier file reference on the record in
            // place.
            ReferencedProfileImage.Thumbnail = new CloudFileReference("thumbnail", thumbnail);
        }
        else
        {
            Debug.LogError("Thumbnail was null!");
        }

        if(fullSize != null)
        {
            ReferencedProfileImage.FullSize = new CloudFileReference("fullSize", fullSize);
        }
        else
        {
            Debug.LogError("Full size was null!");
        }

        // An already registered record only needs marking dirty to sync the new files; a new one
        // is registered and reports back to ImageUploaded.
        if(ReferencedProfileImage.Registered)
        {
            ReferencedProfileImage.Dirty = true;
        }
        else
        {
            ReferencedProfileImage.Register(ImageUploaded);
        }
    }

    void ImageUploaded (SyncObject profileImage, bool failed)
    {
        // Only failures are surfaced to the user; a successful upload needs nothing further here.
        if(failed)
        {
            Toolbar.Instance.ShowOSMessage("Error", "There was a problem uploading your image, please try again.");
            return;
        }
    }

    public void ClearImage()
    {
        // Drops the local reference only; no server call is made for the record.
        ReferencedProfileImage = null;
        ImageField.texture = m_defaultImage;
    }

    public bool PrimaryImage
    {
        get
        {
            return m_primary;
        }
        set
        {
            // Showing the indicator moves it to unit scale at its parent's origin and makes it the
            // last sibling, so it draws on top of this slot's other children.
            m_primary = value;
            PrimaryIndicator.SetActive(m_primary);
            if(m_primary)
            {
                PrimaryIndicator.transform.localScale = Vector3.one;
                PrimaryIndicator.transform.localPosition = Vector3.zero;
                (PrimaryIndicator.transform as RectTransform).SetAsLastSibling();
            }
        }
    }

    public void SetAsFree()
    {
        // With m_free set, Clicked skips the token purchase from now on.
        m_free = true;
        Tokens.gameObject.SetActive(false);
    }
}
