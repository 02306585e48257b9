/*
 * Tracks the signed-in Parse user for a Unity scene and moves it through AccountState values,
 * raising OnUserStatusChanged on each change. Start builds PrivateData and optionally logs out,
 * then a coroutine waits one frame and either registers an anonymous user or verifies the existing
 * session. Login and CreateAccount run coroutines that poll the Parse task each frame and then run
 * VerifyUser. VerifyUser registers PrivateData, waits for syncing, marks the state Verified and
 * updates LoginCount. Callers get results through a Server.NetworkCallback whose second argument
 * is true on failure or when verification did not finish.
 */
using UnityEngine;
using System.Collections;
using System;

using Parse;
using System.Threading.Tasks;

[RequireComponent(typeof(Server))]
public abstract class CloudUser : MonoBehaviour
{
    public event EventHandler OnUserStatusChanged;
    /// <summary>
    /// Set in OnEnable to the last enabled instance; PrivateUserData.PublicData reads it, so a
    /// CloudUser must be enabled before that setter runs.
    /// </summary>
    public static CloudUser InstanceSDK { get; set; }
    public bool NewUser { get; set; }
    public enum AccountState
    {
        Unknown,
        NoAccount,
        NeedLogin,
        NotVerified,
        Verified
    }

    public bool AlwaysRequireLogin;
    public AnonUser Anonymous { get; protected set; }

    protected virtual void OnEnable()
    {
        InstanceSDK = this;
    }

    protected virtual void Start()
    {
        // Subclasses override CreatePrivateData to supply their own PrivateUserData type; Init
        // must follow so PublicData exists before any state change.
        CreatePrivateData();
        PrivateData.Init();

        // With AlwaysRequireLogin, a cached session is dropped so the user goes through Login
        // again.
        if(AlwaysRequireLogin && ParseUser.CurrentUser != null)
            ParseUser.LogOutAsync();
        
        StartCoroutine(InitializeUserState());
    }

    protected virtual IEnumerator InitializeUserState()
    {
        yield return null; // wait for one frame so the Server script has a chance to initialize
        
        if (ParseUser.CurrentUser == null) // no user, create anon user
        {
            State = AccountState.NoAccount;
            PrivateData.Init();
            CreateAnonUser();
            Anonymous.Register();
        }
        else if (ParseUser.CurrentUser.IsAuthenticated == false) // user exists, but not logged in
        {
            State = AccountState.NeedLogin;
            PrivateData.Init();
            CreateAnonUser();
            Anonymous.Register();

            // Application logic should popup the login window and call Login(...)
        }
        else // user exists and is logged in, initialize the PrivateData object
        {
            State = AccountState.NotVerified;
            // Started as a separate coroutine and not awaited, so this one ends while verification
            // is still running.
            StartCoroutine(VerifyUser());
        }
    }
    protected virtual void CreateAnonUser()
    {
        Anonymous = new AnonUser();
        Anonymous.Init();
    }
    protected virtual void CreatePrivateData()
    {
        Debug.LogWarning("Private data being created in the base class. You won't have any custom user fields.");
        PrivateData = new PrivateUserData();
    }
    public abstract void ForceLogin();
    /// <summary>
    /// Order matters: ServerIDs are read for cache clearing before PrivateData is nulled, and Start
    /// then rebuilds PrivateData and restarts state initialization. PlayerPrefs.DeleteAll also
    /// erases the locally stored Username.
    /// </summary>
    public void Logout()
    {
        Server.Instance.ClearCacheForObject(PrivateData.ServerID);
        Server.Instance.ClearCacheForObject(PrivateData.PublicData.ServerID);
        State = AccountState.NoAccount;
        PrivateData = null;
        Start(); // creates a blank user

        PlayerPrefs.DeleteAll();
        ParseUser.LogOutAsync(); // safe to call even if not currently logged in
    }

    public void Login(string username, string password, Server.NetworkCallback callback)
    {
        StartCoroutine(DoLogin(username, password, callback));
    }
    private IEnumerator DoLogin(string username, string password, Server.NetworkCallback callback)
    {
        NewUser = false;
        var task = ParseUser.LogInAsync(username, password);
        while (task.IsCompleted == false)
            yield return null;
        
        // A canceled or faulted login reports (null, true) and leaves State unchanged.
        if (task.IsCanceled || task.IsFaulted)
        {
            if(callback != null)
                callback(null, true);
            yield break;
        }

        yield return StartCoroutine(VerifyUser());

        // True as the second argument means the login went through but VerifyUser did not reach
        // Verified.
        if(callback != null)
            callback(PrivateData, State != AccountState.Verified);
    }

    public void CreateAccount(string password, Server.NetworkCallback callback)
    {
        StartCoroutine(DoCreateAccount(password, callback));
    }
    private IEnumerator DoCreateAccount(string password, Server.NetworkCallback callback)
    {
        NewUser = true;
        // Username comes from PlayerPrefs through PrivateData, so it must be set before this is
        // called.
        if(PrivateData == null || string.IsNullOrEmpty(PrivateData.Username))
        {
            Debug.LogError("Programming error! Empty username/password isn't allowed!");
            callback(null, true);
            yield break;
        }

        var user = new ParseUser();
        user.Username = PrivateData.Username;
        user.Password= password;
        user.Email = PrivateData.Email;

        Task task = user.SignUpAsync();
        while (task.IsCompleted == false)
            yield return null;
        
        if (task.IsCanceled || task.IsFaulted)
        {
            // A canceled task has no Exception, so the empty AggregateException keeps the loop
            // from running on null.
            foreach (var e in (task.Exception ?? new AggregateException()).InnerExceptions)
            {
                if (e is ParseException)
                {
                    Debug.LogError((e as ParseException).Code.ToString() + " trying to create user " + PrivateData.Username);
                }
                else if (e != null)
                {
                    Debug.LogError(e.Message + " creating user " + PrivateData.Username);
                }
            }
            callback(null, true);
            yield break;
        }

        yield return StartCoroutine(VerifyUser());

        // Marking the data dirty and waiting until it is cleared holds the callback until the new
        // user's fields have been pushed.
        PrivateData.Dirty = true;
        while (PrivateData.Dirty)
            yield return null;

        // Flags the anonymous record as converted so it is saved with that mark.
        if(Anonymous != null)
        {
            Anonymous.ConvertedToUser = true;
            Anonymous.Dirty = true;
        }

        while (PrivateData.PublicData.AppObject.Dirty || PrivateData.PublicData.AppObject.Syncing)
            yield return null;

        callback(PrivateData, State != AccountState.Verified);
        SendVerificationCode();
    }

    /// <summary>
    /// Requires ParseUser.CurrentUser to be non-null, because its ObjectId becomes the PrivateData
    /// ServerID that Register uses.
    /// </summary>
    private IEnumerator VerifyUser()
    {
        PrivateData.ServerID = ParseUser.CurrentUser.ObjectId;
        State = AccountState.NotVerified;

        PrivateData.Register();
        while (PrivateData.Syncing)
            yield return null;
        
        if (PrivateData.Registered)
        {
            if (!PrivateData.PublicData.AppObject.Registered)
            {
                Debug.Log("PUBLIC DATA ISN'T REGISTERED!!");
                yield return null;
            }

            while (PrivateData.PublicData.AppObject.Syncing) // wait until public data is done updating the server
                yield return null;

            State = AccountState.Verified;

            // New accounts start LoginCount at 1; existing ones add 1 on each verified login.
            if (NewUser)
            {
                ParseUser.CurrentUser["LoginCount"] = 1;
                ParseUser.CurrentUser.SaveAsync();
            }
            else
            {
                ParseUser.CurrentUser.Increment("LoginCount");
                ParseUser.CurrentUser.SaveAsync();
            }

            ParsePush.SubscribeAsync(""); // Subscribe to our channel for update messages
        }
        else
        {
            // Registration failed, so the session is treated as needing login and an anonymous
            // user is made if none exists yet.
            State = AccountState.NeedLogin;
            if (Anonymous == null)
            {
                CreateAnonUser();
                Anonymous.Register();
            }
        }
    }
    public void SendVerificationCode()
    {
        var request = new VerificationRequest();
        request.Email = PrivateData.Email;

        request.Register();
    }



    public PrivateUserData PrivateData { get; set; }

    AccountState m_state = AccountState.Unknown;
    public AccountState State
    {
        get { 
            return m_state; 
        }
        set
        {
            // Repeated assignments of the same state raise no event; the handler gets the new
            // AccountState as its sender, not this component.
            if (m_state == value) return;            
            
            m_state = value;
            if (OnUserStatusChanged != null) 
                OnUserStatusChanged(m_state, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Factory hook that subclasses can override to return a derived public-data type; init false
    /// skips the Init call.
    /// </summary>
    public virtual PublicUserData InstantiatePublicData(bool init)
    {
        var data = new PublicUserData();
        if (init)
            data.Init();
        return data;
    }

    public bool LoggedIn
    {
        get
        {
            // NotVerified counts as logged in, so LoggedIn is true while VerifyUser is still
            // running.
            return m_state == AccountState.NotVerified || m_state == AccountState.Verified;
        }
    }
    public bool Verified
    {
        get
        {
            return m_state == AccountState.Verified;
        }
    }
}
