/*
 * Opens the on-screen keyboard for text entry and checks it each frame, copying its text into
 * MainTextField when it finishes or is cancelled and raising events on open, submit and close. The
 * placeholder is shown only while the main field is empty.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;

public class ExpandingTextInput : MonoBehaviour {

	public Text PlaceHolderField;
	public Text MainTextField;
	public RectTransform PanelToExpand;

	public event EventHandler OnTextSubmitted;
	public event EventHandler OnKeyboardOpened;
	public event EventHandler OnKeyboardClosed;

	public TouchScreenKeyboard KeyboardInstance
	{
		get; private set;
	}


	private bool m_needToExpandPanel = false;

	public void BeginTyping()
	{
		// Only one keyboard is tracked at a time; calling again while one is open does nothing.
		if (KeyboardInstance != null)
		{
			return;
		}
		TouchScreenKeyboard.hideInput = false;
		KeyboardInstance = TouchScreenKeyboard.Open(string.Empty, TouchScreenKeyboardType.Default, false, true, false, true, string.Empty);
		m_needToExpandPanel = true;
	}

	// Update is called once per frame
	void Update () {
		if (KeyboardInstance != null && KeyboardInstance.done) 
		{
			//reset the panel back to zero
			if (PanelToExpand != null)
				PanelToExpand.localPosition = new Vector3(PanelToExpand.localPosition.x, 0, PanelToExpand.localPosition.z);
			string finalMessage = KeyboardInstance.text;
			// Keeps the keyboard so OnKeyboardClosed can still receive it after KeyboardInstance
			// is cleared; OnTextSubmitted gets the text string itself as its sender.
			var keyboard = KeyboardInstance;
			KeyboardInstance.active = false;
			KeyboardInstance = null;
			MainTextField.text = finalMessage;
			m_needToExpandPanel = false;

			if (OnTextSubmitted != null)
			{
				OnTextSubmitted(finalMessage, EventArgs.Empty);
			}
			Debug.Log("KEYBOARD CLOSED height = " + TouchScreenKeyboard.area.height);

			if (OnKeyboardClosed != null)
			{
				OnKeyboardClosed(keyboard, EventArgs.Empty);
			}
		}
		else 
		if (KeyboardInstance != null && KeyboardInstance.wasCanceled)
		{
			Debug.Log("KEYBOARD CANCELLED - HEIGHT IS " + TouchScreenKeyboard.area.height);
			if (OnKeyboardClosed != null)
			{
				OnKeyboardClosed(KeyboardInstance, EventArgs.Empty);
			}
			MainTextField.text = KeyboardInstance.text;
			KeyboardInstance.active = false;
			KeyboardInstance = null;
			m_needToExpandPanel = false;
		}
		else
		if (m_needToExpandPanel)
		{
			//lets check to see if the keyboard is open
			if (TouchScreenKeyboard.area.height > 400)
			{
				// Reached once the keyboard area is taller than 400; clearing the flag makes
				// OnKeyboardOpened fire once per opening, while a shorter area leaves the check
				// repeating every frame.
				m_needToExpandPanel = false;
				if (OnKeyboardOpened != null)
				{
					OnKeyboardOpened(KeyboardInstance, EventArgs.Empty);
				}
			}
		}

		PlaceHolderField.gameObject.SetActive(MainTextField.text == string.Empty);
	}
}
