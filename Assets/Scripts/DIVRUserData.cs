/*
 * Holds per-user private values read and written by key through Get and Set. It keeps a login flag
 * and a reference to an inventory object, whose app object IAP exposes. Init fills in the device
 * and language, creates a new public card and an empty inventory, then initializes the card.
 */
using UnityEngine;

public class DIVRUserData : PrivateUserData
{
    public bool FBLogin
    {
        get { return (bool)Get("FBLogin", false); }
        set { Set("FBLogin", value); }
    }

    public CloudObjectReference Inventory
    {
        get { return (CloudObjectReference)Get("Inventory", new CloudObjectReference()); }
        set { Set("Inventory", value); }
    }

    public UserInventory IAP
    {
        // The as cast gives null when the inventory reference holds anything other than a
        // UserInventory.
        get { return Inventory.AppObject as UserInventory; }
    }

    public DIVRUserData()
    {

    }

    public override void Init()
    {
        Device = Application.platform.ToString();
        Language = Application.systemLanguage.ToString();
        // PublicData must be assigned before the card's Init call below, which reaches the card
        // through this reference.
        PublicData = new CloudObjectReference(new DIVRCard());
        Inventory = new CloudObjectReference(new UserInventory());
        (PublicData.AppObject as DIVRCard).Init();
    }
}
