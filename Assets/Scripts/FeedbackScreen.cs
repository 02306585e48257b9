using UnityEngine;
using UnityEngine.UI;

public class FeedbackScreen : UIState 
{
	public InputField FeedbackField;
	
	public void SubmitText()
	{
		if (FeedbackField.text != string.Empty)
		{
			IsLoading = true;
			var feed = new UserFeedback()
			{
				Feedback = FeedbackField.text
			};
			feed.Register(FeedbackSubmitted);
		}
	}

	private void FeedbackSubmitted (SyncObject appObject, bool failed)
	{
		IsLoading = false;
		if (failed)
		{
			AndroidMessage.Create("Feedback Not Sent", "We couldn't send your feedback, please try again.");
			return;
		}
		AndroidMessage.Create("Feedback Sent", "Thank you for your feedback, rest assured we read every piece of feedback we receive!");
		Manager.Pop ();
	}
}
