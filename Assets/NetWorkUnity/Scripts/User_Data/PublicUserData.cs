/*
 * Public user record synced under class PublicUserData; Init only logs, and Banned is a read-only
 * flag defaulting to false.
 */
using UnityEngine;
using Parse;

public class PublicUserData : SyncObject
{
    public PublicUserData()
    { }
    public override string ServerClassName
    {
        get { return "PublicUserData"; }
    }
    public virtual void Init()
    {
        Debug.Log("Public init called");
    }
    public bool Banned
    {
        get
        {
            return (bool)Get("Banned", false);
        }
    }
}
