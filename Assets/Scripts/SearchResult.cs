using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One city in the search results; tapping it picks it.
/// </summary>
public class SearchResult : MonoBehaviour
{
    public event EventHandler OnResultPicked;

    public Text NameText;

    private GPSData m_data;

    public GPSData Data
    {
        get { return m_data; }
        set
        {
            m_data = value;
            // value must not be null; the label shows its Name.
            NameText.text = value.Name;
        }
    }

    public void Clicked()
    {
        if (OnResultPicked != null)
        {
            // The picked GPSData is passed as sender; the event args carry nothing.
            OnResultPicked(m_data, EventArgs.Empty);
        }
    }
}
