// Stand-in for the Android Native / iOS Native cameras: the "picked" image is the PNG file named in NextImagePath.
using System;
using System.IO;
using UnityEngine;

public class SA_Singleton<T> where T : class, new()
{
    private static T m_instance;

    public static T instance
    {
        get { return m_instance ??= new T(); }
    }
}

public class ISN_Singleton<T> where T : class, new()
{
    private static T m_instance;

    public static T instance
    {
        get { return m_instance ??= new T(); }
    }
}

// Stand-in only: reads the image file a camera hands back.
public abstract class ImagePicker
{
    // Stand-in only: the PNG file the next pick returns; none or missing means the pick fails.
    public string NextImagePath { get; set; }

    protected Texture2D Pick()
    {
        if (string.IsNullOrEmpty(NextImagePath) || !File.Exists(NextImagePath))
        {
            return null;
        }
        Texture2D image = new Texture2D(2, 2);
        return image.LoadImage(File.ReadAllBytes(NextImagePath)) ? image : null;
    }
}

public class AndroidImagePickResult
{
    public AndroidImagePickResult(Texture2D picked)
    {
        image = picked;
    }

    public bool IsSucceeded
    {
        get { return image != null; }
    }

    public Texture2D image { get; private set; }
}

public class IOSImagePickResult
{
    public IOSImagePickResult(Texture2D picked)
    {
        image = picked;
    }

    public bool IsSucceeded
    {
        get { return image != null; }
    }

    public Texture2D image { get; private set; }
}

public class AndroidCamera : ImagePicker
{
    public static AndroidCamera instance
    {
        get { return SA_Singleton<AndroidCamera>.instance; }
    }

    public event Action<AndroidImagePickResult> OnImagePicked;

    public void GetImageFromCamera()
    {
        OnImagePicked?.Invoke(new AndroidImagePickResult(Pick()));
    }

    public void GetImageFromGallery()
    {
        OnImagePicked?.Invoke(new AndroidImagePickResult(Pick()));
    }
}

public class IOSCamera : ImagePicker
{
    public event Action<IOSImagePickResult> OnImagePicked;

    public void GetImageFromCamera()
    {
        OnImagePicked?.Invoke(new IOSImagePickResult(Pick()));
    }

    public void GetImageFromAlbum()
    {
        OnImagePicked?.Invoke(new IOSImagePickResult(Pick()));
    }
}
