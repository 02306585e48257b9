/*
 * A read-only synced message sent to a user, with a message text and a link. The client changes it
 * only through MarkAsRead.
 */
using Parse;

		public class SystemMessage: SyncObject
		{
				public SystemMessage()
				{
				}

				public CloudObjectReference Receiver { get { return Get<CloudObjectReference>("Receiver", new CloudObjectReference()); } }

				public string Message { get { return Get<string>("Message", string.Empty); } }

				public string Link { get { return Get<string>("Link", string.Empty); } }
				 
				public void MarkAsRead()
				{
						// Marking as read also stores the current user's profile as Receiver;
						// Dirty flags the record as changed.
						Set("Receiver", new CloudObjectReference(User.Instance.Profile));
						Set("Read", true);
						Dirty = true;
				}
		}
