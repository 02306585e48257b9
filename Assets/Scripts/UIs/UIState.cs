/*
 * Represents one UI screen held on a UIManager stack and shows or hides it through the Supressed
 * property. Awake caches the optional CanvasGroup and Animator. Setting Supressed then fades the
 * object through an AlphaControl, or, lacking one, deactivates or destroys it. After that it
 * toggles input blocking, interactability and the animator's "Supressed" flag. The helpers pop the
 * manager's stack, either at once or after a delay.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// Handles a specific UI state.
/// </summary>
public class UIState : MonoBehaviour
{
    #region Properties
    public UIManager Manager { get; set; }
    public bool IsLoading { get; set; }
    #endregion Properties

    // Canvas group used to block interactions to the menu when not visible
    protected CanvasGroup m_canvasGroup;
    // Animator if we have one
    protected Animator m_animation;

    // Helper to destroy a UI when not referenced anymore in the stack and supressed
    public bool HideWhenSupressed = true;
    public bool DestroyWhenUnreferenced = true;

    /// <summary>
    /// Starts true, so a state counts as supressed until Supressed is first set to false.
    /// </summary>
    protected bool m_supressed = true;

    #region Unity API
    /// <summary>
    /// Called when the script is loaded and before Start
    /// </summary>
    protected virtual void Awake()
    {
        m_canvasGroup = GetComponent<CanvasGroup>();
        m_animation = GetComponent<Animator>();
    }
    #endregion Unity API

    #region Class Methods
    protected virtual void OnSupression()
    {
        // Disable using the UI
        if (m_canvasGroup)
        {
            m_canvasGroup.blocksRaycasts = false;
            m_canvasGroup.interactable = false;
        }

        if (m_animation)
        {
            m_animation.SetBool("Supressed", true);
        }
    }

    protected virtual void OnUnsupressed()
    {
        if (m_canvasGroup)
        {
            m_canvasGroup.blocksRaycasts = true;
            m_canvasGroup.interactable = true;
        }

        if (m_animation)
        {
            m_animation.SetBool("Supressed", false);
        }
    }

    public bool Supressed
    {
        get
        {
            return m_supressed;
        }
        set
        {
            m_supressed = value;

            // Show/Hide the UI
            if (HideWhenSupressed)
            {
                AlphaControl alphaControl = gameObject.GetComponent<AlphaControl>();
                if (alphaControl)
                {
                    // Fade-out destroys the object only when destruction is enabled and the
                    // manager no longer holds this state on its stack; Manager must already be
                    // assigned here.
                    alphaControl.DestroyOnFadeOut = DestroyWhenUnreferenced && !Manager.IsOnStack(this);

                    if (m_supressed)
                    {
                        alphaControl.FadeOut();
                    }
                    else
                    {
                        alphaControl.FadeIn();
                    }
                }
                else
                {
                    Debug.LogError(gameObject.name + " has no alpha control!");

                    // Without an AlphaControl, an unreferenced supressed state is destroyed at
                    // once; otherwise the GameObject is simply deactivated or reactivated.
                    if (m_supressed
                        && Manager != null
                        && DestroyWhenUnreferenced
                        && !Manager.IsOnStack(this))
                    {
                        Destroy(gameObject);
                    }
                    else
                    {
                        gameObject.SetActive(!m_supressed);
                    }
                }
            }

            // These callbacks run even when HideWhenSupressed is false, so input and animation
            // still follow the flag.
            if (m_supressed)
                OnSupression();
            else
                OnUnsupressed();
        }
    }
    #endregion Class Methods

    #region Helpers
    /// <summary>
    /// Must be run through StartCoroutine; WaitForSeconds uses scaled time, so a zero timeScale
    /// delays the pop indefinitely.
    /// </summary>
    public IEnumerator CloseInSeconds(float time)
    {
        yield return new WaitForSeconds(time);

        Manager.Pop();
    }

    public void PopFromStack()
    {
        Manager.Pop();
    }
    #endregion Helpers
}
