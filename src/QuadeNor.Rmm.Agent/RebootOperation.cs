using System.Diagnostics;
using System.Text.Json;
using QuadeNor.Rmm.Contracts;

namespace QuadeNor.Rmm.Agent;

/// <summary>
/// A signed system.reboot job, run at most once: the first run records the job and the boot time in the
/// journal and schedules a Windows restart; the same job answers from that record, and once Windows has
/// started again it answers that the device restarted.
/// </summary>
internal sealed class RebootOperation(string journal, Func<DateTimeOffset> lastBoot, Action<int> schedule, TimeProvider clock)
{
    private sealed record Record(DateTimeOffset Boot, UpdateOutcome Outcome);

    public UpdateJobResult Run(JobPayload job)
    {
        // Each job id gets its own journal file, so a repeated job never schedules a second
        // restart.
        var file = Path.Combine(journal, $"{job.JobId:N}.reboot.json");
        if (File.Exists(file))
        {
            var record = JsonSerializer.Deserialize<Record>(File.ReadAllBytes(file)) ?? throw new InvalidDataException();
            // Only a boot later than the recorded one counts as the restart. The new outcome is
            // saved so later calls keep it.
            if (record.Outcome.Stage == "RestartScheduled" && lastBoot() > record.Boot)
                Save(file, record = record with { Outcome = new("Restarted", "The device restarted after the scheduled restart.", null, false) });
            return new UpdateJobResult(job.Nonce, null!, record.Outcome);
        }
        // The boot time is taken before scheduling, so it is the reference for spotting the next
        // start.
        var boot = lastBoot();
        var now = clock.GetUtcNow();
        UpdateOutcome outcome;
        try
        {
            schedule(MaintenanceCommands.RebootNoticeSeconds);
            outcome = new("RestartScheduled", $"Windows restarts at {now.AddSeconds(MaintenanceCommands.RebootNoticeSeconds):u}.", null, true);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            outcome = new("RestartFailed", "Windows did not accept the restart request.", ex.HResult, true);
        }
        // A refused request is journaled too, so the same job keeps answering RestartFailed and is
        // never retried.
        Save(file, new Record(boot, outcome));
        return new UpdateJobResult(job.Nonce, null!, outcome);
    }

    /// <summary>Runs shutdown.exe /r with the given notice; throws when Windows refuses.</summary>
    public static void ScheduleWindowsRestart(int noticeSeconds)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe")) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in new[] { "/r", "/t", noticeSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "/d", "p:0:0", "/c", "QuadeNor RMM scheduled a restart." }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("shutdown.exe did not start.");
        // If the process has not exited after 30 seconds, it is killed and the call throws.
        if (!process.WaitForExit(30000)) { process.Kill(); throw new IOException("shutdown.exe did not answer."); }
        if (process.ExitCode != 0) throw new IOException($"shutdown.exe refused the restart ({process.ExitCode}).");
    }

    private static void Save(string file, Record record)
    {
        // Writing a temp file and then moving it over the target means readers see either the old
        // record or the new one, never a partial file.
        File.WriteAllBytes(file + ".tmp", JsonSerializer.SerializeToUtf8Bytes(record));
        File.Move(file + ".tmp", file, true);
    }
}
