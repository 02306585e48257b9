using UnityEngine;

/// <summary>
/// The menu of account settings and feedback.
/// </summary>
public class SettingsMenu : UIState
{
    public EditAccountWindow EditAccountPrefab;
    public FeedbackScreen FeedbackPrefab;

    /// <summary>
    /// Each button pushes its own prefab through Manager.
    /// </summary>
    public void EditAccountClicked()
    {
        Manager.Push(EditAccountPrefab);
    }

    public void FeedbackClicked()
    {
        Manager.Push(FeedbackPrefab);
    }
}
