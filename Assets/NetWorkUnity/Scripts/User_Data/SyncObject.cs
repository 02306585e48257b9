using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Data kept in sync with one server object through Server: values by key, and the flags Server reads.
/// </summary>
public class SyncObject
{
    private bool m_dirty = false;

    public Dictionary<string, object> SyncData { get; private set; }
    public string ServerID { get; set; }
    public bool Registered { get; set; }
    public bool Syncing { get; set; }
    public bool FastSync { get; set; }

    public SyncObject()
    {
        SyncData = new Dictionary<string, object>();
        ServerID = string.Empty;
    }

    public static T Create<T>() where T : SyncObject, new()
    {
        return new T();
    }

    public static T Create<T>(string id) where T : SyncObject, new()
    {
        T obj = new T();
        obj.ServerID = id;
        return obj;
    }

    public virtual string ServerClassName
    {
        // The server class defaults to the C# type name; for example, AnonUser objects are stored
        // as AnonUser.
        get { return GetType().Name; }
    }

    // A referenced object that got its server row through its owner's sync joins the sync list once it's dirty
    public bool Dirty
    {
        get { return m_dirty; }
        set
        {
            m_dirty = value;
            if (value && !Registered && ServerID != string.Empty && Server.Instance != null)
            {
                Register();
            }
        }
    }

    public object Get(string key, object defaultValue = null)
    {
        object val;
        return SyncData.TryGetValue(key, out val) ? val : defaultValue;
    }

    public T Get<T>(string key, object defaultValue)
    {
        object val = Get(key);
        if (val is T)
        {
            return (T)val;
        }
        // Stored numbers convert to the asked type; for example, a long 3 reads as int 3. A long
        // outside int range throws OverflowException. String values never convert and give the
        // default.
        if (val is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(T)) && !(val is string))
        {
            return (T)Convert.ChangeType(val, typeof(T));
        }
        // Throws if defaultValue is not a T, such as null for an int.
        return (T)defaultValue;
    }

    public void Set(string key, object value)
    {
        SyncData[key] = value;
    }

    public void Set<T>(string key, T value)
    {
        SyncData[key] = value;
    }

    public virtual void Register()
    {
        Register(null);
    }

    public virtual void Register(Server.NetworkCallback cb)
    {
        // Registered and Syncing are only set on the first call, but every call goes to Server.
        if (!Registered)
        {
            Registered = true;
            Syncing = true;
        }
        Server.Instance.RegisterObject(this, cb);
    }

    public virtual void RefreshDataFromServer(Server.NetworkCallback callback)
    {
        Server.Instance.RefreshFromServer(this, callback);
    }

    public virtual void NotifyRegistrationComplete(SyncObject obj, bool failed)
    {
        // A failure clears Registered, so a later Dirty = true or Register tries again.
        Registered = !failed;
        Syncing = false;
    }
}
