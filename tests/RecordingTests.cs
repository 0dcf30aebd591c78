/*
 * CSV recording job: DriveCsvLogSession writes a header and one row per accepted sample, drops a
 * sample that comes before its interval, and never overwrites an existing file unless asked.
 */
using MelriDor.Fleet;
using MelriDor.Recording;
using Xunit;

namespace MelriDor.Tests;

/// <summary>
/// Each recording test uses its own temp file, and the files are left in place.
/// </summary>
public class RecordingTests
{
    /// <summary>
    /// Builds telemetry for drive 3 whose register 0 value of 500 appears as 50 in the CSV row.
    /// </summary>
    private static DriveTelemetry Sample(DateTimeOffset at)
    {
        ushort[] registers = new ushort[14];
        registers[0] = 500;
        registers[13] = 0xA000;
        return DriveTelemetry.FromRegisters(3, registers, at);
    }

    [Fact]
    public async Task Recording_writes_accepted_samples_to_the_csv_file()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        DateTimeOffset start = DateTimeOffset.UtcNow;
        // Session bound to drive 3 with a 1000 ms interval.
        var session = new DriveCsvLogSession(3, "Fan", path, 1000, null);

        Assert.True(session.TryRecord(Sample(start), softwareSelectedDirection: 1));
        // 900 ms after the accepted sample is inside the interval and dropped; exactly 1 s is
        // accepted.
        Assert.False(session.TryRecord(Sample(start.AddMilliseconds(900))));
        Assert.True(session.TryRecord(Sample(start.AddSeconds(1))));
        // A sample from drive 4 is refused because the session records only drive 3.
        Assert.False(session.TryRecord(DriveTelemetry.FromRegisters(4, new ushort[14], start.AddSeconds(2))));
        await session.StopAsync();

        string[] lines = File.ReadAllLines(path);
        // The header plus the two accepted rows; the header begins with a byte-order mark.
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("\uFEFFsample_utc,elapsed_ms", lines[0]);
        Assert.Contains(",3,Fan,50,", lines[1]);
        Assert.Contains(",true,REV,", lines[1]);
        // After StopAsync the session accepts no more samples.
        Assert.False(session.TryRecord(Sample(start.AddSeconds(5))));
    }

    [Fact]
    public void Recording_refuses_an_existing_file_and_a_bad_interval()
    {
        string path = Path.GetTempFileName();
        // GetTempFileName has already created the file, so the constructor refuses it without
        // overwrite; with overwrite, the 50 ms interval is rejected instead.
        Assert.Throws<IOException>(() => new DriveCsvLogSession(3, "Fan", path, 1000, null));
        Assert.Throws<ArgumentOutOfRangeException>(() => new DriveCsvLogSession(3, "Fan", path, 50, null, overwrite: true));
    }
}
