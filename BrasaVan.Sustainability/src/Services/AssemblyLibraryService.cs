using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>User assemblies (a layered wall built once), stored under %APPDATA%\BrasaVan\assembly_library.json,
    /// so a designer can reuse it next time instead of rebuilding it layer by layer.</summary>
    public class AssemblyLibraryService
    {
        private readonly string _path;
        private readonly object _gate = new object();

        public AssemblyLibraryService(string filePath = null)
        {
            _path = filePath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BrasaVan", "assembly_library.json");
        }

        public List<MaterialAssembly> List()
        {
            lock (_gate)
                return Read().OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Saves (or replaces by name) an assembly. Returns an error message or null.</summary>
        public string Save(string name, IEnumerable<AssemblyLayer> layers)
        {
            // The name is trimmed before validation and storage, so " Wall A " and "Wall A" are
            // one entry. Null layers become an empty list, and Validate decides whether that is
            // accepted.
            var assembly = new MaterialAssembly { Name = name?.Trim(), Layers = (layers ?? Enumerable.Empty<AssemblyLayer>()).ToList(), UpdatedAt = DateTime.UtcNow };
            var problem = MaterialAssembly.Validate(assembly);
            if (problem != null) return problem;

            lock (_gate)
            {
                List<MaterialAssembly> all;
                try { all = ReadStrict(); }
                catch (Exception ex) { return "The assembly library could not be read: " + ex.Message; }
                // Replace-by-name ignores case and runs under the same lock as the read and the
                // write. Two saves of one name therefore always leave a single entry.
                all.RemoveAll(a => string.Equals(a.Name, assembly.Name, StringComparison.OrdinalIgnoreCase));
                all.Add(assembly);
                Write(all);
            }
            return null;
        }

        public bool Delete(string name)
        {
            lock (_gate)
            {
                var all = Read();
                // The name is trimmed as in Save. The file is rewritten only when something was
                // removed.
                var n = all.RemoveAll(a => string.Equals(a.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                if (n > 0) Write(all);
                return n > 0;
            }
        }

        private List<MaterialAssembly> Read()
        {
            // A missing, unreadable or malformed file reads as an empty library. Save reads
            // through ReadStrict instead, so it does not overwrite a file it could not read.
            try { return ReadStrict(); }
            catch { return new List<MaterialAssembly>(); }
        }

        private List<MaterialAssembly> ReadStrict()
        {
            return File.Exists(_path) ? JsonConvert.DeserializeObject<List<MaterialAssembly>>(File.ReadAllText(_path)) ?? new List<MaterialAssembly>() : new List<MaterialAssembly>();
        }

        private void Write(List<MaterialAssembly> all)
        {
            // Creates the folder on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, JsonConvert.SerializeObject(all, Formatting.Indented));
        }
    }
}
