// Stand-in for the Parse Unity SDK's value types and services: ParseGeoPoint, ParseGeoDistance, ParseFile, ParseCloud, ParseConfig, ParseAnalytics, ParsePush.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Parse
{
    public struct ParseGeoPoint
    {
        public ParseGeoPoint(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public struct ParseGeoDistance
    {
        public ParseGeoDistance(double radians)
        {
            Radians = radians;
        }

        public double Radians { get; }

        public static ParseGeoDistance FromMiles(double miles) => new ParseGeoDistance(miles / 3958.8);
    }

    public class ParseFile
    {
        private readonly byte[] m_bytes;
        private readonly object m_lock = new object();
        private Task m_save;

        public ParseFile(string name, byte[] data)
        {
            Name = name;
            m_bytes = data;
        }

        internal ParseFile(string name, Uri url)
        {
            Name = name;
            Url = url;
        }

        public string Name { get; private set; }
        public Uri Url { get; private set; }

        // A file made without bytes holds nothing to upload; it is saved as no file
        internal bool HasData => m_bytes != null && m_bytes.Length > 0;

        public Task SaveAsync()
        {
            lock (m_lock)
            {
                return m_save ??= Url != null ? Task.CompletedTask : ParseClient.Run(async () =>
                {
                    var content = new ByteArrayContent(m_bytes);
                    string ext = System.IO.Path.GetExtension(Name).ToLowerInvariant();
                    content.Headers.ContentType = new MediaTypeHeaderValue(ext == ".png" ? "image/png" : ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : "application/octet-stream");
                    var result = await ParseClient.RequestAsync(HttpMethod.Post, "/files/" + Uri.EscapeDataString(Name), content).ConfigureAwait(false);
                    Name = (string)result["name"];
                    Url = new Uri((string)result["url"]);
                });
            }
        }
    }

    public static class ParseCloud
    {
        public static Task<T> CallFunctionAsync<T>(string name, IDictionary<string, object> parameters) => ParseClient.Run(async () =>
        {
            var body = ParseClient.Encode(parameters ?? new Dictionary<string, object>());
            var result = await ParseClient.RequestAsync(HttpMethod.Post, "/functions/" + Uri.EscapeDataString(name), body).ConfigureAwait(false);
            return ParseClient.ConvertTo<T>(result.GetValueOrDefault("result"));
        });
    }

    public class ParseConfig
    {
        private readonly IDictionary<string, object> m_params;

        private ParseConfig(IDictionary<string, object> parameters)
        {
            m_params = parameters;
        }

        public static ParseConfig CurrentConfig { get; private set; } = new ParseConfig(new Dictionary<string, object>());

        public static Task<ParseConfig> GetAsync() => ParseClient.Run(async () =>
        {
            var result = await ParseClient.RequestAsync(HttpMethod.Get, "/config").ConfigureAwait(false);
            return CurrentConfig = new ParseConfig((IDictionary<string, object>)result["params"]);
        });

        public T Get<T>(string key) => ParseClient.ConvertTo<T>(m_params[key]);

        public bool TryGetValue<T>(string key, out T result)
        {
            try
            {
                result = Get<T>(key);
                return true;
            }
            catch (Exception)
            {
                result = default;
                return false;
            }
        }
    }

    public static class ParseAnalytics
    {
        public static Task TrackAppOpenedAsync() => TrackEventAsync("AppOpened");

        public static Task TrackEventAsync(string name, IDictionary<string, string> dimensions = null) => Task.Run(async () =>
        {
            try
            {
                var body = new Dictionary<string, object> { { "dimensions", dimensions ?? new Dictionary<string, string>() } };
                await ParseClient.RequestAsync(HttpMethod.Post, "/events/" + Uri.EscapeDataString(name), body).ConfigureAwait(false);
            }
            catch (ParseException)
            {
            }
        });
    }

    public static class ParsePush
    {
        /// <summary>
        /// This stub does nothing, unlike the SDK, which adds the channel to the current
        /// installation and saves it.
        /// </summary>
        public static Task SubscribeAsync(string channel) => Task.CompletedTask;
    }
}
