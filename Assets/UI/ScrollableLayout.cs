/*
 * Each frame, gathers child Canvas components and totals their widths in Horizontal mode or their
 * heights in the other modes; Width and Height report this canvas's pixel rect.
 */
using UnityEngine;

[RequireComponent(typeof(Canvas))]
public class ScrollableLayout : MonoBehaviour {

    public enum FlowModes
    {
        Vertical,
        Horizontal,
        TwoByTwoVertical
    }

    public FlowModes FlowStyle;
    private Canvas myCanvas;

	// Use this for initialization
	void Start () {
        // Width and Height read this cached canvas, so they are only usable after Start.
        myCanvas = GetComponent<Canvas>();
	}

    private float m_scrollPos = 0;
    Canvas[] children = new Canvas[0];

	// Update is called once per frame
	void Update () 
    {
        // GetComponentsInChildren also returns this object's own canvas, hence the skip below.
        children = GetComponentsInChildren<Canvas>();

        float totalSize = 0;

        foreach (Canvas kid in children)
        {
            if (kid == myCanvas) continue;

            RectTransform rect = kid.GetComponent<RectTransform>();

            if (FlowStyle == FlowModes.Horizontal)
            {
                totalSize += rect.rect.width;
            }
            else
            {
                totalSize += rect.rect.height;
            }
        }
	}

    public float Width
    {
        get
        {
            return myCanvas.pixelRect.width;
        }
    }

    public float Height
    {
        get
        {
            return myCanvas.pixelRect.height;
        }
    }
}
