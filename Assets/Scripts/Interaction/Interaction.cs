/*
 * A synced cloud record of one user's relationship to another profile: two profile references, a
 * chat-group reference, and blocked, favorite, liked and chatted flags, all read and written by
 * key through SyncObject's Get and Set.
 */
using Parse;

		public class Interaction: SyncObject
		{	
				public Interaction()
				{
						// Each self-assignment reads a key through Get, falling back to the given
						// default, and writes it back through Set, so a new record has these five
						// keys set; HasLiked and HasChatted are not seeded here.
						OtherProfile = OtherProfile;
						OwnerProfile = OwnerProfile;
						Blocked = Blocked;
						Favorite = Favorite;
						ChatRecord = ChatRecord;
				}
		
				public CloudObjectReference OtherProfile { get { return Get<CloudObjectReference>("OtherProfile", new CloudObjectReference(new DIVRCard())); } set { Set("OtherProfile", value); } }
		
				public CloudObjectReference OwnerProfile { get { return Get<CloudObjectReference>("OwnerProfile", new CloudObjectReference(new DIVRCard())); } set { Set("OwnerProfile", value); } }

				public bool Blocked { get { return Get<bool>("Blocked", false); } set { Set("Blocked", value); } }
		
				public bool Favorite { get { return Get<bool>("Favorite", false); } set { Set("Favorite", value); } }

				/// <summary>
				/// The getter also returns true whenever the current user's profile does not
				/// require chat permission, so it can read true even just after being set to false;
				/// the setter stores only the raw flag.
				/// </summary>
				public bool HasLiked { get { return Get<bool>("HasLiked", false) || User.Instance.Profile.RequiresChatPermission == false; } set { Set("HasLiked", value); } }

				public bool HasChatted { get { return Get<bool>("HasChatted", false); } set { Set("HasChatted", value); } }
					
				public CloudObjectReference ChatRecord { get { return Get<CloudObjectReference>("ChatRecord", new CloudObjectReference(new ChatGroup())); } set { Set("ChatRecord", value); } }
		}
