using System;
using System.Collections.Generic;
using UnityEngine;

public class DIVRCard : PublicUserData
{
    public DIVRCard()
    {      
		
    }

	public override void Init()
	{
		base.Init();	
		DisplayName = DisplayName;
		Birthday = Birthday;
		Male = Male;
		Female = Female;
		Rating = Rating;
		CertLevel = CertLevel;
		DiveCount = DiveCount;
		HomeCity = HomeCity;
		Description = Description;
		RequiresChatPermission = RequiresChatPermission;
		
		ProfilePic = new CloudObjectReference(new ProfileImage());
		NextEvent = new CloudObjectReference(new ScheduledEvent());
		Presence = new CloudObjectReference(new GeoPresence());
	}

	public override void Register()
	{
		if (DisplayName == string.Empty && ServerID == string.Empty) {
			Debug.LogError ("blank profile");
		}
		base.Register ();
	}

	public override void Register(Server.NetworkCallback cb)
	{
		if (DisplayName == string.Empty && ServerID == string.Empty) {
			Debug.LogError ("blank profile");
		}
		base.Register (cb);
	}

    public string DisplayName
	{
		get { return Get("DisplayName", string.Empty) as string; }
		set { Set("DisplayName", value); }
	}

	public string Headline
	{
		get { return Get("Headline", string.Empty) as string; }
		set { Set("Headline", value); }
	}
	
	public string HomeCity
	{
		get { return Get("HomeCity", string.Empty) as string; }
		set { Set("HomeCity", value); }
	}

    public CloudObjectReference ProfilePic
	{
		get { return Get("ProfilePic", new CloudObjectReference()) as CloudObjectReference; }
		set { Set("ProfilePic", value); }
	}

	public CloudObjectReference FriendReference
	{
		get { return Get("FriendReference", new CloudObjectReference()) as CloudObjectReference; }
	}

	public DateTime Birthday
	{
		get { return (DateTime)(Get("Birthday", new DateTime(1900, 1, 1))); }
		set { Set("Birthday", value); }
	}

    public ProfileImage Images
    {
        get { return ProfilePic.AppObject as ProfileImage; }
    }
	
	public int Age
	{
		get { return Mathf.FloorToInt((float)((DateTime.Now - Birthday).TotalDays / 365d)); }
	}

	public bool Male
	{
		get { return (bool)Get("Male", false); }
		set { Set("Male", value); }
	}

	public bool Female
	{
		get { return (bool)Get("Female", false); }
		set { Set("Female", value); }
	}

	public int Rating
	{
		get { return (int)Get("Rating", 0); }
		set { Set("Rating", value); }
	}

	public int CertLevel
	{
		get { return (int)Get("CertLevel", 1); }
		set { Set("CertLevel", value); }
	}

	public int DiveCount
	{
		get { return (int)Get("DiveCount", 0); }
		set { Set("DiveCount", value); }
	}

	public bool Nitrox
	{
		get { return (bool)Get("Nitrox", false); }
		set { Set("Nitrox", value); }
	}

	public bool Technical
	{
		get { return (bool)Get("Technical", false); }
		set { Set("Technical", value); }
	}

	public string LastSearch
	{
		get { return Get("LastSearch", string.Empty) as string; }
		set { Set("LastSearch", value); }
	}

	public string Description
	{
		get { return Get("Description", string.Empty) as string; }
		set { Set("Description", value); }
	}

	public CloudObjectReference Presence
	{
		get { return Get("Presence", new CloudObjectReference()) as CloudObjectReference; }
		set { Set("Presence", value); }
	}

	public GeoPresence MyLocation
	{
		get
		{
			var loc = Presence.AppObject as GeoPresence;
			if (loc == null)
			{
				loc = new GeoPresence();
				loc.Register(PresenceDone);
			}
			return loc;
		}
	}

	private void PresenceDone(SyncObject appObject, bool failed)
	{
		if (!failed)
		{
			Presence = new CloudObjectReference(appObject);
			Dirty = true;
		}
	}

	public bool RequiresChatPermission
	{
		get { return (bool)Get("RequiresChatPermission", false); }
		set { Set("RequiresChatPermission", value); }
	}
	
	public int[] Flags
	{
		get 
		{
			List<int> arr = new List<int>();
			var organicFlags = Get("Flags", new List<int>()) as List<object>;
			if (organicFlags == null)
			{
				return arr.ToArray();
			}
			foreach (long flag in organicFlags)
			{
				arr.Add(Convert.ToInt32(flag));
			}
			return arr.ToArray();
		}

		set 
		{
			if (value == null)
			{
				Set("Flags", value);
			}
			else
			{
				List<object> list = new List<object>();
				for (int i = 0; i<value.Length; ++i)
				{
					list.Add (Convert.ToInt64(value[i]));
				}
				Set("Flags", list);
			}
		}
	}
	
	public CloudObjectReference NextEvent
	{
		get { return Get("NextEvent", new CloudObjectReference()) as CloudObjectReference; }
		set { Set("NextEvent", value); } 
	}

	public ScheduledEvent GetNextEvent()
	{
		if (NextEvent == null)
		{
			return null;
		}
		return NextEvent.AppObject as ScheduledEvent;
	}
}

public class EnumHelper
{

	public static T StringToValue<T>(string val)
	{
		try
		{
			return (T) System.Enum.Parse(typeof(T), val, true);
		}
		catch (Exception) {}

		return (T) System.Enum.GetValues(typeof(T)).GetValue(0);
	}
}
