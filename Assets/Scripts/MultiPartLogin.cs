/*
 * Runs a three-step login flow: a choice panel, a username/email panel and a password panel, which
 * m_currentPanel indexes within m_panels. The choice buttons record whether the account is new or
 * existing, then call Next. Next checks the current panel's input, turns its OK button green or
 * red, and moves on only when the check passes. On the password step, Next sets IsLoading and
 * calls User.Instance.Login or CreateAccount, and their callbacks clear IsLoading. Back undoes one
 * step at a time, and Awake must run first because it fills m_panels.
 */
using UnityEngine;

public class MultiPartLogin : UIState {
	public GameObject MainPanel;
	public RectTransform UsernamePanel;
	public RectTransform PasswordPanel;
	public UnityEngine.UI.Button UsernameOKButton;
	public UnityEngine.UI.Button PasswordOKButton;
	
	/// <summary>
	/// Indexed by m_currentPanel: 0 is the main panel, 1 the username panel and 2 the password
	/// panel.
	/// </summary>
	GameObject[] m_panels;
	int m_currentPanel;
	/// <summary>
	/// Read on the password step to choose between logging in and creating an account.
	/// </summary>
	LoginType m_loginState;
	
	UnityEngine.UI.InputField m_usernameField;
	UnityEngine.UI.InputField m_passwordField;
	
	
	enum LoginType
	{
		NewAccount,
		ExistingAccount,
		Facebook,
	}
	protected override void Awake ()
	{
		base.Awake ();
		// The order here must match the index values that Next and Back switch on.
		m_panels = new GameObject[3];
		m_panels[0] = MainPanel;
		m_panels[1] = UsernamePanel.gameObject;
		m_panels[2] = PasswordPanel.gameObject;
		
		m_currentPanel = 0;
		
		m_usernameField = UsernamePanel.GetComponentInChildren<UnityEngine.UI.InputField>();
		m_passwordField = PasswordPanel.GetComponentInChildren<UnityEngine.UI.InputField>();
	}
	
	public void CreateNewAccountClicked() 
	{
		m_loginState = LoginType.NewAccount;
		Next();
	}
	
	public void LoginExistingAccountClicked() 
	{
		m_loginState = LoginType.ExistingAccount;
		Next();
	}
	
	/// <summary>
	/// Facebook login goes straight to User.Instance, without changing panels or setting IsLoading.
	/// </summary>
	public void LoginWithFacebookClicked() {
		m_loginState = LoginType.Facebook;
		User.Instance.LoginWithFacebook();
	}
	
	public void Next() 
	{
		switch(m_currentPanel) 
		{
		case 0:
			m_panels[0].SetActive(false);
			m_panels[1].gameObject.SetActive(true);
			m_currentPanel = 1;
			break;
		case 1:
			{
				m_usernameField = UsernamePanel.GetComponentInChildren<UnityEngine.UI.InputField>();
				// When the check fails, the method returns early, so the user stays on the
				// username panel with a red button.
				if(IsEmailValid()) 
				{
					UsernameOKButton.image.color = Color.green;
				}
				else 
				{
					UsernameOKButton.image.color = Color.red;
					return;
				}
				m_panels[1].gameObject.SetActive(false);
				m_panels[2].gameObject.SetActive(true);
				m_currentPanel = 2;
				break;
			}
		case 2:
			{
				m_passwordField = PasswordPanel.GetComponentInChildren<UnityEngine.UI.InputField>();
				// At least two characters are required: "a" is rejected and "ab" is accepted.
				if(m_passwordField.text.Length > 1) 
				{
					PasswordOKButton.image.color = Color.green;
				}
				else 
				{
					PasswordOKButton.image.color = Color.red;
					return;
				}
				IsLoading = true;
				if(m_loginState == LoginType.ExistingAccount) 
				{
					User.Instance.Login(m_usernameField.text, m_passwordField.text, LoginCallback);
				}
				else 
				{
					
					// For a new account, the entered email is stored as both the username and the
					// email, and CreateAccount then receives only the password.
					User.Instance.PrivateData.Username = m_usernameField.text;
					User.Instance.PrivateData.Email = m_usernameField.text;
					User.Instance.CreateAccount(m_passwordField.text, NewAccountCallback);
				}
				break;
			}
		}
	}
	
	void NewAccountCallback(SyncObject appObject, bool failed) 
	{
		IsLoading = false;
		
		// On failure, the flow returns to the username panel and resets that panel's localized
		// text to state 0.
		if(failed) 
		{
			m_panels[2].SetActive(false);
			m_panels[1].gameObject.SetActive(true);
			m_currentPanel = 1;
			
			var state = m_panels[1].gameObject.GetComponent<LocalizedTextState>();
			if(state) {
				state.ChangeState(0);
			}
		}
	}
	
	void LoginCallback(SyncObject appObject, bool failed) 
	{
		IsLoading = false;
		if(failed) 
		{
			PasswordOKButton.image.color = Color.red;
			return;
		}
		
		// On success, the index stays at the password step.
		m_currentPanel = 2;
		var state = m_panels[1].gameObject.GetComponent<LocalizedTextState>();
		if(state) {
			state.ChangeState(0);
		}
	
	}
	
	public void Back() 
	{
		switch(m_currentPanel) 
		{
		case 0:
			// On the main panel, Back leaves the whole login state by popping it from the manager.
			base.Manager.Pop();
			break;
		case 1:
			m_panels[1].gameObject.SetActive(false);
			m_panels[0].gameObject.SetActive(true);
			m_currentPanel = 0;
			break;
		case 2:
			m_panels[2].gameObject.SetActive(false);
			m_panels[1].gameObject.SetActive(true);
			m_currentPanel = 1;
			break;
		}
	}
	
	public void Cancel() 
	{
		base.Manager.Pop();
	}
	
	
	bool IsEmailValid() 
	{
		if(m_usernameField.text.Length == 0) 
		{
			return false;
		}
		if(!m_usernameField.text.Contains("@") || !m_usernameField.text.Contains(".")) 
		{
			return false;
		}
		if(m_usernameField.text.IndexOf('@') == 0) 
		{
			return false;
		}
		if(m_usernameField.text.LastIndexOf('.') == m_usernameField.text.Length - 1) 
		{
			return false;
		}
		return true;
	}
}
