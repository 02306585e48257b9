/*
 * Scrolls a vertical ScrollRect by a fixed step each frame until a target RectTransform sits at a
 * requested normalized height within this rect.
 */
using UnityEngine;
using UnityEngine.UI;

public class SmoothScroller : MonoBehaviour {
    private ScrollRect m_scrollRect;
    private RectTransform m_destination;
    private float m_position;

	// Use this for initialization
	void Start () {
        m_scrollRect = GetComponent<ScrollRect>();
	}

    public void ScrollToRect(RectTransform rect, float screenPosition)
    {
        m_destination = rect;
        m_position = screenPosition;
    }

    public float Speed = 0.05f;
	// Update is called once per frame
	void Update () {
        if (m_destination == null) return;
        // Target's vertical position as 0 to 1 within this rect; e.g. target at 0.8, requested 0.5
        // and Speed 0.05: the scroll position rises by 0.05 per frame, and tracking stops once the
        // two differ by less than 0.05.
        float position = Rect.PointToNormalized((transform as RectTransform).rect, transform.InverseTransformPoint(m_destination.position)).y;
        
        if (position > m_position)
        {
            m_scrollRect.verticalNormalizedPosition += Speed;
        }
        else if (position < m_position)
        {
            m_scrollRect.verticalNormalizedPosition -= Speed;
        }

        if (Mathf.Abs(position - m_position) < Speed)
        {
            m_destination = null;
        }
	}
}
