using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Domain.Hms;
using BrasaVan.Sustainability.Contracts.Units;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>Reflects a chosen building category onto the other two inputs. The category is a shortcut, not
    /// a constraint: it writes one position, the designer can move any of them, and what is there always wins.</summary>
    public static class BuildingCategoryPresets
    {
        /// <summary>Building type and energy use for each category, side by side.</summary>
        public static readonly IReadOnlyList<(HmsBuildingCategory Category, string BuildingType, string EnergyUse)> Table
            = new (HmsBuildingCategory, string, string)[]
            {
                (HmsBuildingCategory.ResidentialHousing,            "Residential", "Residential"),
                (HmsBuildingCategory.MultiFamilyHousing, "Residential", "Residential"),
                (HmsBuildingCategory.RowHouseOrDuplex,        "Residential", "Residential"),
                (HmsBuildingCategory.SmallCommercial,            "D1 Retail shops",         "Retail"),
                (HmsBuildingCategory.OfficeOrSchool,                 "Office",                  "Office"),
                (HmsBuildingCategory.RetailCentreOrHotel,       "D2 Department stores",    "Retail"),
                (HmsBuildingCategory.PublicBuilding,      "C3 Public circulation (museums)", "Office")
            };

        /// <summary>
        /// A category absent from Table falls back to "Residential", the same as the first three
        /// rows.
        /// </summary>
        public static string BuildingType(HmsBuildingCategory category)
            => Table.Where(r => r.Category == category).Select(r => r.BuildingType).FirstOrDefault() ?? "Residential";

        public static string EnergyUse(HmsBuildingCategory category)
            => Table.Where(r => r.Category == category).Select(r => r.EnergyUse).FirstOrDefault() ?? "Residential";

        /// <summary>The note printed under the load table, naming what the category wrote.</summary>
        public static string Note(HmsBuildingCategory category)
        {
            var type = BuildingType(category);
            var load = ImposedLoadPresets.StartValue(type);
            // Invariant formatting keeps a dot as the decimal sign whatever the UI culture, so a
            // load of 2.5 prints "2.5 kN/m²". When the type has no start value, only the type name
            // is shown.
            var loadText = load.HasValue ? FormattableString.Invariant($"{type}, {load.Value:0.0} kN/m²") : type;
            return "Sets the live load (" + loadText + ") and the energy use (" + EnergyUse(category) + "). " +
                   "Change either in its own section.";
        }
    }

    /// <summary>The building type and the energy use are independent values; these helpers keep them in step
    /// only where a value of the same name exists on the other side.</summary>
    public static class BuildingUseSync
    {
        /// <summary>
        /// Matching ignores case and returns null when nothing matches. The options must not be
        /// null.
        /// </summary>
        private static string? Find(IEnumerable<string> options, string name)
            => options.FirstOrDefault(o => string.Equals(o, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>The energy use of the same name as the building type. Null if the type is blank or has no
        /// energy use of its own.</summary>
        public static string? EnergyUseForType(string buildingType, IEnumerable<string> energyUses)
        {
            if (string.IsNullOrWhiteSpace(buildingType)) return null;
            return Find(energyUses, buildingType);
        }

        /// <summary>The building type of the same name as an energy use changed by hand. Null when the current type
        /// has no energy use of its own, so the type is kept as it is.</summary>
        public static string? TypeForEnergyUse(string energyUse, string currentType,
            IEnumerable<string> buildingTypes, IEnumerable<string> energyUses)
        {
            // A blank hand-set energy use never moves the type.
            if (string.IsNullOrWhiteSpace(energyUse)) return null;
            if (Find(energyUses, currentType) == null) return null;   // no baseload of its own to pick up
            // A type is returned only on an exact name match, ignoring case. A type named
            // differently from every energy use is never picked.
            return Find(buildingTypes, energyUse);
        }

        /// <summary>What the two say together: null when they match, otherwise a note on how they differ.</summary>
        public static string? IndependenceNote(string buildingType, string energyUse, IEnumerable<string> energyUses)
        {
            // Equality ignores case, so "office" and "Office" count as matching and give no note.
            if (string.Equals(buildingType, energyUse, StringComparison.OrdinalIgnoreCase)) return null;
            // Telling the two cases apart lets the note explain why the energy use no longer
            // follows the type.
            if (Find(energyUses, buildingType) == null)
                return "Building type " + buildingType + " has no matching energy use, so the energy use " + energyUse + " is set on its own.";
            return "Building type " + buildingType + " and energy use " + energyUse + " are set independently.";
        }
    }
}
