using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Edits the user's next dive (DIVRCard.NextEvent) and saves it.
/// </summary>
public class SchedulerUI : UIState
{
    public InputField SiteField;
    public InputField CityField;
    public InputField DateField;
    public InputField TimeField;
    public Toggle BeachToggle;
    public Toggle BoatToggle;
    public Toggle NightToggle;
    public Toggle TechnicalToggle;
    public InputField NotesField;

    private const string DateFormat = "MM/dd/yyyy";
    private const string TimeFormat = "HH:mm";

    protected override void OnUnsupressed()
    {
        base.OnUnsupressed();
        ScheduledEvent evnt = User.Instance.Profile.GetNextEvent();
        if (evnt == null)
        {
            return;
        }

        SiteField.text = evnt.SiteName;
        CityField.text = evnt.CityName;
        // MinValue means no time set; the date and time fields are then left as they are.
        if (evnt.DiveTime > DateTime.MinValue)
        {
            // Stored time is shown in local time and read back below with AssumeLocal.
            DateField.text = evnt.DiveTime.ToLocalTime().ToString(DateFormat, CultureInfo.InvariantCulture);
            TimeField.text = evnt.DiveTime.ToLocalTime().ToString(TimeFormat, CultureInfo.InvariantCulture);
        }
        BeachToggle.isOn = evnt.BeachDive;
        BoatToggle.isOn = evnt.BoatDive;
        NightToggle.isOn = evnt.NightDive;
        TechnicalToggle.isOn = evnt.TechnicalDive;
        NotesField.text = evnt.Notes;
    }

    public void SaveClicked()
    {
        DIVRCard profile = User.Instance.Profile;
        ScheduledEvent evnt = profile.GetNextEvent();
        if (evnt == null)
        {
            evnt = new ScheduledEvent();
            // The profile gets the reference first; the profile is saved once the event registers.
            profile.NextEvent = new CloudObjectReference(evnt);
        }

        DateTime time;
        // Needs exactly "MM/dd/yyyy HH:mm": two-digit month and day, 24-hour time. A failed parse
        // keeps the old DiveTime and still saves the other fields.
        if (DateTime.TryParseExact(DateField.text + " " + TimeField.text, DateFormat + " " + TimeFormat,
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out time))
        {
            evnt.DiveTime = time;
        }
        evnt.SiteName = SiteField.text;
        evnt.CityName = CityField.text;
        evnt.BeachDive = BeachToggle.isOn;
        evnt.BoatDive = BoatToggle.isOn;
        evnt.NightDive = NightToggle.isOn;
        evnt.TechnicalDive = TechnicalToggle.isOn;
        evnt.Notes = NotesField.text;

        if (evnt.Registered)
        {
            evnt.Dirty = true;
        }
        else
        {
            // The profile is saved whether registration failed or not.
            evnt.Register((obj, failed) => User.Instance.SaveProfile());
        }
        // Pops at once, without waiting for the save.
        Manager.Pop();
    }
}
