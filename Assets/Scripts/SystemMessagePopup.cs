using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// An in-app message, with a link to open when it has one.
/// </summary>
public class SystemMessagePopup : UIState
{
    public event EventHandler OnClosed;

    public Text MessageText;
    public Button LinkButton;

    private string m_link = string.Empty;

    public void SetText(string message)
    {
        MessageText.text = message;
        // This hides the button; m_link keeps any earlier link, and it is unused while hidden.
        LinkButton.gameObject.SetActive(false);
    }

    public void SetTextAndLink(string message, string link)
    {
        MessageText.text = message;
        m_link = link;
        LinkButton.gameObject.SetActive(true);
    }

    public void LinkClicked()
    {
        Application.OpenURL(m_link);
    }

    public void CloseClicked()
    {
        // The popup is popped before OnClosed fires, so handlers see the state below and may push
        // a new one.
        Manager.Pop();
        if (OnClosed != null)
        {
            OnClosed(this, EventArgs.Empty);
        }
    }
}
