/*
 * On the first Start for a given UniqueID, simulates a click on the attached button and records
 * the ID in PlayerPrefs; on later runs it can hide itself instead.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class HitHelpButtonFirstTime : MonoBehaviour {

    public bool DisableIfSeen = false;
    public string UniqueID = string.Empty;
    // Use this for initialization
	void Start () 
    {
        if (PlayerPrefs.HasKey(UniqueID) == false)
        {
            Button myButton = GetComponent<Button>();
            if (myButton)
            {
                myButton.OnPointerClick(new PointerEventData(EventSystem.current));
            }
            else
            {
                Debug.LogError("HitHelpButtonFirstTime must be used with a button!", gameObject);
            }
            // Marks the ID as seen even when no button was found, so the click is not tried again.
            PlayerPrefs.SetInt(UniqueID, 1);
        }
        else
        {
            if (DisableIfSeen)
            {
                gameObject.SetActive(false);
            }
        }
	}
}
