/*
 * A synced cloud record describing one planned dive: site, city, notes, time, and flags for beach,
 * boat, night and technical dives. The constructor writes each key's current or default value
 * back, so a new record has all of them set. Strings default to empty, flags to false.
 */
using Parse;
using System;

public class ScheduledEvent : SyncObject
{
		public ScheduledEvent()
		{
				SiteName = SiteName;
				CityName = CityName;
				this.DiveTime = this.DiveTime;
				BeachDive = BeachDive;
				BoatDive = BoatDive;
				NightDive = NightDive;
				Notes = Notes;
				TechnicalDive = TechnicalDive;
		}

		public string SiteName { get { return Get<string>("SiteName", string.Empty); } set { Set("SiteName", value); } }

		public string CityName { get { return Get<string>("CityName", string.Empty); } set { Set("CityName", value); } }

		public string Notes { get { return Get<string>("Notes", string.Empty); } set { Set("Notes", value); } }

		/// <summary>
		/// DateTime.MinValue is what callers see when no time has been stored.
		/// </summary>
		public DateTime DiveTime { get { return Get<DateTime>("DiveTime", DateTime.MinValue); } set { Set("DiveTime", value); } }

		public bool BeachDive { get { return Get<bool>("BeachDive", false); } set { Set("BeachDive", value); } }

		public bool BoatDive { get { return Get<bool>("BoatDive", false); } set { Set("BoatDive", value); } }

		public bool NightDive { get { return Get<bool>("NightDive", false); } set { Set("NightDive", value); } }

		public bool TechnicalDive { get { return Get<bool>("TechnicalDive", false); } set { Set("TechnicalDive", value); } }
}
