/*
 * Stores the result of the last successful license check as a JSON file in the user's roaming
 * application data, and reads it back. RecordSuccess overwrites the file with the email, the name,
 * a salted hash of the machine fingerprint and UTC timestamps. Load turns the file back into a
 * LicenseValidationRecord, and Clear deletes it. File errors are logged and swallowed, and stored
 * times pass through ToUtc. LicenseValidationRecord and LicenseDecision are immutable carriers for
 * a cached check and for an outcome with its separate user and log texts.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DalmeZa;
using Newtonsoft.Json;

namespace SoltaTor.Services
{
    /// <summary>
    /// The offline validation cache, kept as a plain JSON file under the user's
    /// application data folder.
    /// </summary>
    public static class LicenseValidationCache
    {
        /// <summary>
        /// The path is recomputed on every access and sits in the current user's roaming
        /// ApplicationData folder.
        /// </summary>
        private static string CachePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrasaVan", "license-validation.json");

        /// <summary>
        /// SHA-256 of the machine fingerprint, salted, so the raw fingerprint is never stored.
        /// </summary>
        public static string HashMachineId(string fingerprint)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The fixed prefix ties the hash to this use, so the same fingerprint hashed
                // elsewhere gives a different value. The digest is written as 64 lowercase hex
                // characters, and a null fingerprint hashes the prefix alone.
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes("BrasaVan.License:" + fingerprint));
                var sb = new StringBuilder(bytes.Length * 2);
                foreach (byte b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static LicenseValidationRecord Load()
        {
            try
            {
                if (!File.Exists(CachePath)) return null;

                CacheFile json = JsonConvert.DeserializeObject<CacheFile>(File.ReadAllText(CachePath));
                // A file without an email counts as no cache at all, the same as a missing file.
                if (json == null || string.IsNullOrEmpty(json.Email)) return null;

                // Times are normalized to UTC because Json.NET may read them back as Local or
                // Unspecified, depending on how they were written. A missing lastValidatedUtc
                // becomes DateTime.MinValue.
                return new LicenseValidationRecord(
                    json.Email,
                    json.MachineHash,
                    ToUtc(json.ValidatedUtc),
                    json.LicenseEndUtc == null ? (DateTime?)null : ToUtc(json.LicenseEndUtc.Value),
                    json.Name);
            }
            catch (Exception ex)
            {
                // Unreadable or malformed JSON is logged and reported as no cache, so a corrupt
                // file never stops the caller.
                DortaRex.Instance?.Warn("[LicenseValidationCache] Could not read " + CachePath + ": " + ex.Message);
                return null;
            }
        }

        public static void RecordSuccess(string email, string name, string fingerprint, DateTime? licenseEndUtc, DateTime nowUtc)
        {
            try
            {
                // The whole file is replaced each time, so only the latest success is kept. The
                // email is trimmed, and only the hashed fingerprint is written.
                var json = new CacheFile
                {
                    Email = email?.Trim(),
                    Name = name,
                    MachineHash = HashMachineId(fingerprint),
                    ValidatedUtc = nowUtc,
                    LicenseEndUtc = licenseEndUtc == null ? (DateTime?)null : ToUtc(licenseEndUtc.Value),
                };

                // Creates the application folder on the first save; this does nothing when the
                // folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                File.WriteAllText(CachePath, JsonConvert.SerializeObject(json, Formatting.Indented));
            }
            catch (Exception ex)
            {
                DortaRex.Instance?.Warn("[LicenseValidationCache] Could not save " + CachePath + ": " + ex.Message);
            }
        }

        public static void Clear()
        {
            try
            {
                // A missing file is not an error, so calling Clear twice is harmless.
                if (File.Exists(CachePath)) File.Delete(CachePath);
            }
            catch (Exception ex)
            {
                DortaRex.Instance?.Warn("[LicenseValidationCache] Could not delete " + CachePath + ": " + ex.Message);
            }
        }

        // Local values are converted; values without a zone are taken as UTC.
        private static DateTime ToUtc(DateTime value) =>
            value.Kind == DateTimeKind.Local ? value.ToUniversalTime() :
            value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) :
            value;

        /// <summary>
        /// The JsonProperty names fix the keys on disk, so renaming these properties doesn't change
        /// the file format. Note that ValidatedUtc is stored under lastValidatedUtc.
        /// </summary>
        private sealed class CacheFile
        {
            [JsonProperty("email")] public string Email { get; set; }
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("machineHash")] public string MachineHash { get; set; }
            [JsonProperty("lastValidatedUtc")] public DateTime ValidatedUtc { get; set; }
            [JsonProperty("licenseEndUtc")] public DateTime? LicenseEndUtc { get; set; }
        }
    }

    /// <summary>
    /// An immutable snapshot of one cached validation, as Load returns it. MachineHash holds the
    /// salted hash, never the raw fingerprint.
    /// </summary>
    public sealed class LicenseValidationRecord
    {
        public LicenseValidationRecord(string email, string machineHash, DateTime validatedUtc, DateTime? licenseEndUtc, string name = null)
        {
            Email = email;
            MachineHash = machineHash;
            ValidatedUtc = validatedUtc;
            LicenseEndUtc = licenseEndUtc;
            Name = name;
        }

        public string Email { get; }
        public string MachineHash { get; }
        public DateTime ValidatedUtc { get; }

        /// <summary>UTC.</summary>
        public DateTime? LicenseEndUtc { get; }
        public string Name { get; }
    }

    public sealed class LicenseDecision
    {
        /// <summary>
        /// Pairs an outcome with separate texts for the user and the log, plus the cached record it
        /// was based on.
        /// </summary>
        public LicenseDecision(LicenseOutcome outcome, string userMessage, string logReason, LicenseValidationRecord record)
        {
            Outcome = outcome;
            UserMessage = userMessage;
            LogReason = logReason;
            Record = record;
        }

        public LicenseOutcome Outcome { get; }

        /// <summary>What the user is shown. Null when the user shouldn't see anything.</summary>
        public string UserMessage { get; }

        /// <summary>What goes to the log. Kept separate from UserMessage so that the log keeps the
        /// detail while the user gets an actionable instruction instead.</summary>
        public string LogReason { get; }

        public LicenseValidationRecord Record { get; }

        /// <summary>
        /// Acceptance during the grace period counts the same as Valid; every other outcome is
        /// refused.
        /// </summary>
        public bool IsAccepted => Outcome == LicenseOutcome.Valid || Outcome == LicenseOutcome.AcceptedOnGracePeriod;
    }
}
