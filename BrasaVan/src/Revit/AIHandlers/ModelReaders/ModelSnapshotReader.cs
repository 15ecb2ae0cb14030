using System.IO;
using Autodesk.Revit.DB;
using BrasaVan.StructuralAnalysis.Core.Layout;

namespace BrasaVan.Revit.AIHandlers.ModelReaders;

// One port over every element channel of the model — walls, floors, openings,
// stairs, levels, shafts, rooms, columns, beams and foundations.
//
// A snapshot is persisted content-addressed by its OWN Id(), so the name of the
// file and the id handed back can never disagree.
internal static class ModelSnapshotReader
{
    /// <summary>
    /// Each channel is collected independently from the host and its links; reading does not save
    /// anything.
    /// </summary>
    internal static ModelSnapshot Read(Document doc)
    {
        var (realStairs, stairInfos) = RealStairs.CollectDetailed(doc);
        var (shafts,     shaftTops)  = RealShaftOpenings.CollectDetailed(doc);
        var foundation = RealLevels.FoundationLevel(doc);
        var (beams, excluded) = RealBeams.Collect(doc);
        var snapshot = new ModelSnapshot
        {
            Walls              = RealWallLines.Collect(doc),
            Floors             = RealFloorOutlines.CollectDetailed(doc),
            Openings           = RealWallOpenings.Collect(doc),
            StairFootprints    = realStairs,
            Stairs             = stairInfos,
            Levels             = RealLevels.Collect(doc),
            // null when no foundation level was found.
            FoundationLevelZ   = foundation?.Elevation,
            FoundationLevelName = foundation?.Name,
            ShaftFootprints    = shafts,
            ShaftTops          = shaftTops,
            Rooms              = RealRooms.CollectNamed(doc),
            Columns            = RealColumns.Collect(doc),
            Beams              = beams,
            BeamsExcludedByReader = excluded,
            Foundations        = RealFoundations.Collect(doc),
        };
        return snapshot;
    }

    // The file name and the returned id both derive from the snapshot's OWN Id().
    internal static string Save(ModelSnapshot snapshot)
    {
        var id = snapshot.Id();
        try
        {
            var folder = Path.Combine(LogFolder(), "snapshots");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, id + ".json");
            // Same content gives the same id, so an existing file already holds this snapshot and
            // is not rewritten.
            if (!File.Exists(path)) File.WriteAllText(path, snapshot.ToJson());
        }
        catch { }   // the log is diagnostics — never the reason a layout fails
        // The id is returned even when the write failed, so it may name no file on disk.
        return id;
    }

    // Next to the session log so the id in a finding resolves to one file.
    private static string LogFolder()
    {
        try
        {
            // Any failure or empty path from the logger falls back to a BrasaVan folder under My
            // Documents.
            var logPath = DalmeZa.DortaRex.Instance.CurrentSessionLogPath;
            if (!string.IsNullOrEmpty(logPath))
                return Path.GetDirectoryName(logPath)!;
        }
        catch { }
        return Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.MyDocuments), "BrasaVan");
    }
}
