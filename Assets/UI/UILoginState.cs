/*
 * Login screen state that checks the username field as an email, then logs in, creates an account
 * or requests a password reset through the cloud user or Parse. Each outcome clears IsLoading and
 * writes a message to ErrorField, darkening its backdrop to half-opaque black. A successful login
 * pops this state off the stack; a successful account creation leaves it in place.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System.Threading.Tasks;
using Parse;

public class UILoginState : UIState
{
    public Text UsernameField;
    public InputField PasswordField;

    public Text ErrorField;
    public Image TextBackgroundPanel;

    public Toggle IsOfAgeToggle;

    public LocalizedString MissingInfoText;
    public LocalizedString LoginFailedText;
    public LocalizedString CreationFailedText;
    public LocalizedString InvalidEmailText;
    public void OnLoginClicked()
    {
        ErrorField.text = string.Empty;

        // Needs a non-empty password and a plausible email; the username is lower-cased before
        // sending, and IsLoading stays set until LoginFinished runs.
        if (PasswordField.text.Length > 0 && IsEmailValid())
        {
            CloudUser.InstanceSDK.Login(UsernameField.text.ToLower(), PasswordField.text, LoginFinished);
            IsLoading = true;
        }
        else
        {
            // Missing input takes priority over the invalid-email message.
            if (UsernameField.text.Length == 0 || PasswordField.text.Length == 0)
            {
                ErrorField.text = MissingInfoText.Text;
                // Half-opaque black makes the error text's backdrop visible.
                TextBackgroundPanel.color = new Color(0, 0, 0, .5f);
            }
            else
            {
                ErrorField.text = "Please use a valid email address.";
                TextBackgroundPanel.color = new Color(0, 0, 0, .5f);
            }
        }
    }

    public void OnCreateClicked()
    {
        NativeEditBox currentBox = PasswordField.GetComponent<NativeEditBox>();
        if (currentBox) currentBox.HideKeyboard();

        ErrorField.text = string.Empty;

        // Creation also requires the age toggle; the lower-cased username is stored as both
        // username and email before the account request.
        if (IsEmailValid() && PasswordField.text.Length > 0 && IsOfAgeToggle.isOn)
        {
            IsLoading = true;
            CloudUser.InstanceSDK.PrivateData.Username = UsernameField.text.ToLower();
            CloudUser.InstanceSDK.PrivateData.Email = UsernameField.text.ToLower();
            CloudUser.InstanceSDK.CreateAccount(PasswordField.text, AccountCreationFinished);
        }
        else
        {
            // Error order: an unchecked age box first, then missing fields, then a bad email.
            if (!IsOfAgeToggle.isOn)
            {
                ErrorField.text = "Please verify your age.";
                TextBackgroundPanel.color = new Color(0, 0, 0, .5f);
            }
            else
            if (UsernameField.text.Length == 0 || PasswordField.text.Length == 0)
            {
                ErrorField.text = MissingInfoText.Text;
                TextBackgroundPanel.color = new Color(0, 0, 0, .5f);
            }
            else
            {
                ErrorField.text = "Please use a valid email address.";
                TextBackgroundPanel.color = new Color(0, 0, 0, .5f);
            }
        }
    }

    public virtual void LoginWithFacebook()
    {

    }

    void LoginFinished(SyncObject appObj, bool failed)
    {
        IsLoading = false;
        if (failed)
        {
            ErrorField.text = LoginFailedText.Text;
            TextBackgroundPanel.color = new Color(0, 0, 0, .5f);
        }
        else
        {
            PopFromStack();
        }
    }

    protected void AccountCreationFinished(SyncObject appObj, bool failed)
    {
        IsLoading = false;
        // Only failure is handled here; on success the state stays on the stack.
        if (failed)
        {
            ErrorField.text = CreationFailedText.Text;
            TextBackgroundPanel.color = new Color(0, 0, 0, .5f);
        }
    }

    protected bool IsEmailValid()
    {
        if (UsernameField.text.Length == 0)
        {
            return false;
        }
        if (!UsernameField.text.Contains("@") || !UsernameField.text.Contains("."))
        {
            return false;
        }
        if (UsernameField.text.IndexOf('@') == 0)
        {
            return false;
        }
        if (UsernameField.text.LastIndexOf('.') == (UsernameField.text.Length - 1))
        {
            return false;
        }
        return true;
    }

    public void SendForgotPasswordEmail()
    {
        if (IsEmailValid())
        {
            StartCoroutine(ResetPassword());
        }
        else
        {
            ErrorField.text = InvalidEmailText.Text;
            TextBackgroundPanel.color = new Color(0, 0, 0, .5f);
        }
    }



    IEnumerator ResetPassword()
    {
        // Polls the Parse task once per frame inside a coroutine so the UI keeps running; a
        // cancelled or faulted task is reported as an unknown account, and its flattened exception
        // is logged.
        Task task = ParseUser.RequestPasswordResetAsync(UsernameField.text.ToLower());
        IsLoading = true;
        while (!task.IsCompleted)
            yield return null;
        IsLoading = false;
        if (task.IsCanceled || task.IsFaulted)
        {
            ErrorField.text = "We couldn't find an account with that email, is there a typo?";
            TextBackgroundPanel.color = new Color(0, 0, 0, .5f);
            if (task.Exception != null)
                Debug.LogError(task.Exception.Flatten().ToString());
        }
        else
        {
            ErrorField.text = "Password reset email sent successfully! Please check your inbox.";
            TextBackgroundPanel.color = new Color(0, 0, 0, .5f);
        }
    }

    public virtual void TermsClicked()
    {

    }
}
