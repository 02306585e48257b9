/*
 * Shows how many more users are needed. Each time the screen is unsuppressed, it sets the bottom
 * text state and the create-account button from the user's account state, then redraws the count.
 * The buttons suppress this screen before handing control to the toolbar.
 */
using UnityEngine;

public class NeedUsersScreen : UIState {
	
	public UnityEngine.UI.Button CreateAccountButton;
	public UnityEngine.UI.Text BottomPanelText;
	public UnityEngine.UI.Text NumberText;
	
	int m_usersNeeded;
	int m_textState;
	
	LocalizedTextState m_bottomState;
	
	protected override void OnUnsupressed ()
	{
		base.OnUnsupressed ();
		
		m_bottomState = BottomPanelText.GetComponent<LocalizedTextState>();
		
		// A NotVerified or Verified account gives text state 0 and shows the button; any other
		// state gives state 1 and hides it.
		if(User.Instance.State == CloudUser.AccountState.NotVerified 
		|| User.Instance.State == CloudUser.AccountState.Verified) 
		{
			m_textState = 0;
			m_bottomState.ChangeState(0);
			CreateAccountButton.gameObject.SetActive(true);
		}
		else 
		{
			m_textState = 1;
			m_bottomState.ChangeState(1);
			CreateAccountButton.gameObject.SetActive(false);
		}
		
		// Assigning the stored count through the setter refreshes NumberText.
		UsersNeeded = m_usersNeeded;
	}
	
	public void CreateAccountClicked()
	{
		Supressed = true;
		Toolbar.Instance.PushLogin(false);
	}
	
	public void ExploreClicked()
	{
		Supressed = true;
		Toolbar.Instance.SearchForUsers();
		(Toolbar.Instance.DefaultInstance as SearchGrid).GlobalSearchClicked();
	}
	
	public void ShareClicked()
	{
		string body = Parse.ParseConfig.CurrentConfig.Get<string>("AndroidShare");
		// The config string is used as a format string, with the user's email as argument {0}.
		AndroidSocialGate.StartShareIntent("Share the fun!", string.Format(body, User.Instance.PrivateData.Email), string.Empty);
	}

	public int UsersNeeded 
	{
		get 
		{
			return m_usersNeeded;
		}
		set 
		{
			// A negative value is logged and ignored, so the old count and text stay.
			if(value  < 0) 
			{
				Debug.LogError("ERROR! Can't have " + value + " negative users!");
				return;
			}
			
			m_usersNeeded = value;
			
			NumberText.text = value.ToString();
		}
	}
}
