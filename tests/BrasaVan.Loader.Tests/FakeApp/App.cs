using Autodesk.Revit.UI;

namespace BrasaVan.Revit;

/// <summary>Test double of BrasaVan's application: its start-up answers what the test sets.</summary>
public class App : IExternalApplication
{
    public static Result StartupResult { get; set; } = Result.Succeeded;
    public static int Starts { get; set; }

    public Result OnStartup(UIControlledApplication application)
    {
        Starts++;
        return StartupResult;
    }

    public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
}
