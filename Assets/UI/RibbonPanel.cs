using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A thumbnail in a ribbon; tapping it hands on the object it shows.
/// </summary>
public class RibbonPanel : MonoBehaviour
{
    public event EventHandler OnClicked;

    public RawImage Image;

    public object ReferencedObject { get; set; }

    public void SetImage(Texture2D texture)
    {
        Image.texture = texture;
    }

    public void Clicked()
    {
        if (OnClicked != null)
        {
            OnClicked(ReferencedObject, EventArgs.Empty);
        }
    }
}
