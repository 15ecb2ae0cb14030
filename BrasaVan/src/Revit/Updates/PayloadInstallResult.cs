namespace BrasaVan.Revit.Updates;

/// <summary>What PayloadInstaller.InstallAsync did with a payload.</summary>
public enum PayloadInstallResult
{
    Installed,
    AlreadyPresent,
    HashMismatch
}
