/*
 * Shows the message sender's profile thumbnail on a text node's avatar panel. A coroutine started
 * from Start waits each frame: first for the packet, then for the sender's card to register and
 * sync, then for its images to sync, and finally for the thumbnail download to finish, before
 * assigning the texture.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

public class AppTextNode : TextNode
{
	void Start()
	{
		if (AvatarPanel)
		{
			StartCoroutine (DoLoadThumbnail ());
		}
	}

	private IEnumerator DoLoadThumbnail ()
	{

		while (m_packet == null)
		{
			yield return null;
		}
		
		var img = AvatarPanel.GetComponent<RawImage> ();
		if (img)
		{
			var user = m_packet.Sender.AppObject as DIVRCard;

			if (user != null)
			{
				if (!user.Registered)
				{
					user.Register ();
				}

				while (user.Syncing)
				{
					yield return null;
				}

				ProfileImage profile = user.Images;

				while (profile.Syncing)
				{
					yield return null;	//wait for image to sync
				}

				if (profile.Thumbnail.URL != string.Empty && 
					profile.Thumbnail.Status != CloudFileReference.FileStatus.Loading)
				{
					profile.Thumbnail.Request();
				}
				// An empty URL ends this wait at once, and the avatar is then set only if a
				// texture is already present.
				while (profile.Thumbnail.Status != CloudFileReference.FileStatus.Completed
					&& profile.Thumbnail.URL != string.Empty)
				{
					yield return null;
				}

				if (profile.Thumbnail.AsTexture != null)
				{
					img.texture = profile.Thumbnail.AsTexture;
				}
			}
		}
	}
}
