/*
 * Once, one frame after Start, raises the grid's fixed column count to as many cells as fit across
 * the screen width.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

public class AutoGridManager : MonoBehaviour {

    [Tooltip("Items will shrink/expand to meet the minimum")]
    public int MinItemsPerRow = 3;

    [Tooltip("0 means no maximum, otherwise spacing will pad the items")]
    public int MaxItemsPerRow;

    private GridLayoutGroup m_grid;

    private int desiredPadding = 1;
    private float desiredWidth = 10;

	void Start () {
        StartCoroutine(DelayedStart());
	}

    private IEnumerator DelayedStart()
    {
        yield return null;
        m_grid = GetComponent<GridLayoutGroup>();
        if (m_grid == null)
        {
            Debug.LogError("AutoGridManager couldn't find an attached grid layout group!");
            this.enabled = false;
        }
        else
        {
            float cellWidth = m_grid.cellSize.x + m_grid.spacing.x;
            float padding = m_grid.padding.left + m_grid.padding.right;

            // Recounts only if at least one more column than now would fit; e.g. cell 100, spacing
            // 10, padding 20 and Screen.width 1000 give 1000/110 = 9 columns, and since 20 + 9*110
            // = 1010 exceeds 1000 the count drops to 8.
            if (Screen.width > padding + (cellWidth * (m_grid.constraintCount + 1)))
            {
                float width = m_grid.cellSize.x;
                width += m_grid.spacing.x;

                m_grid.constraintCount = Screen.width / (int)(width);

                float mult = m_grid.constraintCount;
                if (padding + (mult * cellWidth) > Screen.width)
                {
                    m_grid.constraintCount--;
                }
            }
        }
    }
}
