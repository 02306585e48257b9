/*
 * Declares a static refresh event; Toolbar subscribes to it and runs its Refresh when it fires.
 */
using UnityEngine;
using System;

public class ChatPushManager : MonoBehaviour 
{
    public static event EventHandler OnRefreshRequested;

}
