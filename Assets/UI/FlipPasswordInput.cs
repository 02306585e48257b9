/*
 * Toggles the attached InputField between masked password and standard input on each FlipPrivacy
 * call; does nothing without an InputField.
 */
using UnityEngine;
using UnityEngine.UI;

public class FlipPasswordInput : MonoBehaviour {

	public void FlipPrivacy()
	{
		InputField myField = GetComponent<InputField>();
		if (myField)
		{
			if (myField.inputType == InputField.InputType.Password)
			{
				myField.inputType = InputField.InputType.Standard;
			}
			else
			{
				myField.inputType = InputField.InputType.Password;
			}
		}
	}
}
