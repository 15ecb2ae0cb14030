/*
 * Checks OfflineLicenseGrace.Decide against a fixed clock when the server is unreachable. A cached
 * record bridges the outage only if it matches the email, which differs here only in case, and the
 * hashed machine id. The record must also be recent and its licence must not have ended.
 */
using SoltaTor.Services;
using Xunit;

public class OfflineLicenseGraceTests
{
    /// <summary>
    /// A fixed clock makes record ages exact.
    /// </summary>
    private static readonly DateTime Now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
    private static readonly string Machine = LicenseValidationCache.HashMachineId("machine-1");

    /// <summary>
    /// By default the record is for the same machine, validated one day ago, with no licence end.
    /// </summary>
    private static LicenseValidationRecord Record(string machine = null, double daysAgo = 1, DateTime? licenseEnd = null) =>
        new LicenseValidationRecord("user@example.test", machine ?? Machine, Now.AddDays(-daysAgo), licenseEnd, "User");

    private static LicenseOutcome Decide(LicenseServerAnswer answer, LicenseValidationRecord record) =>
        OfflineLicenseGrace.Decide(answer, "server said so", record, "User@Example.test", Machine, Now).Outcome;

    [Fact]
    public void Unreachable_server_is_bridged_only_by_a_fresh_record_for_the_same_email_and_machine()
    {
        var fresh = OfflineLicenseGrace.Decide(LicenseServerAnswer.Unreachable, "down", Record(), "User@Example.test", Machine, Now);
        Assert.Equal(LicenseOutcome.AcceptedOnGracePeriod, fresh.Outcome);
        Assert.True(fresh.IsAccepted);
        Assert.Equal("User", fresh.Record.Name);

        Assert.Equal(LicenseOutcome.Offline, Decide(LicenseServerAnswer.Unreachable, Record(machine: LicenseValidationCache.HashMachineId("machine-2"))));
        // A record validated 8 days ago is too old, while 1 day ago is accepted.
        Assert.Equal(LicenseOutcome.OfflineExpired, Decide(LicenseServerAnswer.Unreachable, Record(daysAgo: 8)));
        // The licence ended an hour before now, so a fresh validation does not help.
        Assert.Equal(LicenseOutcome.OfflineExpired, Decide(LicenseServerAnswer.Unreachable, Record(licenseEnd: Now.AddHours(-1))));
    }
}
