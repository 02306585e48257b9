/*
 * A synced cloud record pointing to a thumbnail file and a full-size file of one picture, plus a
 * visibility flag that is true unless set otherwise.
 */
using Parse;

		public class ProfileImage: SyncObject
		{
				public ProfileImage()
				{
						// The self-assignments write each key's current or default value back, so
						// a new record has all three keys set.
						Thumbnail = Thumbnail;
						FullSize = FullSize;
						Public = Public;
				}
		
		
				public CloudFileReference Thumbnail { get { return Get<CloudFileReference>("Thumbnail", new CloudFileReference()); } set { Set ("Thumbnail", value); } }

				public CloudFileReference FullSize { get { return Get<CloudFileReference>("FullSize", new CloudFileReference()); } set { Set ("FullSize", value); } }

				public bool Public { get { return Get<bool>("Public", true); } set { Set("Public", value); } }
		}
