using System;

namespace SoltaTor.Services
{
    /// <summary>The license server's answer to one validation.</summary>
    public enum LicenseServerAnswer
    {
        Valid,
        Invalid,
        Unreachable,
    }

    public enum LicenseOutcome
    {
        /// <summary>The server accepted the license.</summary>
        Valid,
        /// <summary>The server refused the license.</summary>
        Invalid,
        /// <summary>The server was unreachable; a recent check on this machine carries the license.</summary>
        AcceptedOnGracePeriod,
        /// <summary>The server was unreachable and nothing cached applies.</summary>
        Offline,
        /// <summary>The server was unreachable and the cached check is too old or the license has ended.</summary>
        OfflineExpired,
    }

    /// <summary>
    /// Turns the server's answer and the offline validation cache into a decision. Only the
    /// server can grant a license: an Invalid answer is never accepted, and an unreachable server
    /// is bridged only by a recent Valid answer cached for the same email and machine.
    /// </summary>
    public static class OfflineLicenseGrace
    {
        /// <summary>How long a Valid answer carries the license while the server can't be reached.</summary>
        public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(7);

        public static LicenseDecision Decide(LicenseServerAnswer answer, string message, LicenseValidationRecord cached,
            string email, string machineHash, DateTime nowUtc)
        {
            if (answer == LicenseServerAnswer.Valid)
                return new LicenseDecision(LicenseOutcome.Valid, null, "License validated by the server.", null);

            if (answer == LicenseServerAnswer.Invalid)
                return new LicenseDecision(LicenseOutcome.Invalid, message, "License refused by the server: " + message, null);

            if (cached == null ||
                !string.Equals(cached.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                cached.MachineHash != machineHash)
            {
                return new LicenseDecision(LicenseOutcome.Offline,
                    "Could not reach the license server. Check your internet connection and try again.",
                    "Server unreachable and no cached validation for this email and machine: " + message, null);
            }

            TimeSpan age = nowUtc - cached.ValidatedUtc;
            if (age < TimeSpan.Zero || age > GracePeriod || cached.LicenseEndUtc <= nowUtc)
            {
                return new LicenseDecision(LicenseOutcome.OfflineExpired,
                    "Could not reach the license server, and your license has to be checked online again. " +
                    "Connect to the internet and try again.",
                    $"Server unreachable; cached validation of {cached.ValidatedUtc:u} (license end {cached.LicenseEndUtc:u}) is no longer usable: {message}",
                    cached);
            }

            return new LicenseDecision(LicenseOutcome.AcceptedOnGracePeriod, null,
                $"last validated {cached.ValidatedUtc:u}, grace ends {cached.ValidatedUtc + GracePeriod:u}: {message}", cached);
        }
    }
}
