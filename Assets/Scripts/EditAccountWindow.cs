using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using Parse;

public class EditAccountWindow : UIState {
	public InputField 				EmailField;
	public Text						PasswordField;
	public Text						VerificationField;
	public Text						VerifyMessage;
	public Button					VerifyButton;
	public Button 					ResendButton;
	public Button					SaveButton;
	public Button 					DeleteButton;
	public InputField				DeleteReason;

	private bool					m_needsSave = false;
	private bool					m_deleteConfirmed = false;

	public bool VerifyOnly { get; set; }

	protected override void OnUnsupressed( )
	{
		base.OnUnsupressed( );
		EmailField.text = User.Instance.UserData.Email;

		var fld = EmailField.GetComponent<NativeEditBox>( );
		if ( fld ) {
			fld.SetTextNative( User.Instance.UserData.Email );
		}

		if ( User.Instance.UserData.Verified ) {
			VerificationField.transform.parent.gameObject.SetActive( false );
			ResendButton.gameObject.SetActive( false );
			VerifyMessage.text = string.Empty;
		}
		if ( VerifyOnly ) {
			DisableEmailPassword( );
		}
	}

	public void DisableEmailPassword( )
	{
		VerifyOnly = true;
		EmailField.gameObject.SetActive( false );
		PasswordField.transform.parent.gameObject.SetActive( false );
		SaveButton.gameObject.SetActive( false );
		DeleteButton.gameObject.SetActive( false );
	}

	public void ReSendVerifyEmail( )
	{
		if ( EmailField.text == string.Empty || EmailField.text == User.Instance.PrivateData.Email ) {
			StartCoroutine( DisableResendTemporarily( ) );
			User.Instance.SendVerificationCode( );
		} else {
			StartCoroutine( WaitForUserSave( ) );
		}
	}

	IEnumerator DisableResendTemporarily( )
	{
		ResendButton.interactable = false;
		yield return new WaitForSeconds( 30.0f );
		ResendButton.interactable = true;
	}

	IEnumerator WaitForUserSave( )
	{
		Save( );
		if ( !User.Instance.PrivateData.Dirty )
			yield break;
		while ( User.Instance.PrivateData.Dirty || User.Instance.PrivateData.Syncing )
			yield return null;
		User.Instance.SendVerificationCode( );
	}

	public void Save( )
	{
		if ( VerificationField.text.Length > 0 ) {
			// we need to validate after we save
			m_needsSave = true;
			Validate( );
			return;
		}
		if ( EmailField.text != User.Instance.UserData.Email ) {
			if ( EmailField.text.Contains("@") && EmailField.text.Contains(".") ) { 
				User.Instance.UserData.Email = EmailField.text;
				User.Instance.PrivateData.Set( "username", EmailField.text );
				User.Instance.PrivateData.Dirty = true;
				ParseUser.CurrentUser.Username = EmailField.text;
			} else {
				VerifyMessage.text = "Your new email address isn't valid.";
				VerifyMessage.color = Color.red;
				return;
			}
		}

		if ( PasswordField.text.Length >= 6 ) {
			Debug.LogError( "PASSWORD CHANGED" );
			ParseUser.CurrentUser[ "password" ] = PasswordField.text;
		} else if ( PasswordField.text.Length > 0 ) {
			VerifyMessage.text = "Your new password must be at least 6 characters.";
			VerifyMessage.color = Color.red;
			return;
		}

		StartCoroutine( DoSave( ) );
	}

	IEnumerator DoSave( )
	{
		var task = ParseUser.CurrentUser.SaveAsync( );
		base.IsLoading = true;
		while ( !task.IsCompleted )
			yield return null;
		base.IsLoading = false;

		if ( task.IsFaulted || task.IsCanceled ) {
			VerifyMessage.text = "A user with that email already exists. Do you have another account?";
			VerifyMessage.color = Color.red;
		} else {
			Manager.Pop( );
		}
	}

	public void VerifyFieldChanged( )
	{
		VerifyButton.interactable = VerificationField.text.Length > 0;
	}

	public void Validate( )
	{
		base.IsLoading = true;
		VerificationCheck vc = new VerificationCheck( );
		vc.VerificationCode = int.Parse( VerificationField.text );
		vc.Register( VerifyCheckComplete );
	}

	private void VerifyCheckComplete( SyncObject appObject, bool failed )
	{
		base.IsLoading = false;
		if ( failed ) {
			VerifyMessage.text = "The code you entered wasn't valid.";
			VerifyMessage.color = Color.red;
		} else {
			User.Instance.PrivateData.RefreshDataFromServer( null );
			VerifyMessage.text = "Code Verified!";
			VerifyMessage.color = Color.green;
			if ( m_needsSave ) {
				// we just auto verified so lets hide the option.
				VerificationField.text = string.Empty;
				VerificationField.gameObject.SetActive( false );
				VerifyButton.gameObject.SetActive( false );
				StartCoroutine( SaveAfterRefresh( ) );
			} else if ( !EmailField.gameObject.activeInHierarchy ) {
				// we don't need to save the user object so our change is already saved 
				// and we were technically just verifying our existing email.
				PopFromStack( );
			}
		}
	}

	IEnumerator SaveAfterRefresh( )
	{
		while ( User.Instance.PrivateData.Syncing )
			yield return null;
		Save( );
	}

	public void DeleteClicked( )
	{
		if ( m_deleteConfirmed == false ) {
			m_deleteConfirmed = true;
			DeleteReason.gameObject.SetActive( true );
		} else {
			// send 
			DeleteRequest dr = new DeleteRequest( );
			dr.Reason = DeleteReason.text;
			dr.Register( RequestAccepted );
		}
	}

	private void RequestAccepted( SyncObject appObject, bool failed )
	{
		if ( failed ) {
			Toolbar.Instance.ShowOSMessage( "Failed", "Your request failed please try again or contact us." );
		} else {
			Toolbar.Instance.ShowOSMessage( "Success", "Your deletion request has been accepted. Thanks for trying DIVR." );
			User.Instance.Logout( );
			Manager.PopToDefault( );
			Toolbar.Instance.PushLogin( false );
		}
	}
}
