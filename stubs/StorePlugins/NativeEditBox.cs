// Stand-in for the NativeEditBox plug-in: no native keyboard; the text goes to the InputField beside it.
using UnityEngine;
using UnityEngine.UI;

public class NativeEditBox : MonoBehaviour
{
    // Stand-in only: the text last set.
    public string Text { get; private set; }

    public void HideKeyboard()
    {
    }

    public void SetTextNative(string text)
    {
        Text = text;
        InputField field = GetComponent<InputField>();
        if (field)
        {
            field.text = text;
        }
    }
}
