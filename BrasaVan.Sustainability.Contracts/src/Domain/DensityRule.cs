using System;
using BrasaVan.Sustainability.Contracts.Units;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// Which density a material is carried at, shared by the commit and the preview so the
    /// number on screen is the number that is used.
    /// </summary>
    public static class DensityRule
    {
        /// <summary>Where the density came from, shown beside it.</summary>
        public const string User = "user";
        public const string Model = "model";
        public const string Default = "default";

        /// <summary>Above this relative gap between the two, the comparison is allowed to speak.</summary>
        public const double WarnAbove = 0.15;

        /// <summary>
        /// The result of Resolve. IsEstimate is set only on the class-estimate branch, and Warning
        /// stays null unless the model's density disagrees.
        /// </summary>
        public sealed class Choice
        {
            public double KgM3 { get; set; }
            /// <summary>What the number is made of, written where an estimate would otherwise go
            /// unquestioned.</summary>
            public string Basis { get; set; }
            public bool IsEstimate { get; set; }
            public string Warning { get; set; }
        }

        /// <summary>
        /// Which density is used. A number typed is a number chosen, so it stands. Next comes a
        /// density stated in the material name, then the matched record's, then the one sent with
        /// a saved mapping, and last the material class's typical density, marked as an estimate.
        /// Where the model sent a density that differs from the chosen one by more than
        /// <see cref="WarnAbove"/>, the difference is stated.
        /// </summary>
        public static Choice Resolve(
            double sentDensity, string sentSource,
            double recordDensity, double? nameDensity, bool presetWithoutRecordDensity,
            string materialClass)
        {
            // Only a positive density marked "user" counts as typed, and the marker is matched
            // regardless of case.
            bool userTyped = sentDensity > 0 && string.Equals(sentSource, User, StringComparison.OrdinalIgnoreCase);
            // This is a positive density from the model that is neither typed nor marked
            // "default". Only this kind can raise the mismatch warning below.
            bool sent = sentDensity > 0 && !userTyped && !string.Equals(sentSource, Default, StringComparison.OrdinalIgnoreCase);

            // The order of the branches is the precedence. A null nameDensity compares false
            // against 0, so it falls through to the record.
            var c = userTyped ? new Choice { KgM3 = sentDensity, Basis = "Typed by the user" }
                : nameDensity > 0  ? new Choice { KgM3 = nameDensity.Value, Basis = "Stated in the material name" }
                : recordDensity > 0 ? new Choice { KgM3 = recordDensity, Basis = "Matched record" }
                : presetWithoutRecordDensity && sentDensity > 0 ? new Choice
                {
                    KgM3 = sentDensity, Basis = "Sent with the saved mapping"
                }
                : new Choice
                {
                    KgM3 = MaterialClassUnits.GetTypicalDensity(materialClass),
                    Basis = "Class estimate: " + MaterialClassUnits.TypicalDensitySource(materialClass),
                    IsEstimate = true
                };

            // The saved-mapping branch is skipped because its density is the sent one. The c.KgM3
            // > 0 guard keeps a zero class density from dividing by zero. Basis is compared as
            // literal text, so rewording it above needs the same change here. Example: sent 2400
            // against 2000 used is a 0.20 gap, above 0.15, so a warning is written.
            if (sent && c.Basis != "Sent with the saved mapping" && c.KgM3 > 0 &&
                Math.Abs(sentDensity - c.KgM3) / c.KgM3 > WarnAbove)
                c.Warning = string.Format("The model's material states {0:0} kg/m3; {1:0} kg/m3 ({2}) is used.",
                    sentDensity, c.KgM3, c.Basis.ToLowerInvariant());

            return c;
        }
    }
}
