public class UserFeedback : SyncObject
{
    /// <summary>
    /// Stored under the "Feedback" key; an unset value reads as an empty string.
    /// </summary>
    public string Feedback { get { return Get<string>("Feedback", string.Empty); } set { Set("Feedback", value); } }
}
