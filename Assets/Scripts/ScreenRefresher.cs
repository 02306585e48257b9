using UnityEngine;

/// <summary>
/// Shows its indicator while the grid it sits on is refreshing.
/// </summary>
public class ScreenRefresher : MonoBehaviour
{
    public GameObject RefreshIndicator;

    /// <summary>
    /// SearchGrid.IsRefreshing calls this when each refresh starts and finishes.
    /// </summary>
    public void SetRefresh(bool refreshing)
    {
        RefreshIndicator.SetActive(refreshing);
    }
}
