// Stand-in for the FireSharp client library (a Firebase Realtime Database client): the members
// SoltaTor.Services calls, over an in-memory JSON tree instead of a remote database.
using FireSharp.Interfaces;
using FireSharp.Response;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FireSharp.Config
{
    public class FirebaseConfig : IFirebaseConfig
    {
        public string BasePath { get; set; }
    }
}

namespace FireSharp.Interfaces
{
    public interface IFirebaseConfig
    {
        string BasePath { get; set; }
    }

    public interface IFirebaseClient
    {
        Task<FirebaseResponse> GetAsync(string path);
        Task<SetResponse> SetAsync<T>(string path, T data);
        Task<PushResponse> PushAsync<T>(string path, T data);
        Task<FirebaseResponse> UpdateAsync<T>(string path, T data);
        Task<FirebaseResponse> DeleteAsync(string path);
    }
}

namespace FireSharp.Response
{
    /// <summary>A database answer: the JSON body of the node the request touched.</summary>
    public class FirebaseResponse
    {
        public FirebaseResponse(string body) { Body = body; }

        public string Body { get; }

        public T ResultAs<T>() => JsonConvert.DeserializeObject<T>(Body);
    }

    public class SetResponse : FirebaseResponse
    {
        public SetResponse(string body) : base(body) { }
    }

    /// <summary>Body is <c>{"name": key}</c>, the key the pushed child was stored under.</summary>
    public class PushResponse : FirebaseResponse
    {
        public PushResponse(string body) : base(body) { }
    }
}

namespace FireSharp
{
    /// <summary>One database per client, held as a JSON tree; paths are '/'-separated keys.</summary>
    public class FirebaseClient : IFirebaseClient
    {
        private readonly JObject _root = new JObject();
        private readonly object _lock = new object();

        /// <summary>
        /// The config, BasePath included, is ignored in this stub: each client keeps its own
        /// in-memory tree, unlike FireSharp, which sends every request to the database at BasePath.
        /// </summary>
        public FirebaseClient(IFirebaseConfig config) { }

        public Task<FirebaseResponse> GetAsync(string path)
        {
            lock (_lock)
                return Task.FromResult(new FirebaseResponse(Serialize(Find(path))));
        }

        public Task<SetResponse> SetAsync<T>(string path, T data)
        {
            lock (_lock)
            {
                var value = JToken.FromObject(data);
                Put(path, value);
                return Task.FromResult(new SetResponse(Serialize(value)));
            }
        }

        public Task<PushResponse> PushAsync<T>(string path, T data)
        {
            lock (_lock)
            {
                // Time-ordered keys, as Firebase's push ids are.
                var key = "-" + DateTime.UtcNow.Ticks.ToString("x") + Guid.NewGuid().ToString("N").Substring(0, 8);
                Put(Join(path, key), JToken.FromObject(data));
                return Task.FromResult(new PushResponse(new JObject { ["name"] = key }.ToString(Formatting.None)));
            }
        }

        public Task<FirebaseResponse> UpdateAsync<T>(string path, T data)
        {
            lock (_lock)
            {
                var patch = JObject.FromObject(data);
                if (!(Find(path) is JObject node))
                {
                    node = new JObject();
                    Put(path, node);
                }
                foreach (var property in patch.Properties())
                    node[property.Name] = property.Value;
                return Task.FromResult(new FirebaseResponse(Serialize(patch)));
            }
        }

        public Task<FirebaseResponse> DeleteAsync(string path)
        {
            lock (_lock)
            {
                var keys = Split(path);
                if (keys.Length == 0) _root.RemoveAll();
                else if (Find(string.Join("/", keys[..^1])) is JObject parent) parent.Remove(keys[^1]);
                return Task.FromResult(new FirebaseResponse("null"));
            }
        }

        private JToken Find(string path)
        {
            JToken node = _root;
            foreach (var key in Split(path))
            {
                node = (node as JObject)?[key];
                if (node == null) return null;
            }
            return node;
        }

        private void Put(string path, JToken value)
        {
            var keys = Split(path);
            if (keys.Length == 0)
            {
                _root.RemoveAll();
                if (value is JObject obj) foreach (var p in obj.Properties()) _root[p.Name] = p.Value;
                return;
            }
            JObject node = _root;
            foreach (var key in keys[..^1])
            {
                if (!(node[key] is JObject child)) node[key] = child = new JObject();
                node = child;
            }
            node[keys[^1]] = value;
        }

        private static string[] Split(string path) =>
            (path ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries);

        private static string Join(string path, string key) => (path ?? string.Empty).TrimEnd('/') + "/" + key;

        private static string Serialize(JToken node) => node == null ? "null" : node.ToString(Formatting.None);
    }
}
