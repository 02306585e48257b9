using System;
using System.Collections.Generic;
using UnityEngine;
using Parse;

/// <summary>
/// Finds cities by name through the back end's City class.
/// </summary>
public class CitySearch : MonoBehaviour
{
    public delegate void SearchCallback(List<GPSData> results);

    public static CitySearch Instance { get; private set; }

    public event EventHandler OnSearchStarted;
    public event EventHandler OnSearchEnded;

    public SearchCallback Callback { get; set; }

    void Awake()
    {
        Instance = this;
    }

    public void SearchForCity(string name)
    {
        if (OnSearchStarted != null)
        {
            OnSearchStarted(this, EventArgs.Empty);
        }

        var pair = new QueryPair("SearchName", name.Trim().ToLower(), QueryPair.QueryType.Contains);
        Server.Instance.FindObjectByField("City", pair, ids =>
        {
            var results = new List<GPSData>();
            foreach (string id in ids)
            {
                ParseObject city = Server.ConvertIDToObject(id);
                ParseGeoPoint location = (ParseGeoPoint)city["Location"];
                results.Add(new GPSData(id, city["Name"] + ", " + city["Country"], location.Latitude, location.Longitude));
            }

            if (OnSearchEnded != null)
            {
                OnSearchEnded(this, EventArgs.Empty);
            }
            if (Callback != null)
            {
                Callback(results);
            }
        });
    }
}
