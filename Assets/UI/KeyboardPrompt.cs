/*
 * Opens the phone's on-screen keyboard and polls it every frame, sending the finished text to
 * Callback. Show must be called first; Update does nothing while no keyboard is open. Cancelling
 * closes the prompt without calling Callback.
 */
using UnityEngine;

public class KeyboardPrompt : MonoBehaviour
{
		public delegate void KeyboardCallback(string value);
		
		public KeyboardCallback Callback { get; set; }

		TouchScreenKeyboard m_keyboard;

		public string StartingText { get; set; }
		public string DefaultText = string.Empty;

		public bool AutoCorrect = true;
		public bool ShowCharacters = true;
		public bool MultiLine = false;

		public TouchScreenKeyboardType KeyboardType;

		public void Show()
		{
				if (StartingText == null)
				{
						StartingText = string.Empty;
				}

				// Keeps the platform's text field shown above the keyboard while typing.
				TouchScreenKeyboard.hideInput = false;
				// ShowCharacters is inverted into the secure flag, so false masks the typed text;
				// DefaultText is the placeholder.
				m_keyboard = TouchScreenKeyboard.Open(StartingText, KeyboardType, AutoCorrect, MultiLine,
								                              !ShowCharacters, false, DefaultText);
		}

		void Update()
		{
				if (m_keyboard == null)
				{
						return;
				}

				if (m_keyboard.done)
				{
						if (Callback != null)
						{
								Callback(m_keyboard.text);
						}

						// Dropping the keyboard makes the callback fire only once per Show.
						m_keyboard = null;
				}
				else if (m_keyboard.wasCanceled)
				{
						m_keyboard = null;
				}
		}
}
