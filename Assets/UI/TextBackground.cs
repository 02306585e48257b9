/*
 * Shows this group at full alpha while the child Text holds any text, and sets alpha to 0 while it
 * is empty, checked every frame.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasGroup))]
public class TextBackground : MonoBehaviour {

    private Text m_text;
    private CanvasGroup m_group;
	void Start () {
        m_text = GetComponentInChildren<Text>();
        if (m_text == null)
        {
            Debug.LogError("Unable to find UI.Text component in parent! TextBackground won't work!", gameObject);
        }
        m_group = GetComponent<CanvasGroup>();
	}
	
	// Update is called once per frame
	void Update () {
        // If Start found no Text, the group is left as it is.
        if (m_text == null) return;
        bool hasText = m_text.text != string.Empty;
        m_group.alpha = hasText ? 1 : 0;
	}
}
