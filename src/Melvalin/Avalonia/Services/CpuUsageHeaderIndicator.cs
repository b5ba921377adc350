/*
 * Shows a CPU-usage percentage in a header panel. It samples cumulative idle and total CPU times
 * once per second and computes the busy share between consecutive samples. Samples come from
 * GetSystemTimes on Windows and host_statistics on macOS; other platforms yield no sample, so the
 * text stays "--%". SetEnabled toggles visibility and the timer and seeds the baseline sample, and
 * each tick compares a fresh sample with the stored one, then replaces it. Dispose sets a flag
 * that makes later SetEnabled calls return early and makes the next tick stop the timer.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Services;

internal sealed class CpuUsageHeaderIndicator : IDisposable
{
    private const string LibSystem = "/usr/lib/libSystem.dylib";
    private const int HostCpuLoadInfo = 3;
    private const int CpuStateMax = 4;
    private const int KernSuccess = 0;
    /// <summary>
    /// mach_host_self is called at most once and only on macOS; elsewhere the zero handle makes
    /// TryReadMacCpuTimes return null.
    /// </summary>
    private static readonly Lazy<nint> MacHost = new(() => OperatingSystem.IsMacOS() ? mach_host_self() : IntPtr.Zero);
    private readonly Border _panel;
    private readonly TextBlock _valueText;
    private readonly DispatcherTimer _timer;
    private readonly IBrush _accentBrush;
    /// <summary>
    /// Baseline from the previous read; when null, the next tick only records a sample and shows
    /// the placeholder.
    /// </summary>
    private CpuTimes? _previousTimes;
    private bool _enabled;
    private bool _disposed;

    public CpuUsageHeaderIndicator(Border panel, TextBlock valueText)
    {
        _panel = panel;
        _valueText = valueText;
        _accentBrush = ApplicationThemeService.CreateConfiguredMainHeaderAccentBrush();
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _timer.Tick += (_, _) => Update();
    }

    public void SetEnabled(bool enabled)
    {
        UiSafe.Do(_panel, delegate
        {
            if (_disposed)
            {
                return;
            }

            // State is unchanged, but visibility is re-applied and the timer restarted in case
            // Update stopped it, keeping the existing baseline.
            if (_enabled == enabled)
            {
                _panel.IsVisible = enabled;
                if (enabled && !_timer.IsEnabled)
                {
                    _timer.Start();
                }

                return;
            }

            _enabled = enabled;
            _panel.IsVisible = enabled;
            if (enabled)
            {
                // Taking a baseline now lets the first tick, one second later, already show a real
                // percentage.
                _previousTimes = TryReadCpuTimes();
                SetText("--%");
                if (!_timer.IsEnabled)
                {
                    _timer.Start();
                }
            }
            else
            {
                _timer.Stop();
                _previousTimes = null;
            }
        });
    }

    public void Dispose()
    {
        _disposed = true;
        UiSafe.Do(_panel, delegate
        {
            _timer.Stop();
            _enabled = false;
            _panel.IsVisible = false;
        });
    }

    private void Update()
    {
        // The timer stops itself while the panel is hidden or after disposal; SetEnabled(true) is
        // what restarts it.
        if (_disposed || !_panel.IsVisible)
        {
            _timer.Stop();
            return;
        }

        CpuTimes? current = TryReadCpuTimes();
        // With either sample missing, the current one (possibly null) becomes the new baseline and
        // no percentage is computed.
        if (current == null || _previousTimes == null)
        {
            _previousTimes = current;
            SetText("--%");
            return;
        }

        double? usage = CalculateUsage(_previousTimes.Value, current.Value);
        _previousTimes = current;
        if (usage == null)
        {
            SetText("--%");
            return;
        }

        // Example: 37.6 gives 38 and "38%"; the "00" format pads 5 to "05%", while 100 stays
        // "100%".
        int percent = (int)Math.Round(usage.Value);
        SetText(percent.ToString("00") + "%");
    }

    private void SetText(string text)
    {
        UiSafe.Do(_valueText, delegate
        {
            _valueText.Text = text;
            _valueText.Foreground = _accentBrush;
        });
    }

    private static double? CalculateUsage(CpuTimes previous, CpuTimes current)
    {
        // Both counters are cumulative, so the deltas are the time spent in the interval. Example:
        // idle 300 to 360 and total 1000 to 1100 give (1 - 60/100) * 100 = 40.
        ulong idleDelta = current.Idle - previous.Idle;
        ulong totalDelta = current.Total - previous.Total;
        // For unsigned values this only catches equal totals, which would otherwise divide by
        // zero.
        if (totalDelta <= 0)
        {
            return null;
        }

        double usage = (1.0 - (double)idleDelta / totalDelta) * 100.0;
        return Math.Clamp(usage, 0, 100);
    }

    private static CpuTimes? TryReadCpuTimes()
    {
        if (OperatingSystem.IsWindows())
        {
            return TryReadWindowsCpuTimes();
        }

        if (OperatingSystem.IsMacOS())
        {
            return TryReadMacCpuTimes();
        }

        return null;
    }

    private static CpuTimes? TryReadWindowsCpuTimes()
    {
        try
        {
            // Kernel time from GetSystemTimes already includes idle time, so kernel plus user
            // serves as the total.
            if (!GetSystemTimes(out FileTime idleTime, out FileTime kernelTime, out FileTime userTime))
            {
                return null;
            }

            ulong idle = ToUInt64(idleTime);
            ulong kernel = ToUInt64(kernelTime);
            ulong user = ToUInt64(userTime);
            return new CpuTimes(idle, kernel + user);
        }
        catch (Exception ex)
        {
            LogHelper.Log("CPU usage read failed: " + ex.Message, ex);
            return null;
        }
    }

    private static CpuTimes? TryReadMacCpuTimes()
    {
        try
        {
            nint host = MacHost.Value;
            if (host == IntPtr.Zero)
            {
                return null;
            }

            // count is in-out; a smaller returned count means fewer than the four expected
            // counters were filled.
            int[] info = new int[CpuStateMax];
            uint count = CpuStateMax;
            int result = host_statistics(host, HostCpuLoadInfo, info, ref count);
            if (result != KernSuccess || count < CpuStateMax)
            {
                return null;
            }

            // The counters are ordered user, system, idle, nice, and the total is the sum of all
            // four.
            ulong user = ToUnsigned(info[0]);
            ulong system = ToUnsigned(info[1]);
            ulong idle = ToUnsigned(info[2]);
            ulong nice = ToUnsigned(info[3]);
            return new CpuTimes(idle, user + system + idle + nice);
        }
        catch (Exception ex)
        {
            LogHelper.Log("macOS CPU usage read failed: " + ex.Message, ex);
            return null;
        }
    }

    private static ulong ToUnsigned(int value)
    {
        // Going through uint avoids sign extension, so -1 becomes 4294967295 rather than the
        // maximum ulong.
        return unchecked((uint)value);
    }

    private static ulong ToUInt64(FileTime fileTime)
    {
        // Joins the two 32-bit halves; for example, High 1 and Low 5 give 4294967301.
        return ((ulong)fileTime.HighDateTime << 32) | fileTime.LowDateTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(
        out FileTime idleTime,
        out FileTime kernelTime,
        out FileTime userTime);

    [DllImport(LibSystem)]
    private static extern nint mach_host_self();

    [DllImport(LibSystem)]
    private static extern int host_statistics(
        nint hostPriv,
        int flavor,
        [Out] int[] hostInfoOut,
        ref uint hostInfoOutCnt);

    /// <summary>
    /// Units differ by platform, so only differences between two samples from the same source are
    /// meaningful.
    /// </summary>
    private readonly record struct CpuTimes(ulong Idle, ulong Total);

    private struct FileTime
    {
        /// <summary>
        /// The field order, low part then high part, matches the native FILETIME layout used by the
        /// sequential marshaling.
        /// </summary>
        public uint LowDateTime;
        public uint HighDateTime;
    }
}
