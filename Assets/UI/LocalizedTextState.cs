/*
 * Shows one of several localized strings on the attached Text, cross-fading out and back in when
 * the state changes, or swapping instantly when FadeTime is zero.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class LocalizedTextState : MonoBehaviour
{
    public LocalizedString[] States;
    /// <summary>
    /// Set by ChangeState so that Start, if it runs later, does not overwrite the chosen text with
    /// the first string.
    /// </summary>
    private bool m_stateChanged = false;
    public float FadeTime = 0.1f;
	
    void Start()
    {
        if (States.Length == 0)
        {
            Debug.LogError("Localized Text State doesn't have any strings!", gameObject);
            return;
        }

        if (!m_stateChanged)
        {
            Text textField = GetComponent<Text>();
            if (textField)
            {
                textField.text = States[0].Text;
            }
        }
    }

    public void ChangeState(int newState)
    {
        m_stateChanged = true;
        if (FadeTime == 0)
        {
            Text myLabel = GetComponent<Text>();
            myLabel.text = States[newState].Text;
            return;
        }

        StartCoroutine(DoTransition(newState));
    }

    private IEnumerator DoTransition(int newState)
    {
        Text myLabel = GetComponent<Text>();
        myLabel.CrossFadeAlpha(0, FadeTime, false);
        // Waits slightly longer than the fade-out so the text swaps only once it is invisible.
        yield return new WaitForSeconds(FadeTime + 0.05f);

        myLabel.text = States[newState].Text;
        myLabel.CrossFadeAlpha(1, FadeTime, false);
    }
}
