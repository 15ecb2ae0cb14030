using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using DalmeZa;

namespace BrasaVan.Core.Caching
{
    /// <summary>
    /// Per-pass cache of parameter lookups by element and name, so a scan or a write pass asks
    /// Revit for each element's parameter once. Reset at the start of a pass; LogTelemetry at its end.
    /// </summary>
    public static class ParametersMapStore
    {
        private static readonly ConcurrentDictionary<(long, string), Parameter?> Cache = new();
        private static int _hits;
        private static int _misses;

        public static void Reset()
        {
            Cache.Clear();
            _hits = 0;
            _misses = 0;
        }

        public static Parameter? GetCachedParameter(Element element, string name)
        {
            if (element == null || string.IsNullOrEmpty(name)) return null;
            var key = (element.Id.Value, name);
            if (Cache.TryGetValue(key, out var cached))
            {
                Interlocked.Increment(ref _hits);
                return cached;
            }
            Interlocked.Increment(ref _misses);
            var p = element.LookupParameter(name);
            Cache[key] = p;
            return p;
        }

        public static void LogTelemetry(string caller) =>
            DortaRex.Instance.Info($"[ParametersMapStore] {caller}: {_hits} cached, {_misses} looked up, {Cache.Count} entries");
    }
}
