public class VerificationCheck : SyncObject
{
    /// <summary>
    /// Stored under the "VerificationCode" key; an unset value reads as 0.
    /// </summary>
    public int VerificationCode { get { return Get<int>("VerificationCode", 0); } set { Set("VerificationCode", value); } }
}
