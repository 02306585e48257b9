// Stand-in for the Parse Unity SDK's ParseQuery<T>: builds a REST `where` clause and runs it against parse-server.
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Parse
{
    public class ParseQuery<T> where T : ParseObject
    {
        private readonly string m_className;
        private readonly Dictionary<string, object> m_where;
        private readonly int m_limit;

        internal ParseQuery(string className) : this(className, new Dictionary<string, object>(), -1)
        {
        }

        private ParseQuery(string className, Dictionary<string, object> where, int limit)
        {
            m_className = className;
            m_where = where;
            m_limit = limit;
        }

        public ParseQuery<T> WhereEqualTo(string key, object value) => With(key, null, value);
        public ParseQuery<T> WhereNotEqualTo(string key, object value) => With(key, "$ne", value);
        public ParseQuery<T> WhereGreaterThan(string key, object value) => With(key, "$gt", value);
        public ParseQuery<T> WhereGreaterThanOrEqualTo(string key, object value) => With(key, "$gte", value);
        public ParseQuery<T> WhereLessThan(string key, object value) => With(key, "$lt", value);
        public ParseQuery<T> WhereLessThanOrEqualTo(string key, object value) => With(key, "$lte", value);
        public ParseQuery<T> WhereContains(string key, string text) => With(key, "$regex", "\\Q" + text.Replace("\\E", "\\E\\\\E\\Q") + "\\E");

        public ParseQuery<T> WhereWithinDistance(string key, ParseGeoPoint point, ParseGeoDistance maxDistance)
            => With(key, "$nearSphere", point).With(key, "$maxDistance", maxDistance.Radians);

        public ParseQuery<T> Limit(int count) => new ParseQuery<T>(m_className, m_where, count);

        private ParseQuery<T> With(string key, string op, object value)
        {
            var where = new Dictionary<string, object>(m_where);
            object encoded = ParseClient.Encode(value);
            if (op == null)
            {
                where[key] = encoded;
            }
            else
            {
                var ops = where.GetValueOrDefault(key) is Dictionary<string, object> old && old.Keys.All(k => k.StartsWith("$"))
                    ? new Dictionary<string, object>(old) : new Dictionary<string, object>();
                ops[op] = encoded;
                where[key] = ops;
            }
            return new ParseQuery<T>(m_className, where, m_limit);
        }

        public Task<IEnumerable<T>> FindAsync() => ParseClient.Run<IEnumerable<T>>(async () =>
        {
            string path = ParseObject.ClassPath(m_className) + "?where=" + System.Uri.EscapeDataString(JsonSerializer.Serialize(m_where))
                + (m_limit >= 0 ? "&limit=" + m_limit : "");
            var result = await ParseClient.RequestAsync(HttpMethod.Get, path).ConfigureAwait(false);
            return ((List<object>)result["results"]).Select(r => (T)ParseObject.FromServer(m_className, (IDictionary<string, object>)r)).ToList();
        });

        public Task<T> GetAsync(string objectId) => ParseClient.Run(async () =>
        {
            var result = await ParseClient.RequestAsync(HttpMethod.Get, ParseObject.ClassPath(m_className) + "/" + objectId).ConfigureAwait(false);
            return (T)ParseObject.FromServer(m_className, result);
        });
    }
}
