/*
 * Grows a grid layout along one axis so its rect fits all child cells, keeping a scroll area the
 * right size as items are added. Start caches the cell size along that axis; Update recomputes the
 * size when the child count changes. Padding is given in canvas units and scaled to pixels.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(GridLayoutGroup))]
public class AutoExpander : MonoBehaviour
{
		public bool ExpandHorizontally;

		public float Padding;

		private GridLayoutGroup m_grid;
		private float size;

		int m_lastCount = 0;

		// Use this for initialization
		void Start()
		{
				m_grid = GetComponent<GridLayoutGroup>();

				if (ExpandHorizontally)
				{
						size = m_grid.cellSize.x;
				}
				else
				{
						size = m_grid.cellSize.y;
				}
		}
	
		// Update is called once per frame
		void Update()
		{
				if (m_grid == null)
				{
						return;
				}

				if (transform.childCount != m_lastCount)
				{
						var count = transform.childCount;

						// Rounding-up division gives the number of grid lines: 7 children with a
						// constraint of 3 gives (7 + 2) / 3 = 3.
						var iter = (count + m_grid.constraintCount - 1) / m_grid.constraintCount;

						// With cell 100, padding 20 at scale 1 and spacing 10, three lines give
						// 300 + 20 + 30 = 350.
						var toSize = size * iter;

						toSize += Padding * GetComponentInParent<Canvas>().scaleFactor;

						if (ExpandHorizontally)
						{
								toSize += iter * m_grid.spacing.x;
								(m_grid.transform as RectTransform).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, toSize);
						}
						else
						{
								toSize += iter * m_grid.spacing.y;
								(m_grid.transform as RectTransform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, toSize);
						}
				}
		}
}
