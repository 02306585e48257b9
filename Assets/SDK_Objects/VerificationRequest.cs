/*
 * Exposes an Email string through Get and Set under the "Email" key, passing an empty string as
 * Get's default.
 */
using UnityEngine;

public class VerificationRequest : SyncObject 
{
    public string Email
    {
        get
        {
            return (string)Get("Email", string.Empty);
        }
        set
        {
            Set("Email", value);
        }

    }
}
