using UnityEngine;

/// <summary>
/// A text of the UI; puts itself into the Text beside it on Start.
/// </summary>
public class LocalizedString : MonoBehaviour
{
    public string Text = string.Empty;
    public bool SetOnStart = true;

    /// <summary>
    /// Writes the text only when SetOnStart is on and this object has a Text component.
    /// </summary>
    void Start()
    {
        UnityEngine.UI.Text field = GetComponent<UnityEngine.UI.Text>();
        if (SetOnStart && field)
        {
            field.text = Text;
        }
    }
}
