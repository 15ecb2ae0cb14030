using System.Runtime.CompilerServices;

namespace BrasaVan.AI.UI.Tests;

/// <summary>
/// Points the user's home and temp folder at a fresh folder for this run, with the Documents
/// folder that Linux's MyDocuments needs to exist, so chat history, Zaki's memory and the HTML
/// export are written there.
/// </summary>
internal static class TestHome
{
    internal static readonly string Root =
        Path.Combine(Path.GetTempPath(), "BrasaVan.AI.UI.Tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Root, "Documents"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("TMPDIR", Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        };
    }
}
