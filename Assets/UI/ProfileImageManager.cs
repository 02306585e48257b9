/*
 * Builds the slot buttons for the current user's own profile pictures, fills them from a server
 * query, and lets the user pick a primary picture, move an image between public and private, or
 * delete or replace it. Awake creates the empty slots in the public panel. Each time the state is
 * shown, OnUnsupressed runs the query, and QueryComplete registers every result not yet known.
 * Each load callback starts LoadThumbnail, which writes the thumbnail into the slot at
 * m_nextIndex. The menu actions all work on m_selectedButton, which ShowMenuForImage sets before
 * the menu opens. DoneClicked picks a fallback primary if the user chose none, then pops the
 * state.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;

public class ProfileImageManager : UIState
{
    public RectTransform PublicPanel;
    public RectTransform PrivatePanel;
    public Animator PictureMenuPanel;

    public Button MoveToPublicButton;
    public Button MoveToPrivateButton;
    public Button SetAsProfilePicButton;

    public AddProfileImageButton ImageButtonPrefab;

    /// <summary>
    /// Child index, inside whichever panel the image belongs to, of the slot the next loaded
    /// thumbnail fills. It is reset to 0 per query and advanced only when a thumbnail is placed.
    /// </summary>
    private int m_nextIndex = 0;
    /// <summary>
    /// Keyed by image server ID, plus a "default" key for the first slot Awake creates.
    /// </summary>
    private Dictionary<string, AddProfileImageButton> m_imageButtons = new Dictionary<string, AddProfileImageButton>();
    private AddProfileImageButton m_selectedButton;
    /// <summary>
    /// Set only by SetProfileButton; when true, DoneClicked leaves the profile picture alone.
    /// </summary>
    private bool m_userSetPrimary = false;
    /// <summary>
    /// Query results still expected. It drops for IDs already shown and for thumbnails without a
    /// texture; once it is 1 or less, the next placed thumbnail is made primary.
    /// </summary>
    private int m_expectedPics = 0;
    private bool m_firstRun = true;

    protected override void Awake()
    {
        base.Awake();

        // PicSlots comes from the user's purchases; without purchase data one extra slot is
        // assumed.
        int extraSlots = 1;
        if(User.Instance.UserData.IAP != null)
        {
            extraSlots = User.Instance.UserData.IAP.PicSlots;
        }

        bool defaultPrimary = true;
        // A primary is only preselected when the profile has no picture with both a server ID and
        // a thumbnail URL.
        if(User.Instance.Profile.ProfilePic != null && User.Instance.Profile.ProfilePic.ServerID != string.Empty && User.Instance.Profile.Images.Thumbnail.URL != string.Empty)
        {
            defaultPrimary = false;
        }

        // Creates extraSlots + 1 buttons and marks the first extraSlots as free. For example,
        // PicSlots = 3 gives 4 buttons, and only the fourth is not free.
        for(int i = 0; i < extraSlots+1; i++)
        {
            AddProfileImageButton newButton = Instantiate<AddProfileImageButton>(ImageButtonPrefab);
            newButton.transform.SetParent(PublicPanel.transform);
            newButton.transform.localPosition = Vector3.zero;
            newButton.transform.localScale = Vector3.one;

            if(i < extraSlots)
            {
                newButton.SetAsFree();
            }

            // Only slot 0 can be preselected, and it also becomes the selection a new user's first
            // visit clicks.
            bool setPrimary = defaultPrimary && (i == 0);
            if(setPrimary)
            {
                m_selectedButton = newButton;
            }
            newButton.PrimaryImage = setPrimary;

            // I think this makes sense... update default to the given button if possible
            if(!m_imageButtons.ContainsKey("default"))
            {
                // Only the first pass stores here, so "default" stays mapped to slot 0.
                m_imageButtons["default"] = newButton;
            }
        }
    }

    protected override void OnUnsupressed()
    {
        base.OnUnsupressed();
        // The query runs on every show, not only the first.
        FindUserImages();

        // The automatic click happens once, on the first show for a new user.
        if(m_firstRun && User.Instance.NewUser && m_selectedButton != null)
        {
            m_selectedButton.Clicked();
        }
        m_firstRun = false;
    }

    private void FindUserImages()
    {
        // Without a registered profile that has finished syncing there is no owner to query by, so
        // the slots stay as they are.
        if(User.Instance.Profile == null || !User.Instance.Profile.Registered || User.Instance.Profile.Syncing)
        {
            return;
        }

        QueryPair owner = new QueryPair("OwnerProfile", User.Instance.Profile, QueryPair.QueryType.Equals);

        Server.Instance.FindObjectByField("ProfileImage", owner, QueryComplete);
    }

    private void QueryComplete(List<string> results)
    {
        // Slots refill from index 0 on each query result.
        m_nextIndex = 0;
        m_expectedPics = results.Count;

        // I don't really love this solution... works for now, but
        // it would be better to keep track of index better perhaps
        ProfileLoaded(User.Instance.Profile.Images, false);

        // IDs already in m_imageButtons keep their slot and are not loaded again.
        foreach(var resultID in results)
        {
            if(m_imageButtons.ContainsKey(resultID))
            {
                m_expectedPics--;
                continue;
            }
            else
            {
                ProfileImage newPic = new ProfileImage();
                newPic.ServerID = resultID;
                newPic.Register(ProfileLoaded);
            }
        }
    }

    // These two methods exist solely to bridge the gap between the callback
    // signatures and the return call signatures
    private void ProfileLoaded(SyncObject appObject, bool failed)
    {
        StartCoroutine(LoadThumbnail(appObject as ProfileImage));
    }

    private IEnumerator LoadThumbnail(ProfileImage img)
    {
        // A request is only started when none has begun. One in progress is just waited on.
        if(img.Thumbnail.Status == CloudFileReference.FileStatus.NotStarted)
        {
            img.Thumbnail.Request();
        }

        // Waits a frame at a time until the file completes, or stops at once if it has no URL.
        while(img.Thumbnail.Status != CloudFileReference.FileStatus.Completed
            && img.Thumbnail.URL != string.Empty)
        {
            yield return null;
        }

        // A thumbnail with no texture takes no slot and no longer counts as expected.
        if(img.Thumbnail.AsTexture == null)
        {
            m_expectedPics--;
            yield break;
        }

        RectTransform panel = PrivatePanel;
        if(img.Public)
        {
            panel = PublicPanel;
        }

        // Public and private images share the same index counter.
        AddProfileImageButton button = panel.transform.GetChild(m_nextIndex).GetComponent<AddProfileImageButton>();
        button.SetThumbnail(img.Thumbnail.AsTexture);
        button.ReferencedProfileImage = img;

        if(m_imageButtons.ContainsKey(img.ServerID))
        {
            m_imageButtons[img.ServerID] = button;
        }
        else
        {
            m_imageButtons.Add(img.ServerID, button);
        }

        // The image becomes primary when it is the profile's current Images object, or when it is
        // the last one expected. For example, a query with a single result gives m_expectedPics =
        // 1, so that image is saved as the profile picture.
        button.PrimaryImage = User.Instance.Profile.Images.ServerID == img.ServerID;
        if(button.PrimaryImage || m_expectedPics <= 1)
        {
            m_selectedButton = button;
            button.PrimaryImage = true;
            SetAsProfilePicClicked();
        }

        m_nextIndex++;
    }

    public void DoneClicked()
    {        
        // Try to set the default image if none is
        AddProfileImageButton fallback = null;

        // Starts from the first button with a loaded texture, but any button marked primary
        // overrides it. Among several primaries, the last one visited wins.
        foreach(var button in m_imageButtons.Values)
        {
            // Specifically do not want the "default" image, which might even be a tinker toy house
            if(fallback == null && button.ReferencedProfileImage != null && button.ReferencedProfileImage.Thumbnail.AsTexture != null)
            {
                fallback = button;
            }

            // We check here if any button is a PrimaryImage, and use that if the user forgot to set it
            if(button.PrimaryImage)
            {
                fallback = button;
			}

        }

        // An explicit choice made through SetProfileButton is never overridden here.
        if(!m_userSetPrimary && User.Instance.Profile != null && fallback != null && fallback.ReferencedProfileImage != null)
        {
            m_selectedButton = fallback;
            User.Instance.Profile.ProfilePic.AppObject = fallback.ReferencedProfileImage;
            User.Instance.Profile.Dirty = true;
        }

        Manager.Pop();
    }

    public void ShowMenuForImage(AddProfileImageButton button)
    {
        // Not sure why this isn't found sometimes...
        if(button.ReferencedProfileImage != null && !m_imageButtons.ContainsKey(button.ReferencedProfileImage.ServerID))
        {
            m_imageButtons.Add(button.ReferencedProfileImage.ServerID, button);
        }

        m_selectedButton = button;
        // Setting the current profile picture again is disabled.
        if(button.ReferencedProfileImage.ServerID == User.Instance.Profile.ProfilePic.ServerID)
        {
            SetAsProfilePicButton.interactable = false;
        }
        else
        {
            SetAsProfilePicButton.interactable = true;
        }

        // Only the move that changes the image's visibility is enabled.
        if(button.ReferencedProfileImage.Public)
        {
            MoveToPublicButton.interactable = false;
            MoveToPrivateButton.interactable = true;
        }
        else
        {
            MoveToPublicButton.interactable = true;
            MoveToPrivateButton.interactable = false;
        }


        PictureMenuPanel.SetBool("Show", true);
    }

    public void SetProfileButton(AddProfileImageButton button)
    {
        m_userSetPrimary = true;
        m_selectedButton = button;
        SetAsProfilePicClicked();
    }

    public void SetAsProfilePicClicked()
    {
        // Clears the primary mark on every known slot except the selected one.
        foreach(var button in m_imageButtons.Values)
        {
            button.PrimaryImage = (button == m_selectedButton);
        }

        PictureMenuPanel.SetBool("Show", false);

        // Replaces the profile's picture reference and marks the profile dirty so it is saved.
        User.Instance.Profile.ProfilePic = new CloudObjectReference(m_selectedButton.ReferencedProfileImage);
        User.Instance.Profile.Dirty = true;
    }

    public void MoveToPrivateClicked()
    {
        // Only the image's flag changes and is marked dirty; the slot stays in its current panel.
        m_selectedButton.ReferencedProfileImage.Public = false;
        m_selectedButton.ReferencedProfileImage.Dirty = true;
        PictureMenuPanel.SetBool("Show", false);
    }

    public void MoveToPublicClicked()
    {
        m_selectedButton.ReferencedProfileImage.Public = true;
        m_selectedButton.ReferencedProfileImage.Dirty = true;
        PictureMenuPanel.SetBool("Show", false);
    }

    public void DeleteClicked()
    {        
        // The selection is cleared afterwards, so the menu actions need ShowMenuForImage again
        // before they can run.
        Server.Instance.DeleteObject(m_selectedButton.ReferencedProfileImage);
        m_selectedButton.ClearImage();
        m_selectedButton = null;

        PictureMenuPanel.SetBool("Show", false);
    }

    public void ChangeImageClicked()
    {
        // The selection is cleared after handing the slot its photo change.
        m_selectedButton.ChangePhoto();
        m_selectedButton = null;
        PictureMenuPanel.SetBool("Show", false);
    }

    public void CancelClicked()
    {
        PictureMenuPanel.SetBool("Show", false);
    }
}
