// Stand-in for the Parse Unity SDK's ParseObject and ParseUser: objects kept in parse-server classes, saved and fetched over REST.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Parse
{
    public class ParseObject
    {
        private static readonly object SetOp = new object();
        private readonly Dictionary<string, object> m_data = new Dictionary<string, object>();
        private readonly Dictionary<string, object> m_ops = new Dictionary<string, object>();
        private Task m_lastSave = Task.CompletedTask;

        public ParseObject(string className)
        {
            ClassName = className;
            IsDataAvailable = true;
        }

        public string ClassName { get; }
        public string ObjectId { get; set; }
        public bool IsDataAvailable { get; private set; }

        public IEnumerable<string> Keys
        {
            get { lock (m_data) return m_data.Keys.ToList(); }
        }

        public object this[string key]
        {
            get { lock (m_data) return m_data[key]; }
            set
            {
                lock (m_data)
                {
                    m_data[key] = value;
                    m_ops[key] = SetOp;
                }
            }
        }

        public bool ContainsKey(string key)
        {
            lock (m_data) return m_data.ContainsKey(key);
        }

        public void Add(string key, object value)
        {
            lock (m_data)
            {
                if (m_data.ContainsKey(key))
                {
                    throw new ArgumentException("An element with the key '" + key + "' already exists.");
                }
                this[key] = value;
            }
        }

        public void Increment(string key)
        {
            lock (m_data)
            {
                m_data[key] = m_data.TryGetValue(key, out object value) && value != null ? Convert.ToInt64(value) + 1 : 1L;
                m_ops.TryGetValue(key, out object op);
                m_ops[key] = op is long n ? n + 1 : op ?? 1L;
            }
        }

        internal string Path => ClassPath(ClassName) + (ObjectId == null ? "" : "/" + ObjectId);

        public Task SaveAsync()
        {
            lock (m_data)
            {
                var ops = new Dictionary<string, object>(m_ops);
                var values = ops.Keys.ToDictionary(k => k, k => m_data.GetValueOrDefault(k));
                m_ops.Clear();
                Task previous = m_lastSave;
                return m_lastSave = ParseClient.Run(async () =>
                {
                    await previous.ContinueWith(t => { }, TaskScheduler.Default).ConfigureAwait(false);
                    try
                    {
                        foreach (ParseFile file in values.Values.SelectMany(UnsavedFiles))
                        {
                            await file.SaveAsync().ConfigureAwait(false);
                        }
                        // A file without bytes is left out: parse-server on Postgres fails a null for a column it never made
                        var body = ops.Where(p => !(values[p.Key] is ParseFile f && f.Url == null && !f.HasData)).ToDictionary(p => p.Key, p => p.Value == SetOp ? ParseClient.Encode(values[p.Key])
                            : new Dictionary<string, object> { { "__op", "Increment" }, { "amount", p.Value } });
                        var result = await ParseClient.RequestAsync(ObjectId == null ? HttpMethod.Post : HttpMethod.Put, Path, body).ConfigureAwait(false);
                        ApplyServerData(result, false);
                        if (this is ParseUser)
                        {
                            lock (m_data) m_data.Remove("password");
                        }
                    }
                    catch
                    {
                        lock (m_data)
                        {
                            foreach (var p in ops)
                            {
                                m_ops.TryAdd(p.Key, p.Value);
                            }
                        }
                        throw;
                    }
                });
            }
        }

        public Task<ParseObject> FetchAsync() => ParseClient.Run(async () =>
        {
            ApplyServerData(await ParseClient.RequestAsync(HttpMethod.Get, Path).ConfigureAwait(false), true);
            return this;
        });

        public Task DeleteAsync() => ParseClient.Run(() => ParseClient.RequestAsync(HttpMethod.Delete, Path));

        public static ParseQuery<ParseObject> GetQuery(string className) => new ParseQuery<ParseObject>(className);

        public static ParseObject CreateWithoutData(string className, string objectId)
        {
            ParseObject obj = Create(className);
            obj.ObjectId = objectId;
            obj.IsDataAvailable = false;
            return obj;
        }

        public static T CreateWithoutData<T>(string objectId) where T : ParseObject
            => (T)CreateWithoutData(typeof(T) == typeof(ParseUser) ? "_User" : typeof(T).Name, objectId);

        internal static string ClassPath(string className) => className == "_User" ? "/users" : "/classes/" + className;

        internal static ParseObject FromServer(string className, IDictionary<string, object> data)
        {
            ParseObject obj = Create(className);
            obj.ApplyServerData(data, true);
            return obj;
        }

        private static ParseObject Create(string className) => className == "_User" ? new ParseUser() : new ParseObject(className);

        private static IEnumerable<ParseFile> UnsavedFiles(object value) => value switch
        {
            ParseFile file when file.Url == null && file.HasData => new[] { file },
            IDictionary dict => dict.Values.Cast<object>().SelectMany(UnsavedFiles),
            IEnumerable list and not string => list.Cast<object>().SelectMany(UnsavedFiles),
            _ => Enumerable.Empty<ParseFile>()
        };

        internal void ApplyServerData(IDictionary<string, object> data, bool replace)
        {
            lock (m_data)
            {
                if (replace)
                {
                    m_data.Clear();
                    m_ops.Clear();
                    IsDataAvailable = true;
                }
                foreach (var p in data)
                {
                    switch (p.Key)
                    {
                        case "objectId":
                            ObjectId = (string)p.Value;
                            break;
                        case "sessionToken" when this is ParseUser user:
                            user.SessionToken = (string)p.Value;
                            break;
                        // The real SDK exposes CreatedAt, UpdatedAt and ACL on the object; this
                        // stub throws these keys away.
                        case "createdAt":
                        case "updatedAt":
                        case "ACL":
                        case "__type":
                        case "className":
                            break;
                        default:
                            m_data[p.Key] = p.Value;
                            break;
                    }
                }
            }
        }
    }

    public class ParseUser : ParseObject
    {
        public ParseUser() : base("_User")
        {
        }

        public static ParseUser CurrentUser { get; private set; }
        public static ParseQuery<ParseUser> Query => new ParseQuery<ParseUser>("_User");

        public string SessionToken { get; internal set; }
        public bool IsAuthenticated => SessionToken != null && CurrentUser == this;

        public string Username
        {
            get => Field("username");
            set => this["username"] = value;
        }

        public string Password
        {
            get => Field("password");
            set => this["password"] = value;
        }

        public string Email
        {
            get => Field("email");
            set => this["email"] = value;
        }

        private string Field(string key) => ContainsKey(key) ? this[key] as string : null;

        public Task SignUpAsync()
        {
            Task save = SaveAsync();
            return ParseClient.Run(async () =>
            {
                await save.ConfigureAwait(false);
                CurrentUser = this;
            });
        }

        public static Task<ParseUser> LogInAsync(string username, string password) => ParseClient.Run(async () =>
        {
            var body = new Dictionary<string, object> { { "username", username }, { "password", password } };
            var user = (ParseUser)FromServer("_User", await ParseClient.RequestAsync(HttpMethod.Post, "/login", body, ParseClient.NoSession).ConfigureAwait(false));
            CurrentUser = user;
            return user;
        });

        public static Task LogOutAsync()
        {
            string token = CurrentUser?.SessionToken;
            CurrentUser = null;
            return token == null ? Task.CompletedTask : Task.Run(async () =>
            {
                try
                {
                    await ParseClient.RequestAsync(HttpMethod.Post, "/logout", null, token).ConfigureAwait(false);
                }
                catch (ParseException)
                {
                }
            });
        }

        public static Task RequestPasswordResetAsync(string email) => ParseClient.Run(()
            => ParseClient.RequestAsync(HttpMethod.Post, "/requestPasswordReset", new Dictionary<string, object> { { "email", email } }, ParseClient.NoSession));

        /// <summary>
        /// This stub completes at once without contacting the server, unlike the SDK, which asks
        /// the server to upgrade the session to a revocable one.
        /// </summary>
        public static Task EnableRevocableSessionAsync() => Task.CompletedTask;
    }
}
