/*
 * Keeps the signed-in user as a persistent singleton that survives scene loads. Profile and
 * UserData are typed views onto the inherited PrivateData. Start also enables touch input and
 * launches a coroutine that brings up location services. Update then writes each newer GPS fix
 * into the profile's location, which is marked dirty for sync, and raises OnGPSUpdated. Status
 * changes to verified request a fresh location write.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using Parse;

public class User : CloudUser
{
    /// <summary>
    /// Set when the current fix should be written to the profile; cleared after each write and
    /// recomputed every frame.
    /// </summary>
    private bool m_needLocationUpdate = true;
    /// <summary>
    /// Timestamp of the last fix written. MinValue makes any first fix count as new.
    /// </summary>
    private double m_lastGPSUpdate = double.MinValue;

    public DIVRCard Profile
    {
        get
        {
            // The app object behind PrivateData's public reference; the cast gives null if it
            // isn't a DIVRCard.
            return PrivateData.PublicData.AppObject as DIVRCard;
        }
    }

    public DIVRUserData UserData
    {
        get { return PrivateData as DIVRUserData; }
    }

    public static User Instance { get; private set; }

    public event EventHandler OnGPSUpdated;

    protected override void Start()
    {
        base.Start();

        Input.simulateMouseWithTouches = true;
        Input.multiTouchEnabled = true;

        // Kept across scene loads so Instance stays valid.
        DontDestroyOnLoad(gameObject);
        StartCoroutine(StartGPS());

        OnUserStatusChanged += HandleOnUserStatusChanged;
    }

    void HandleOnUserStatusChanged (object sender, EventArgs e)
    {
        if(Verified)
        {
            m_needLocationUpdate = true;
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Assigned in OnEnable, which Unity runs before Start.
        Instance = this;
    }

    public override void ForceLogin()
    {
        Toolbar.Instance.PushLogin(false);
    }

    IEnumerator StartGPS()
    {
        if(Application.isEditor)
        {
            yield break;
        }

        // Waits frame by frame until the user enables location, with no timeout.
        while(!Input.location.isEnabledByUser)
        {
            yield return null;
        }

        // Requests 300 m accuracy and an update after 3200 m of movement.
        Input.location.Start(300, 3200f);
        // Allows up to 20 one-second waits for initialization.
        int maxWait = 20;
        yield return null;
        while(Input.location.status == LocationServiceStatus.Initializing && maxWait > 0)
        {
            yield return new WaitForSeconds(1f);
            maxWait--;
        }

        if(maxWait < 1 && Input.location.status == LocationServiceStatus.Initializing)
        {
            Debug.LogError("GPS timed out waiting to initialize!");
            yield break;
        }

        if(Input.location.status == LocationServiceStatus.Failed)
        {
            Debug.LogError("GPS unable to determine device location");
            yield break;
        }
        else if(Input.location.status == LocationServiceStatus.Running)
        {
            // A running service forces a write on the next Update by resetting the last timestamp.
            m_needLocationUpdate = true;
            m_lastGPSUpdate = double.MinValue;
        }
        Debug.LogError("GPS status is "+Input.location.status);
    }

    private void Update()
    {
        if(m_needLocationUpdate && Input.location.status == LocationServiceStatus.Running && Verified)
        {
            // While the location object is syncing the write is skipped and retried on a later
            // frame.
            if(!Profile.MyLocation.Syncing)
            {
                Profile.MyLocation.Location = CloudGeoPoint.FromLocationInfo(Input.location.lastData);
                Profile.MyLocation.Dirty = true;
                m_lastGPSUpdate = Input.location.lastData.timestamp;
                m_needLocationUpdate = false;
                if(OnGPSUpdated != null)
                {
                    OnGPSUpdated(this, EventArgs.Empty);
                }
            }
        }
        // Any fix newer than the last one written requests a write. For example, last 100.0 and
        // new 130.5 gives true.
        m_needLocationUpdate = m_lastGPSUpdate < Input.location.lastData.timestamp;
        // A profile still at latitude and longitude zero counts as never located, so a write is
        // forced even without a newer fix.
        if(!m_needLocationUpdate && Verified && Profile != null && Profile.MyLocation != null && !Profile.MyLocation.Syncing && Profile.MyLocation.Location.Latitude == 0 && Profile.MyLocation.Location.Longitude == 0)
        {
            m_needLocationUpdate = true;
        }
    }

    public void SaveProfile()
    {
        // Marks the card dirty and also registers it if it has no server record yet.
        PrivateData.PublicData.AppObject.Dirty = true;
        if(!PrivateData.PublicData.AppObject.Registered)
        {
            PrivateData.PublicData.AppObject.Register();
        }
    }

    void FBInitialized()
    {
    }

    public void LoginWithFacebook()
    {
    }

    protected override void CreatePrivateData()
    {
        // Creates the app-specific private data type that UserData casts to.
        PrivateData = new DIVRUserData();
    }

    protected override IEnumerator InitializeUserState ()
    {
        return base.InitializeUserState();
    }

    public override PublicUserData InstantiatePublicData(bool init)
    {
        DIVRCard returnThis = SyncObject.Create<DIVRCard>();
        // With init false the card is returned without its defaults set.
        if(init)
        {
            returnThis.Init();
        }
        return returnThis;
    }

    public void RemoveAds()
    {
        Debug.LogError("ADS REMOVED");
    }
}
