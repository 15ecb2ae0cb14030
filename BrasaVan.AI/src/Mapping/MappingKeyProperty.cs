using System;
using System.Text.RegularExpressions;
using BrasaVan.Sustainability.Matching;

namespace BrasaVan.AI.Mapping
{
    /// <summary>Compares the concrete strength class, steel grade or timber class named in a current material
    /// and in a candidate replacement.</summary>
    public static class MappingKeyProperty
    {
        /// <summary>Describes the strength class, steel grade or timber class that the candidate lowers against
        /// the current material, or null where it lowers none.</summary>
        public static string Lowered(string nowName, string candidateName)
        {
            MaterialAttributes now = MaterialAttributeParser.Parse(nowName ?? "");
            MaterialAttributes candidate = MaterialAttributeParser.Parse(candidateName ?? "");

            // Concrete classes are compared by CylinderOf, not by their text. Only the first
            // lowered kind, in the order concrete, steel, timber, is reported.
            if (now.ConcreteGrade != null && candidate.ConcreteGrade != null
                && MaterialAttributeParser.CylinderOf(candidate.ConcreteGrade) < MaterialAttributeParser.CylinderOf(now.ConcreteGrade))
                return "strength class " + candidate.ConcreteGrade + " instead of " + now.ConcreteGrade;
            if (Lower(now.SteelGrade, candidate.SteelGrade))
                return "steel grade " + candidate.SteelGrade + " instead of " + now.SteelGrade;
            if (Lower(now.TimberClass, candidate.TimberClass))
                return "timber class " + candidate.TimberClass + " instead of " + now.TimberClass;
            return null;
        }

        /// <summary>Whether the candidate names no strength class, steel grade or timber class of a kind that
        /// the current material names.</summary>
        public static bool GradeNotStated(string nowName, string candidateName)
        {
            MaterialAttributes now = MaterialAttributeParser.Parse(nowName ?? "");
            MaterialAttributes candidate = MaterialAttributeParser.Parse(candidateName ?? "");
            // True only where the current name states a kind of grade and the candidate states
            // none of that kind. A candidate naming a class the current one lacks does not count.
            return (now.ConcreteGrade != null && candidate.ConcreteGrade == null)
                || (now.SteelGrade != null && candidate.SteelGrade == null)
                || (now.TimberClass != null && candidate.TimberClass == null);
        }

        /// <summary>A numbered grade or class of the same kind as the one the row has, with less in it.</summary>
        private static bool Lower(string now, string candidate)
        {
            // Without a grade on both sides nothing can be lowered.
            if (string.IsNullOrWhiteSpace(now) || string.IsNullOrWhiteSpace(candidate)) return false;
            // The kind is the text before the first digit, trimmed and upper-cased, so "S355"
            // gives "S" and "s235" also gives "S".
            string kindNow = Regex.Replace(now, @"\d.*", "", RegexOptions.CultureInvariant).Trim().ToUpperInvariant();
            string kindCandidate = Regex.Replace(candidate, @"\d.*", "", RegexOptions.CultureInvariant).Trim().ToUpperInvariant();
            // Only the first run of digits counts, so "C30/37" gives 30 and "2.5" gives 2.
            Match nowValue = Digits.Match(now), candidateValue = Digits.Match(candidate);
            // Grades of different kinds are never lower than each other. For example "S235"
            // against "S355" compares 235 < 355 and is lower.
            return kindNow == kindCandidate && nowValue.Success && candidateValue.Success
                && double.Parse(candidateValue.Value) < double.Parse(nowValue.Value);
        }

        private static readonly Regex Digits = new Regex(@"\d+", RegexOptions.CultureInvariant);
    }
}
