using System.Diagnostics;
using FreeAppLock.App.Models;

namespace FreeAppLock.App.Services;

/// <summary>
/// Watches launches in user mode by polling the process list. A process started after Start whose
/// executable is an enabled, currently scheduled protected application is ended unless an allow
/// token lets it through, and BlockedAttempt is raised for it.
/// </summary>
public sealed class ProtectionMonitor(Func<AppConfiguration> configurationProvider, AllowTokenService tokens, Func<DateTime>? localClock = null) : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    private readonly Func<DateTime> _localClock = localClock ?? (() => DateTime.Now);
    private readonly object _sync = new();
    // Every process id judged since Start; each is judged once.
    private readonly HashSet<int> _seen = [];
    // Ids whose executable could not be read yet, with the number of polls that tried.
    private readonly Dictionary<int, int> _unreadable = [];
    private const int UnreadablePolls = 8;
    private CancellationTokenSource? _stop;
    private Thread? _thread;

    public MonitorHealth Health { get; private set; } = MonitorHealth.Stopped;

    public event EventHandler? HealthChanged;
    public event EventHandler<BlockedAttemptEventArgs>? BlockedAttempt;

    /// <summary>
    /// Processes already running now are not judged. A second call while running does nothing.
    /// </summary>
    public void Start()
    {
        lock (_sync)
        {
            if (_thread is not null) return;
            _seen.Clear();
            _unreadable.Clear();
            try
            {
                foreach (var process in Process.GetProcesses())
                {
                    _seen.Add(process.Id);
                    process.Dispose();
                }
                SetHealth(MonitorHealth.Running);
            }
            catch (Exception)
            {
                SetHealth(MonitorHealth.Degraded);
            }
            _stop = new CancellationTokenSource();
            _thread = new Thread(Run) { IsBackground = true, Name = "Free App Lock protection monitor" };
            _thread.Start(_stop.Token);
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_sync)
        {
            thread = _thread;
            if (thread is null) return;
            _stop!.Cancel();
            _thread = null;
        }
        if (thread != Thread.CurrentThread) thread.Join();
        lock (_sync)
        {
            _stop?.Dispose();
            _stop = null;
            SetHealth(MonitorHealth.Stopped);
        }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Protected while the minute of the day is in [start, end) on a day whose bit is set. An end
    /// before the start runs past midnight, and the part after midnight belongs to the day it began.
    /// </summary>
    internal static bool IsScheduledNow(ProtectedApplication application, DateTime localTime)
    {
        if (!application.ScheduleEnabled) return true;
        var minute = localTime.Hour * 60 + localTime.Minute;
        var today = (int)localTime.DayOfWeek;
        var yesterday = (today + 6) % 7;
        bool DaySet(int day) => (application.ScheduleDaysMask & (1 << day)) != 0;
        var start = application.ScheduleStartMinutes;
        var end = application.ScheduleEndMinutes;
        if (start < end) return DaySet(today) && minute >= start && minute < end;
        if (start > end) return DaySet(today) && minute >= start || DaySet(yesterday) && minute < end;
        return false;
    }

    private void Run(object? state)
    {
        var token = (CancellationToken)state!;
        while (!token.WaitHandle.WaitOne(PollInterval))
        {
            try
            {
                Poll(token);
                lock (_sync) if (!token.IsCancellationRequested) SetHealth(MonitorHealth.Running);
            }
            catch (Exception)
            {
                lock (_sync) if (!token.IsCancellationRequested) SetHealth(MonitorHealth.Degraded);
            }
        }
    }

    private void Poll(CancellationToken token)
    {
        var processes = Process.GetProcesses();
        try
        {
            // A process id that has gone is forgotten, so a reused id is judged again.
            var live = processes.Select(process => process.Id).ToHashSet();
            _seen.IntersectWith(live);
            foreach (var gone in _unreadable.Keys.Where(id => !live.Contains(id)).ToArray()) _unreadable.Remove(gone);
            var configuration = configurationProvider();
            foreach (var process in processes)
            {
                if (token.IsCancellationRequested) return;
                if (_seen.Contains(process.Id)) continue;
                if (!configuration.ProtectionEnabled)
                {
                    _seen.Add(process.Id);
                }
                else if (TryReadPath(process, out var path))
                {
                    _seen.Add(process.Id);
                    _unreadable.Remove(process.Id);
                    Judge(process, path, configuration);
                }
                // A process caught while it is still starting may not show its modules yet, so it
                // is tried again for a few polls; one that stays unreadable belongs to another
                // account and is left alone.
                else if ((_unreadable[process.Id] = _unreadable.GetValueOrDefault(process.Id) + 1) >= UnreadablePolls)
                {
                    _seen.Add(process.Id);
                    _unreadable.Remove(process.Id);
                }
            }
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    private static bool TryReadPath(Process process, out string path)
    {
        try
        {
            path = process.MainModule?.FileName ?? string.Empty;
            return true;
        }
        catch (Exception)
        {
            path = string.Empty;
            return false;
        }
    }

    private void Judge(Process process, string path, AppConfiguration configuration)
    {
        var now = _localClock();
        var application = configuration.ProtectedApplications.FirstOrDefault(item =>
            item.IsEnabled && string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase) && IsScheduledNow(item, now));
        if (application is null || tokens.TryAllow(path)) return;

        var terminated = false;
        try
        {
            process.Kill();
            terminated = process.WaitForExit(2_000);
        }
        catch (Exception)
        {
            // Reported through Terminated; the launch was still seen.
        }
        BlockedAttempt?.Invoke(this, new BlockedAttemptEventArgs(path, application.Name, process.Id, terminated));
    }

    private void SetHealth(MonitorHealth health)
    {
        if (Health == health) return;
        Health = health;
        HealthChanged?.Invoke(this, EventArgs.Empty);
    }
}
