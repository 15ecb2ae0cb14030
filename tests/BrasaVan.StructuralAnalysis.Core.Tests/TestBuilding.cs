using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BrasaVan.StructuralAnalysis.Core.Tests;

internal static class TestBuilding
{
    // The settings file and logs of the run go to a folder of the test's own.
    [ModuleInitializer]
    internal static void UseOwnConfigFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "brasavan-core-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }

    /// <summary>
    /// A 12 m × 8 m house of two 3 m storeys: brick walls round the outside and one across the
    /// middle, a ground slab, a first floor and a roof, corner columns and two existing beams.
    /// </summary>
    internal static ModelSnapshot TwoStoreys()
    {
        var model = new ModelSnapshot { Levels = new List<double> { 0, 3, 6 } };
        foreach (var z in new[] { 0.0, 3.0 })
        {
            model.Walls.Add(new WallLine(new Vec3(0, 0, z), new Vec3(12, 0, z), 0.25, true, z, z + 3));
            model.Walls.Add(new WallLine(new Vec3(12, 0, z), new Vec3(12, 8, z), 0.25, true, z, z + 3));
            model.Walls.Add(new WallLine(new Vec3(12, 8, z), new Vec3(0, 8, z), 0.25, true, z, z + 3));
            model.Walls.Add(new WallLine(new Vec3(0, 8, z), new Vec3(0, 0, z), 0.25, true, z, z + 3));
            model.Walls.Add(new WallLine(new Vec3(6, 0, z), new Vec3(6, 8, z), 0.15, false, z, z + 3));
            foreach (var (x, y) in new[] { (0.0, 0.0), (12.0, 0.0), (12.0, 8.0), (0.0, 8.0) })
                model.Columns.Add(new ModelSnapshot.ExistingColumn(x, y, z, z + 3, 0.3, 0.3, 0, true));
        }
        foreach (var z in new[] { 0.0, 3.0, 6.0 })
            model.Floors.Add(new FloorFootprint(Rect(z), new List<List<Vec3>>(), z, "revit", "Concrete 200", z == 6.0, 0.2, true));
        model.Beams.Add(new ModelSnapshot.ExistingBeam(0, 0, 12, 0, 3, 0.3, 0.5, "beam"));
        model.Beams.Add(new ModelSnapshot.ExistingBeam(0, 8, 12, 8, 3, 0.3, 0.5, "beam"));
        return model;
    }

    internal static List<Vec3> Rect(double z) =>
        new() { new Vec3(0, 0, z), new Vec3(12, 0, z), new Vec3(12, 8, z), new Vec3(0, 8, z) };
}
