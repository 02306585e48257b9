// Stand-in for the Android Native / iOS Native popups: a shown popup stays open until the host or a test answers it.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum AndroidDialogResult
{
    YES,
    NO,
    REMIND
}

public enum IOSDialogResult
{
    YES,
    NO,
    REMIND
}

// Stand-in only: the shared part of the Android popups.
public abstract class AndroidPopUp<T> where T : AndroidPopUp<T>
{
    public static readonly List<T> Open = new List<T>();

    public static T Last { get; private set; }

    public string Title { get; private set; }
    public string Message { get; private set; }

    public event Action<AndroidDialogResult> OnComplete;

    protected AndroidPopUp(string title, string message, string buttons)
    {
        Title = title;
        Message = message;
        Open.Add((T)this);
        Last = (T)this;
        Debug.Log(typeof(T).Name + ": " + title + " | " + message + " [" + buttons + "]");
    }

    // Stand-in only: answers the popup and closes it.
    public void Answer(AndroidDialogResult result)
    {
        Open.Remove((T)this);
        OnComplete?.Invoke(result);
    }
}

public class AndroidDialog : AndroidPopUp<AndroidDialog>
{
    private AndroidDialog(string title, string message, string buttons) : base(title, message, buttons)
    {
    }

    public static AndroidDialog Create(string title, string message)
    {
        return Create(title, message, "Yes", "No");
    }

    public static AndroidDialog Create(string title, string message, string yes, string no)
    {
        return new AndroidDialog(title, message, yes + " / " + no);
    }
}

public class AndroidMessage : AndroidPopUp<AndroidMessage>
{
    private AndroidMessage(string title, string message) : base(title, message, "Ok")
    {
    }

    public static AndroidMessage Create(string title, string message)
    {
        return new AndroidMessage(title, message);
    }
}

public class AndroidRateUsPopUp : AndroidPopUp<AndroidRateUsPopUp>
{
    private AndroidRateUsPopUp(string title, string message, string url) : base(title, message, "Rate / Remind / No: " + url)
    {
    }

    /// <summary>
    /// Answering YES here opens no link, because the url is only logged; in the real plug-in the
    /// rate button opens it.
    /// </summary>
    public static AndroidRateUsPopUp Create(string title, string message, string url)
    {
        return new AndroidRateUsPopUp(title, message, url);
    }
}

public static class AndroidSocialGate
{
    // Stand-in only: the last share asked for.
    public static (string Caption, string Message, string Subject) LastShare { get; private set; }

    /// <summary>
    /// Nothing is shared here, because the request is only stored and logged; the real call opens
    /// Android's share chooser.
    /// </summary>
    public static void StartShareIntent(string caption, string message, string subject = "")
    {
        LastShare = (caption, message, subject);
        Debug.Log("Share: " + caption + " | " + message + " | " + subject);
    }
}

namespace MobileNativePopups
{
    internal static class Placeholder
    {
    }
}
