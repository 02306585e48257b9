using UnityEngine;
using UnityEngine.UI;
using System.Collections;

/// <summary>
/// Image preview that reports confirm or cancel through Result, then pops itself.
/// </summary>
public class ImageSender : UIState {

    public RawImage ImagePanel;
    public RectTransform UIPanel;

    protected override void OnUnsupressed()
    {
        base.OnUnsupressed();
        StartCoroutine(DelayedResize());
    }

    private IEnumerator DelayedResize()
    {
        // Waits about one frame at 30 fps, so the image is marked dirty after unsuppression.
        yield return new WaitForSeconds(0.033f);
        ImagePanel.SetAllDirty();
    }

    public void Tapped()
    {
    }

    public void BackButtonClicked()
    {
        // Result may be unset, and the screen pops either way.
        if (Result != null) Result(false, null);
        Manager.Pop();
    }


    private float m_refitImageTimer = 0.1f;
	// Update is called once per frame
	void Update () {
        // The refit timer is frozen while suppressed.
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
                    // When the 0.1 s timer runs out, the scroll snaps to bottom-left.
                    myScroll.normalizedPosition = Vector2.zero;
                }
            }
        }
	}

    public delegate void ResultCallback(bool result, Texture2D image);
    public ResultCallback Result
    {
        get; set;
    }

    public void ConfirmSend()
    {
        if (Result != null) Result(true, Image);
        Manager.Pop();
    }

    public Texture2D Image
    {
        get
        {
            // Yields null if the panel's texture is not a Texture2D.
            return ImagePanel.mainTexture as Texture2D;
        }
        set
        {
            //this is a terrible way to expand the text panel but it works.  ¯\_(ツ)_/¯
            m_refitImageTimer = 0.1f;
            ImagePanel.texture = value;
            // Sizes the panel to the texture's pixel dimensions.
            ImagePanel.SetNativeSize();
        }
    }
}
