using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Revit.Services
{
    /// <summary>
    /// Read-only GFA extraction from an opened Revit document.
    /// </summary>
    public static class RevitGfaExtractor
    {
        // Whole-word match rather than a bare substring match, so a word that merely
        // contains one of these terms does not fire.
        private static readonly Regex ExteriorHardscapeNamePattern = new Regex(
            @"\b(gangstétt|gangstett|pallur|sidewalk|walkway|footpath|pavement)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Word boundaries rather than a bare substring match.
        private static readonly Regex RoofDeckNamePattern = new Regex(
            @"\broof\s*deck\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// True when <paramref name="floor"/> should be excluded from GFA: either its
        /// FloorType's own Function is Exterior, or its floor/type name matches the
        /// exterior-hardscape vocabulary regardless of type. <paramref name="reason"/>
        /// is set only when this returns true, for logging.
        /// </summary>
        public static bool IsExteriorHardscape(Floor floor, Document doc, out string reason)
        {
            reason = null;
            // Both rules below read the type's Function and both names. The instance name alone is
            // not enough, because a type named like paving marks every instance that uses it.
            if (floor == null || doc == null) return false;

            try
            {
                var floorType = doc.GetElement(floor.GetTypeId()) as FloorType;
                Parameter functionParam = floorType?.get_Parameter(BuiltInParameter.FUNCTION_PARAM);
                if (functionParam != null && functionParam.HasValue && functionParam.AsInteger() == 1)
                    reason = "FloorType.Function=Exterior";
            }
            catch
            {
                // If the parameter cannot be read, fall through to the name check below.
            }

            // The name rule runs only when the Function check set no reason, so the Function
            // reason takes precedence in the log.
            if (reason == null
                && (ExteriorHardscapeNamePattern.IsMatch(floor.Name ?? string.Empty)
                    || ExteriorHardscapeNamePattern.IsMatch((doc.GetElement(floor.GetTypeId()) as FloorType)?.Name ?? string.Empty)))
            {
                reason = "name matched exterior-hardscape vocabulary";
            }

            return reason != null;
        }

        private static bool IsRoofDeck(Floor floor, Document doc)
        {
            if (floor == null || doc == null) return false;
            return RoofDeckNamePattern.IsMatch(floor.Name ?? string.Empty)
                || RoofDeckNamePattern.IsMatch((doc.GetElement(floor.GetTypeId()) as FloorType)?.Name ?? string.Empty);
        }

        public static double Extract(Document doc, CalculationLogger logger = null)
        {
            return Extract(doc, logger, out _);
        }

        public static double Extract(Document doc, CalculationLogger logger,
            out BrasaVan.Sustainability.Contracts.Domain.GfaExclusionSummary exclusions,
            bool countRoofDecks = false)
        {
            // A null document is the only case that throws. Every other failure below returns 0
            // with no exclusions.
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            int excludedCount = 0;
            int skippedRoofDeckCount = 0;
            double excludedM2Total = 0;
            double skippedRoofDeckM2Total = 0;
            exclusions = Sustainability.Contracts.Domain.GfaExclusionSummary.None;

            // 1. Floor elements, excluding exterior hardscape/walks/plazas (see
            //    IsExteriorHardscape above).
            double gfaM2 = 0;
            bool foundGeometry = false;
            // Set below ONLY when the geometry rule actually ran.
            BrasaVan.Sustainability.Contracts.Domain.GfaExclusionSummary geometryRuleUsed = null;
            try
            {
                var floors = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Floors)
                    .WhereElementIsNotElementType()
                    .OfType<Floor>();

                int floorCount = 0;
                int excludedFloorCount = 0;
                double excludedFloorM2 = 0;
                // Floors per level, just for the duplicate-footprint warning below.
                var floorAreasByLevel = new Dictionary<ElementId, List<(string Name, double M2)>>();
                foreach (var floor in floors)
                {
                    var areaParam = floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                    if (areaParam == null || !areaParam.HasValue) continue;

                    double areaM2 = areaParam.AsDouble() * 0.09290304; // 1 sq ft = 0.09290304 sq m

                    // Only the out reason is used here; it is non-null exactly when the floor is
                    // excluded.
                    IsExteriorHardscape(floor, doc, out string exteriorReason);

                    // Roof decks are excluded from GFA by default: a roof deck is a structural
                    // roof element that carries an occupiable surface, not occupiable floor area.
                    // countRoofDecks is the explicit opt-in for a project that counts decks.
                    bool isSkippedRoofDeck = false;
                    // The exterior rule wins over the roof-deck rule. A floor that matches both is
                    // always excluded as exterior, even when countRoofDecks is set.
                    if (exteriorReason == null && IsRoofDeck(floor, doc))
                    {
                        exteriorReason = "roof deck, not occupiable floor area";
                        isSkippedRoofDeck = true;
                    }
                    // When countRoofDecks is set, the deck is still tallied in the roof-deck
                    // counters. Clearing the reason then lets it fall through and be added to GFA.
                    if (isSkippedRoofDeck && countRoofDecks)
                    {
                        skippedRoofDeckCount++;
                        skippedRoofDeckM2Total += areaM2;
                        exteriorReason = null;
                    }

                    if (exteriorReason != null)
                    {
                        excludedFloorCount++;
                        excludedFloorM2 += areaM2;
                        // Roof decks and exterior floors are tallied separately for the summary.
                        // Both still add to the pass-1 excluded totals.
                        if (isSkippedRoofDeck) skippedRoofDeckCount++;
                        else excludedCount++;
                        if (isSkippedRoofDeck) skippedRoofDeckM2Total += areaM2;
                        else excludedM2Total += areaM2;
                        string excludeMsg = $"[RevitGfaExtractor] Floor {floor.Id}: '{floor.Name}' EXCLUDED from GFA ({areaM2:N2} m^2, {exteriorReason})";
                        logger?.LogInfo(excludeMsg);
                        DalmeZa.DortaRex.Instance.Info(excludeMsg);
                        continue;
                    }

                    gfaM2 += areaM2;
                    floorCount++;
                    string floorMsg = $"[RevitGfaExtractor] Floor {floor.Id}: '{floor.Name}' contributes {areaM2:N2} m^2 " +
                                      $"(running total {gfaM2:N2} m^2)";
                    logger?.LogInfo(floorMsg);
                    DalmeZa.DortaRex.Instance.Info(floorMsg);

                    try
                    {
                        var levelId = floor.LevelId;
                        // Floors with no level never enter the duplicate check, but their area is
                        // already in GFA.
                        if (levelId != null && levelId != ElementId.InvalidElementId)
                        {
                            if (!floorAreasByLevel.TryGetValue(levelId, out var levelFloors))
                                floorAreasByLevel[levelId] = levelFloors = new List<(string Name, double M2)>();
                            levelFloors.Add((floor.Name, areaM2));
                        }
                    }
                    catch
                    {
                        // Floor.LevelId not available for this element; the duplicate-footprint
                        // check is simply skipped for it, GFA itself is already counted above.
                    }
                }

                string floorSummary = $"[RevitGfaExtractor] Pass 1 (floors): {floorCount} Floor element(s), {gfaM2:N2} m^2 total " +
                                      $"({excludedFloorCount} exterior floor(s) excluded, {excludedFloorM2:N2} m^2)";
                logger?.LogInfo(floorSummary);
                DalmeZa.DortaRex.Instance.Info(floorSummary);

                // This flag is recomputed after the geometry rule, because that rule may replace
                // the total.
                foundGeometry = gfaM2 > 0;

                // Duplicate-footprint warning: when two floors on the same level have nearly
                // the same area (within 3%), this is usually the same physical floor counted
                // twice, e.g. a structural deck and its finish topping modelled as separate
                // Floor elements. Both are still counted above; the pair is only flagged for a
                // human to verify against the real geometry.
                foreach (var levelEntry in floorAreasByLevel)
                {
                    var levelFloors = levelEntry.Value;
                    for (int i = 0; i < levelFloors.Count; i++)
                    {
                        // Starting j at i + 1 compares each pair once and never a floor with
                        // itself.
                        for (int j = i + 1; j < levelFloors.Count; j++)
                        {
                            double a = levelFloors[i].M2, b = levelFloors[j].M2;
                            if (a <= 0 || b <= 0) continue;
                            // The difference is taken relative to the larger area. For 100 and
                            // 97.5 m² this gives 2.5 / 100 = 0.025, which is flagged; for 100 and
                            // 96 m² it gives 0.04, which is not.
                            double relDiff = Math.Abs(a - b) / Math.Max(a, b);
                            if (relDiff <= 0.03)
                            {
                                string warnMsg = $"[RevitGfaExtractor] Possible duplicate footprint at level {levelEntry.Key}: " +
                                    $"'{levelFloors[i].Name}' ({a:N2} m^2) and '{levelFloors[j].Name}' ({b:N2} m^2) are {relDiff:P1} apart, likely the same physical floor counted twice (a " +
                                    $"structural deck plus its topping), both are still included in GFA above, " +
                                    $"not auto-excluded, check against the real geometry before acting on this.";
                                logger?.LogWarning(warnMsg);
                                DalmeZa.DortaRex.Instance.Warn(warnMsg);
                            }
                        }
                    }
                }

                // When the geometry rule produces a result it supersedes the name-based total;
                // sheltered/external/other-open areas enter GFA only when countRoofDecks is set.
                RevitGfaGeometry.Outcome geometryOutcome = RevitGfaGeometry.TryCompute(doc, logger);
                // A null outcome means the geometry rule did not apply, and the name-based total
                // stands.
                if (geometryOutcome != null)
                {
                    var geom = geometryOutcome.Result;
                    double nameBasedGfa = gfaM2;
                    // For example, 800 m² enclosed, 50 sheltered, 30 external and 20 other-open
                    // gives 800 m² by default and 900 m² with countRoofDecks.
                    gfaM2 = geom.EnclosedM2
                        + (countRoofDecks ? (geom.ShelteredM2 + geom.ExternalM2 + geom.OtherOpenM2) : 0d);
                    geometryRuleUsed = new BrasaVan.Sustainability.Contracts.Domain.GfaExclusionSummary(
                        geometryOutcome.Floors.Count(f =>
                            f.Result.OtherOpenM2 + f.Result.ExternalM2 > 0.01),
                        geom.ExternalM2 + geom.OtherOpenM2,
                        0,
                        0d,
                        countRoofDecks,
                        geom.EnclosedM2,
                        geom.ShelteredM2,
                        geom.ExternalM2,
                        geom.OtherOpenM2,
                        geom.NotCheckedCount,
                        geom.EnclosureNotCheckedCount);
                    string geomMsg = $"[RevitGfaExtractor] Geometry rule: GFA {gfaM2:N2} m^2 (name rules said {nameBasedGfa:N2} m^2)";
                    logger?.LogInfo(geomMsg);
                    DalmeZa.DortaRex.Instance.Info(geomMsg);
                    foundGeometry = gfaM2 > 0;
                }

                // No floor area, fall back to the sum of Room areas
                if (gfaM2 == 0)
                {
                    // Rooms are reached only when floors and the geometry rule together produced
                    // exactly 0. That includes the case where every floor was excluded.
                    var rooms = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .WhereElementIsNotElementType();

                    foreach (var room in rooms)
                    {
                        var areaParam = room.get_Parameter(BuiltInParameter.ROOM_AREA);
                        if (areaParam != null && areaParam.HasValue)
                        {
                            // Room areas are also in square feet: 1000 ft² becomes 92.90304 m².
                            double areaM2 = areaParam.AsDouble() * 0.09290304;
                            gfaM2 += areaM2;
                        }
                    }
                }

                // Still 0, estimate from levels × typical floor area
                if (gfaM2 == 0)
                {
                    logger?.LogWarning("No floors or rooms found, estimating GFA from levels");

                    // Use the first floor's area as the typical floor area
                    var floor = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Floors)
                        .WhereElementIsNotElementType()
                        .OfType<Floor>()
                        .Where(f => !IsExteriorHardscape(f, doc, out _) && (countRoofDecks || !IsRoofDeck(f, doc)))
                        .FirstOrDefault();

                    // This picks the first floor the collector returns that passes the exterior
                    // and roof-deck rules.
                    if (floor != null)
                    {
                        var areaParam = floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                        if (areaParam != null && areaParam.HasValue)
                        {
                            double typicalM2 = areaParam.AsDouble() * 0.09290304;
                            int levelCount = new FilteredElementCollector(doc)
                                .OfClass(typeof(Level)).GetElementCount();
                            // With no levels, the floor counts once. For example, 250 m² × 4
                            // levels = 1000 m².
                            gfaM2 = typicalM2 * Math.Max(1, levelCount);
                            logger?.LogInfo($"GFA estimate: {typicalM2:N2} m² × {levelCount} levels = {gfaM2:N2} m²");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.LogWarning($"Error extracting GFA: {ex.Message}");
                // Any partial floor or room total is discarded on error.
                gfaM2 = 0;
                foundGeometry = false;
            }

            Sustainability.Contracts.Domain.GfaExclusionSummary summary;
            // Room and level fallbacks leave foundGeometry false, so their area is returned with
            // an empty exclusion summary. The geometry summary, when present, replaces the
            // name-rule counts.
            if (!foundGeometry) summary = Sustainability.Contracts.Domain.GfaExclusionSummary.None;
            else summary = geometryRuleUsed ?? new BrasaVan.Sustainability.Contracts.Domain.GfaExclusionSummary(
                skippedRoofDeckCount,
                skippedRoofDeckM2Total,
                excludedCount,
                excludedM2Total,
                countRoofDecks,
                0d,
                0d,
                0d,
                0d,
                0,
                0);
            exclusions = summary;
            return gfaM2;
        }
    }
}
