/*
 * Turns an SSDResult into an OptSnapshot of metadata, totals and per-category figures, writes it
 * to disk as JSON and reads it back the same way. SaveSnapshot builds the snapshot through
 * BuildBreakdown, writes the file and records the path in SelectedOptFilePath. LoadSnapshot
 * reverses the write. ValidateOptFile wraps LoadSnapshot and reports any failure as false instead
 * of throwing. One settings object serves both directions, so names written in camelCase are
 * matched when read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrasaVan.Sustainability.Contracts;
using BrasaVan.Sustainability.Contracts.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// OPT File Service
    /// Handles loading and saving OPT (BrasaVan Project) snapshot files
    /// 
    /// File Format: JSON-based snapshot file with all analysis data
    /// Maps from Contracts types (OptSnapshot, MetadataModel, etc.)
    /// </summary>
    public class OptFileService
    {
        /// <summary>
        /// Omitted nulls mean properties missing from a file load as their type defaults rather
        /// than failing.
        /// </summary>
        private readonly JsonSerializerSettings _jsonSettings;

        public OptFileService()
        {
            _jsonSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
        }

        /// <summary>
        /// Save analysis result as an OPT snapshot file
        /// </summary>
        public void SaveSnapshot(
            string filePath,
            SSDResult analysisResult,
            string projectName,
            string revitProjectPath)
        {
            // Checked before anything is built, so a null result writes no file and leaves
            // SelectedOptFilePath unchanged.
            if (analysisResult == null)
                throw new ArgumentNullException(nameof(analysisResult));

            // Each save gets a new AnalysisId and the local time, so saving the same result twice
            // gives two distinguishable snapshots. A null project name becomes "Untitled Project"
            // and a null Revit path becomes empty.
            var snapshot = new OptSnapshot
            {
                Metadata = new MetadataModel
                {
                    Timestamp = DateTime.Now,
                    ProjectName = projectName ?? "Untitled Project",
                    RevitProjectPath = revitProjectPath ?? "",
                    BrasaVanVersion = VersionInfo.Current,
                    AnalysisId = Guid.NewGuid()
                },

                Metrics = new MetricsModel
                {
                    TotalCost = analysisResult.TotalLifecycleCost,
                    MaterialCost = analysisResult.MaterialCost,
                    TotalCarbon = analysisResult.TotalCarbon,
                    TotalCarbonCost = analysisResult.TotalCarbonCost,
                    TotalOperationalEnergy = analysisResult.TotalOperationalEnergy,
                    TotalOperationalCost = analysisResult.TotalOperationalCost,
                    HeatingEnergy = analysisResult.HeatingEnergy,
                    CoolingEnergy = analysisResult.CoolingEnergy,
                    HeatingCost = analysisResult.HeatingCost,
                    CoolingCost = analysisResult.CoolingCost,
                    GrossFloorArea = analysisResult.GrossFloorArea,
                    TotalVolume = analysisResult.TotalVolume,
                    TotalElements = analysisResult.TotalElements,
                    R_SSD = analysisResult.R_SSD,
                    R_SSD_Rating = analysisResult.GetRating(),
                    AverageCapacityRatio = analysisResult.AverageCapacityRatio
                },

                Breakdown = BuildBreakdown(analysisResult),

                ThermalData = new ThermalDataModel
                {
                    ClimateCity = "Not stored in Alpha",
                    ElectricityPrice = 0.15
                }
            };

            // Serialize to JSON
            string json = JsonConvert.SerializeObject(snapshot, _jsonSettings);

            // Write to file
            File.WriteAllText(filePath, json);
            // The snapshot just written is the one offered for comparison (Add snapshot).
            SelectedOptFilePath = filePath;
        }

        /// <summary>The OPT file last saved or picked to compare against; null until then.</summary>
        public string SelectedOptFilePath { get; set; }

        /// <summary>True when the path names an existing file that reads as an OPT snapshot.</summary>
        public bool ValidateOptFile(string filePath)
        {
            // File.Exists is false for null or empty paths too; these cheap checks avoid throwing
            // for the common missing-file case.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return false;
            // Read, parse and null-result errors all become false, and so does a file that parses
            // but carries no Metadata.
            try { return LoadSnapshot(filePath).Metadata != null; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Load a snapshot from an OPT file
        /// </summary>
        public OptSnapshot LoadSnapshot(string filePath)
        {
            // A null or empty path also lands here as FileNotFoundException, because File.Exists
            // returns false for it.
            if (!File.Exists(filePath))
                throw new FileNotFoundException($"Snapshot file not found: {filePath}");

            string json = File.ReadAllText(filePath);
            var snapshot = JsonConvert.DeserializeObject<OptSnapshot>(json, _jsonSettings);

            // JsonConvert returns null for empty text or a literal null, so such a file is
            // rejected here rather than handed on.
            if (snapshot == null)
                throw new InvalidOperationException("Failed to deserialize snapshot file");

            return snapshot;
        }

        private BreakdownModel BuildBreakdown(SSDResult result)
        {
            var breakdown = new BreakdownModel();

            // Build cost by category
            foreach (var cat in result.CategoryBreakdown)
            {
                // The indexer overwrites, so if two entries share a category name, the later cost
                // wins in this map while both stay in CategoryBreakdowns.
                breakdown.CostByCategory[cat.Category] = cat.MaterialCost;
            }

            // Build detailed category breakdowns
            foreach (var cat in result.CategoryBreakdown)
            {
                // TotalCost adds carbon cost to material cost but leaves out operational energy
                // cost: material 1000 and carbon cost 200 give 1200, whatever
                // OperationalEnergyCost holds.
                breakdown.CategoryBreakdowns.Add(new CategoryBreakdownItem
                {
                    Category = cat.Category,
                    ElementCount = cat.ElementCount,
                    MaterialCost = cat.MaterialCost,
                    TotalCarbon = cat.TotalCarbon,
                    TotalCarbonCost = cat.TotalCarbonCost,
                    TotalCost = cat.MaterialCost + cat.TotalCarbonCost,
                    OperationalEnergy = cat.OperationalEnergy,
                    OperationalEnergyCost = cat.OperationalEnergyCost,
                    AverageConfidence = cat.AverageConfidence
                });
            }

            // Carbon by lifecycle stage
            breakdown.CarbonByLifecycle = new Dictionary<string, double>
            {
                ["Production"] = result.TotalCarbon * 0.7,
                ["Transport"] = result.TotalCarbon * 0.15,
                ["Installation"] = result.TotalCarbon * 0.1,
                ["EOL"] = result.TotalCarbon * 0.05
            };

            return breakdown;
        }
    }
}
