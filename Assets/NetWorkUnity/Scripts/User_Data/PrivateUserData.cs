/*
 * Holds the user's private record, synced to the server class "User", with each property mapped to
 * a field through Get and Set and a default for missing values. Username is the exception and
 * lives only in PlayerPrefs. Init creates and links a PublicUserData when none is attached and
 * records the device platform and system language.
 */
using UnityEngine;
using Parse;

public class PrivateUserData : SyncObject
{
    public PrivateUserData() { }
    #region Overrides
    public override string ServerClassName
    {
        get { return "User"; }
    }
    #endregion

    public virtual void Init()
    {
        // Creates the public record only when none is attached, so repeated Init calls keep an
        // existing link.
        if (PublicData == null || PublicData.AppObject == null)
        {
            var publicData = new PublicUserData();
            publicData.Init();

            PublicData = new CloudObjectReference(publicData);
        }

        Device = Application.platform.ToString();
        Language = Application.systemLanguage.ToString();
        // Reassigning reads through Get, so a missing field gets written back as false.
        HasReferral = HasReferral;

        Debug.Log("private init called");
    }

    public string Username
    {
        // Kept in PlayerPrefs rather than synced, so it survives locally and is cleared by
        // PlayerPrefs.DeleteAll.
        get { return PlayerPrefs.GetString("Username", string.Empty); }
        set { PlayerPrefs.SetString("Username", value); }
    }
    public string Email
    {
        get { return (string)Get("email", string.Empty); }
        set { Set("email", value);}
    }
    public CloudObjectReference PublicData
    {
        get { return (CloudObjectReference)Get("PublicData", new CloudObjectReference()); }
        set
        {
            // Only logs; the new reference is still stored.
            if (CloudUser.InstanceSDK.Verified)
                Debug.LogError("SOMEONE IS MODIFYING THE USER!!");

            Set("PublicData", value);
        }
    }
    public int LoginCount
    {
        get { return (int)Get("LoginCount", 1); }
        set { Set("LoginCount", value); }
    }
    /// <summary>
    /// Read-only here; the client has no setter for this field.
    /// </summary>
    public bool Verified
    {
        get { return (bool)Get("Verified", false); }
    }

    public string Device
    {
        get { return (string)Get("Device", string.Empty); }
        set { Set("Device", value); }
    }
    public string Language
    {
        get { return (string)Get("Language", string.Empty); }
        set { Set("Language", value); }
    }
    public bool HasReferral
    {
        get { return (bool)Get("HasReferral", false); }
        set { Set("HasReferral", value); }
    }
}
