/*
 * Fleet job and speed display: the configuration is validated, saved and loaded again, the poll
 * schedule takes enabled drives in turn and backs off a failing one, and speed converts to rpm.
 */
using MelriDor.Fleet;
using Xunit;

namespace MelriDor.Tests;

/// <summary>
/// Checks fleet configuration, poll scheduling and speed display together; the file tests write
/// under the temp directory and do not delete what they create.
/// </summary>
public class FleetTests
{
    [Fact]
    public void Fleet_configuration_round_trips_through_its_file()
    {
        // A fresh GUID-named folder that does not exist yet, so the round trip passes only if Save
        // copes with a missing directory.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "fleet.json");
        var configuration = FleetConfiguration.CreateDefault();
        var second = configuration.CreateAdditionalDrive();
        second.Name = "Pump";
        configuration.Drives.Add(second);

        configuration.Save(path);
        // Load reports problems through the out warning instead of throwing; null means the file
        // loaded as saved.
        var loaded = FleetConfiguration.Load(out string? warning, path);

        Assert.Null(warning);
        // Expects the default drive at address 1, then the added drive with its address unchanged,
        // in list order.
        Assert.Equal(new byte[] { 1, second.Address }, loaded.Drives.Select(drive => drive.Address));
        Assert.Equal("Pump", loaded.Drives[1].Name);
    }

    [Fact]
    public void Invalid_fleet_is_refused_on_save_and_replaced_by_the_default_on_load()
    {
        string path = Path.GetTempFileName();
        var configuration = FleetConfiguration.CreateDefault();
        // The copy keeps drive 0's address, giving the duplicate of address 1; drive 0 then asks
        // for RPM with zero poles, a second problem.
        configuration.Drives.Add(configuration.Drives[0].Copy());
        configuration.Drives[0].SpeedUnit = SpeedDisplayUnit.MechanicalRpm;
        configuration.Drives[0].MotorPoles = 0;

        var problems = configuration.Validate();
        Assert.Contains("Drive address 1 is duplicated.", problems);
        Assert.Contains(problems, problem => problem.Contains("RPM requires a pole count"));
        // An invalid fleet must not be written: Save is expected to throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => configuration.Save(path));

        // An empty drive list is outside the allowed 1 to 30, so Load warns and falls back to a
        // single default drive.
        File.WriteAllText(path, "{ \"Drives\": [] }");
        var loaded = FleetConfiguration.Load(out string? warning, path);
        Assert.Contains("between 1 and 30 drives", warning);
        Assert.Single(loaded.Drives);
    }

    [Fact]
    public void Poll_schedule_skips_disabled_drives_and_backs_off_after_repeated_failures()
    {
        // B is disabled, so only 1 and 3 should ever be handed out.
        var drives = new[]
        {
            new DriveDefinition { Address = 1, Name = "A" },
            new DriveDefinition { Address = 2, Name = "B", Enabled = false },
            new DriveDefinition { Address = 3, Name = "C" }
        };
        var schedule = new FleetPollSchedule(drives);
        DateTimeOffset now = DateTimeOffset.UtcNow;

        Assert.True(schedule.TryTakeNext(now, out byte first));
        Assert.True(schedule.TryTakeNext(now, out byte second));
        Assert.Equal((1, 3), (first, second));

        // Runs TransientFailureLimit + 1 times, one past the limit: a limit of 3 gives 4 failures,
        // all at the same instant.
        for (int failure = 0; failure <= FleetPollSchedule.TransientFailureLimit; failure++)
            schedule.MarkFailure(3, now);
        Assert.True(schedule.TryTakeNext(now, out byte next));
        Assert.True(schedule.TryTakeNext(now, out byte after));
        // Drive 3 is backed off, so the schedule wraps to drive 1 twice in a row.
        Assert.Equal((1, 1), (next, after));
    }

    [Fact]
    public void Speed_display_converts_hertz_to_rpm_only_with_a_valid_pole_count()
    {
        // 50 Hz on 4 poles gives 50 × 60 / (4 / 2) = 1500 rpm; an odd count such as 3 is refused.
        Assert.True(SpeedDisplayMath.TryConvert(50, SpeedDisplayUnit.MechanicalRpm, 4, out double rpm));
        Assert.Equal(1500, rpm);
        Assert.False(SpeedDisplayMath.TryConvert(50, SpeedDisplayUnit.MechanicalRpm, 3, out _));
        // The pole count parser also accepts Persian digits.
        Assert.True(SpeedDisplayMath.TryParsePoleCount("۴", out int poles));
        Assert.Equal(4, poles);
    }
}
