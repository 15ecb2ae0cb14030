namespace BrasaVan.Loader;

using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.UI;
using BrasaVan.Revit.Updates;

// The fixed entry point Revit starts.
//
// THIS CLASS WORKS ON ANY VERSION AND MUST STAY THAT WAY, because it is all that survives a bad update:
// if the real add-in fails, this is what still has to start.
//
//   Revit                        -> this LoaderApp
//   preferred updated version    -> BrasaVan.dll and the assemblies next to it
//   otherwise                    -> the installed copy next to this loader
public sealed class LoaderApp : IExternalApplication
{
    const string AppDll = "BrasaVan.dll";
    const string AppType = "BrasaVan.Revit.App";

    IExternalApplication _inner;

    public Result OnStartup(UIControlledApplication application)
    {
        var installedFolder = Path.GetDirectoryName(typeof(LoaderApp).Assembly.Location);

        string downloadedFolder = null;
        VersionStore store = null;
        try
        {
            store = new VersionStore(UpdatePaths.StoreRoot());
            // This reads the version from the file's metadata without loading the assembly into
            // the process.
            var installed = AssemblyName.GetAssemblyName(Path.Combine(installedFolder, AppDll)).Version;
            downloadedFolder = store.ChooseFolderToLoad(installed);
            if (downloadedFolder != null)
            {
                // Record the attempt first. The process can be killed at any point after this, and an
                // unfinished start has to count against the version.
                store.BeginStart(Path.GetFileName(downloadedFolder));
                try { _inner = Create(downloadedFolder); }
                catch (Exception problem)
                {
                    // Make the load failure visible before the version is retired.
                    Log($"Version {Path.GetFileName(downloadedFolder)} could not be loaded, using the " +
                        $"installed copy: {problem}");
                    // A load failure retires the version at once, unlike a crash, which needs
                    // FailedStartsBeforeBad unfinished starts. Clearing the record afterwards
                    // keeps it from counting again.
                    store.MarkBad(Path.GetFileName(downloadedFolder));
                    store.MarkHealthy();
                    _inner = null;
                }
            }
        }
        catch (Exception problem)
        {
            // This also catches failures thrown by BeginStart, MarkBad or MarkHealthy above. The
            // start record may then remain and count on the next start.
            Log($"Update store unavailable, using the installed copy: {problem}");
            _inner = null;
        }

        // If the installed copy cannot be created either, the exception leaves OnStartup.
        if (_inner == null) _inner = Create(installedFolder);

        // If the app's OnStartup throws, MarkHealthy is never reached and the start record stays,
        // so this counts as a failed start.
        var result = _inner.OnStartup(application);

        // OnStartup RETURNING Succeeded is the real signal. A process can survive startup that failed.
        // On any other result the start marker stays, so the attempt counts against the version on the
        // next start.
        if (result == Result.Succeeded && downloadedFolder != null && store != null)
        {
            try { store.MarkHealthy(); } catch (Exception problem) { Log("Could not record a healthy start: " + problem.Message); }
        }

        return result;
    }

    /// <summary>
    /// When no app was created there is nothing to shut down, and Succeeded is returned.
    /// </summary>
    public Result OnShutdown(UIControlledApplication application) => _inner?.OnShutdown(application) ?? Result.Succeeded;

    // Construct the app from a folder at runtime. LoadFrom rather than the manifest or a static reference,
    // because that reference would bind to the installed copy instead of the folder being tried.
    static IExternalApplication Create(string folder)
    {
        var dll = Path.Combine(folder, AppDll);
        if (!File.Exists(dll)) throw new FileNotFoundException("The add-in file is missing.", dll);

        // This is registered before LoadFrom so that BrasaVan.dll's dependencies resolve from the
        // same folder. After a successful creation the handler stays, so it also answers later requests.
        ResolveEventHandler handler = (_, args) => LoadFromFolder(folder, new AssemblyName(args.Name).Name);
        AppDomain.CurrentDomain.AssemblyResolve += handler;

        try
        {
            var assembly = Assembly.LoadFrom(dll);
            // A missing type throws here. For a downloaded folder, that retires the version.
            var type = assembly.GetType(AppType, throwOnError: true);
            return (IExternalApplication)Activator.CreateInstance(type);
        }
        catch
        {
            AppDomain.CurrentDomain.AssemblyResolve -= handler;
            throw;
        }
    }

    static Assembly LoadFromFolder(string folder, string simpleName)
    {
        var candidate = Path.Combine(folder, simpleName + ".dll");
        // Returning null lets resolution fail normally when the folder lacks the dependency.
        return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
    }

    static void Log(string message)
    {
        try
        {
            var folder = Path.GetDirectoryName(UpdatePaths.StoreRoot());
            Directory.CreateDirectory(folder);
            // Log failures are swallowed, so logging can never stop startup. The time is local,
            // unlike the UTC bad-marker timestamp.
            File.AppendAllText(Path.Combine(folder, "loader.log"), DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
        }
        catch { }
    }
}
