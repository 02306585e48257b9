/*
 * Full-screen image state with two-finger pinch zoom. Setting Image shows the texture at native
 * size and, 0.1 seconds later, scrolls the attached ScrollRect to its origin; the same delay
 * restarts whenever the state is unsuppressed. Update does nothing while suppressed.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class ImageViewer : UIState {

    public RawImage ImagePanel;
    public RectTransform UIPanel;
    private bool m_zoomActive = false;
    private float m_zeroDistance = 0;
    private Vector3 m_startScale = Vector3.one;
    public event EventHandler OnViewerClosed;

    protected override void OnUnsupressed()
    {
        base.OnUnsupressed();
        //this is a terrible way to expand the text panel but it works.  ¯\_(ツ)_/¯
        m_refitImageTimer = 0.1f;
    }

    public void Tapped()
    {
        // A tap shows or hides the overlay UI panel.
        UIPanel.gameObject.SetActive(!UIPanel.gameObject.activeInHierarchy);
    }

    public void BackButtonClicked()
    {
        Manager.Pop();
        if (OnViewerClosed != null) OnViewerClosed(this, EventArgs.Empty);
    }

    private float m_refitImageTimer = 0.1f;
    // Update is called once per frame
    void Update()
    {
        if (Supressed) return;

        //this is a terrible way to expand the text panel but it works.  ¯\_(ツ)_/¯
        if (m_refitImageTimer > 0)
        {
            m_refitImageTimer -= Time.deltaTime;
            if (m_refitImageTimer <= 0)
            {
                ScrollRect myScroll = GetComponent<ScrollRect>();
                if (myScroll)
                {
                    myScroll.normalizedPosition = Vector2.zero;
                }
            }
        }




        if (Input.touchCount >= 2)
        {
            if (m_zoomActive)
            {
                Vector2 touch1 = Input.GetTouch(0).position;
                Vector2 touch2 = Input.GetTouch(1).position;

                float dist = Vector2.Distance(touch1, touch2);
                dist -= m_zeroDistance;
                // Scale grows by 0.0025 per pixel of finger spread beyond the starting distance:
                // going from 200 to 600 pixels adds 1, so a start scale of 1 becomes 2 on each
                // axis.
                dist *= 0.0025f;
                
                
                Vector3 newScale = m_startScale + new Vector3(dist, dist, dist);
                newScale = Vector3.Max(Vector3.one, newScale);
                // Max keeps every axis at least 1, and ClampMagnitude caps the vector's length at
                // 5, so a uniform scale tops out near 2.89 per axis.
                newScale = Vector3.ClampMagnitude(newScale, 5);


                ImagePanel.transform.localScale = newScale;
            }
            else
            {
                // The first frame with two touches only records the baseline distance and scale;
                // lifting a finger resets this so the next pinch starts fresh.
                m_zoomActive = true;
                Vector2 touch1 = Input.GetTouch(0).position;
                Vector2 touch2 = Input.GetTouch(1).position;
                m_zeroDistance = Vector2.Distance(touch1, touch2);
                m_startScale = ImagePanel.transform.localScale;
            }
        }
        else
        {
            m_zoomActive = false;
        }
    }

    public Texture2D Image
    {
        get
        {
            return ImagePanel.mainTexture as Texture2D;
        }
        set
        {
            //this is a terrible way to expand the text panel but it works.  ¯\_(ツ)_/¯
            m_refitImageTimer = 0.1f;
            ImagePanel.texture = value;
            ImagePanel.SetNativeSize();
        }
    }
}
