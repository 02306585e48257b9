/*
 * Fades a CanvasGroup's alpha in or out over FadeTime seconds, then sets whether the group accepts
 * input, and can destroy the object after a fade out.
 */
using UnityEngine;
using System.Collections;

[RequireComponent(typeof(CanvasGroup))]
public class AlphaControl : MonoBehaviour {

    private CanvasGroup m_group;
	// Use this for initialization
	void Start () 
    {
        m_group = GetComponent<CanvasGroup>();
	}

    public float FadeTime = 0.5f;

    public bool DestroyOnFadeOut = false;
    private bool m_fadeIn = true;
    public void FadeOut()
    {
        m_fadeIn = false;
        // Stops any fade still running so two coroutines never fight over alpha; the new fade
        // restarts from fully transparent or fully opaque rather than from the current alpha.
        StopAllCoroutines();
        StartCoroutine(DoFade());
    }

    public void FadeIn()
    {
        m_fadeIn = true;
        StopAllCoroutines();
        StartCoroutine(DoFade());
    }

    IEnumerator DoFade()
    {

        if (m_group == null)
        {
            yield break;
        }
        float t = 0;
        while (t <= 1)
        {
            if (m_fadeIn)
            {
                m_group.alpha = t;
            }
            else
            {
                m_group.alpha = 1 - t;
            }
            // Advances t by this frame's share of FadeTime: with FadeTime 0.5 and a 0.02 s frame,
            // t grows by 0.04 per frame, so the fade takes about 25 frames.
            t += Time.deltaTime * 1 / FadeTime;
            yield return null;
        }
        if (m_fadeIn)
        {
            m_group.alpha = 1;
        }
        else
        {
            m_group.alpha = 0;
        }
        m_group.interactable = m_fadeIn;
        m_group.blocksRaycasts = m_fadeIn;

        if (!m_fadeIn && DestroyOnFadeOut)
        {
            DestroyObject(gameObject);
        }
    }
}
