/*
 * Runs a background loop that, at a fixed interval, builds a SystemSnapshot of processor, memory,
 * disk, network, GPU and drive readings and raises Sampled with it. Start and Stop, guarded by one
 * lock, own the cancellation source that ends the loop. The loop creates a Sampler, which keeps
 * the previous CPU times, network byte totals and PDH samples so each call can turn cumulative
 * counters into percentages and rates. GPU counter instance names are parsed into an adapter LUID
 * and engine key so readings can be matched to the enumerated adapters. Any failure other than
 * cancellation is logged and ends sampling.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Evdebex.Core.Diagnostics;

namespace Evdebex.Hardware.Monitoring;

/// <summary>
/// Uygulama açıkken CPU / RAM / disk / ağ / GPU / birim değerlerini periyodik örnekleyen izleyici.
///
/// Değer kaynakları:
/// - CPU kullanımı / RAM: Win32 sistem zamanları ve bellek durumu.
/// - CPU frekansı: PDH <c>% Processor Performance × nominal hız</c>.
/// - Disk: PDH <c>PhysicalDisk</c> sayaçları.
/// - Ağ: IP Helper arayüz sayaçları.
/// - GPU: PDH <c>GPU Engine</c> ve <c>GPU Adapter Memory</c> sayaçları.
///
/// Örnekleme arka plan görevinde çalışır; hata olursa günlüğe yazılır ve izleme durur.
/// </summary>
public sealed partial class SystemMonitor : IDisposable
{
    /// <summary>
    /// Guards _cts and _loop; a non-null _cts is what marks the monitor as running.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <summary>Her örnekleme periyodunda arka plan iş parçacığından tetiklenir.</summary>
    public event EventHandler<SystemSnapshot>? Sampled;

    public bool IsRunning
    {
        get { lock (_gate) { return _cts is not null; } }
    }

    /// <param name="interval">Örnekleme aralığı.</param>
    public void Start(TimeSpan interval)
    {
        // A Start while already running is ignored, so the first interval stays in effect until
        // Stop.
        CancellationToken token;
        lock (_gate)
        {
            if (_cts is not null)
            {
                return;
            }
            _cts = new CancellationTokenSource();
            token = _cts.Token;
            _loop = Task.Run(() => RunAsync(interval, token), token);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_cts is null)
            {
                return;
            }
            // Cancelling wakes the pending timer wait, so the loop leaves through its cancellation
            // handler and disposes its Sampler on the background thread; Stop does not wait, so a
            // handler already running can finish after Stop returns.
            _cts.Cancel();
            _cts.Dispose();
            _cts = null;
            _ = _loop;      // beklenmez — döngü iptal edilen token ile kendiliğinden sonlanır
            _loop = null;
        }
    }

    public void Dispose() => Stop();

    private async Task RunAsync(TimeSpan interval, CancellationToken ct)
    {
        Sampler? sampler = null;
        try
        {
            // The Sampler is built on the loop thread, so a PDH open failure in its constructor is
            // logged here rather than thrown from Start.
            sampler = new Sampler();
            using var timer = new PeriodicTimer(interval);
            // PeriodicTimer first fires one interval after start, and ticks missed while a sample
            // runs long are merged rather than queued, so samples never overlap.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var snapshot = sampler.Sample();
                // A snapshot finished after cancellation is dropped instead of raised.
                if (!ct.IsCancellationRequested)
                {
                    // Handlers run on the background thread; an exception from one reaches the
                    // general catch below and ends the loop.
                    Sampled?.Invoke(this, snapshot);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppLog.Error("Sistem izleme durdu.", ex);
            // The ended loop gives up its token source, so IsRunning turns false and a later Start
            // runs a new loop.
            lock (_gate)
            {
                if (_cts is not null && _cts.Token == ct)
                {
                    _cts.Dispose();
                    _cts = null;
                    _loop = null;
                }
            }
        }
        finally
        {
            sampler?.Dispose();
        }
    }

    /// <summary>
    /// Groups 1 and 2 are the high and low LUID halves in hex, group 3 the physical index and
    /// optional group 4 the engine index.
    /// </summary>
    [GeneratedRegex(@"luid_0x([0-9a-f]{8})_0x([0-9a-f]{8})_phys_(\d+)(?:_eng_(\d+))?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex GpuInstance();

    /// <summary>
    /// Bir GPU sayaç örneğinin adı ("luid_0x%08X_0x%08X_phys_%u_eng_%u_...") 64 bit LUID ve
    /// motor anahtarına ayrılır. Aynı motorun farklı örnekleri engineKey ile toplanır.
    /// </summary>
    internal static bool TryParseGpuInstance(string instance, out long luid, out string engineKey)
    {
        var m = GpuInstance().Match(instance);
        if (!m.Success)
        {
            luid = 0;
            engineKey = string.Empty;
            return false;
        }
        uint high = uint.Parse(m.Groups[1].ValueSpan, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        uint low = uint.Parse(m.Groups[2].ValueSpan, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // For "luid_0x00000001_0x00000002_phys_0_eng_3" this gives luid 0x0000000100000002 and
        // engineKey "0/3"; without the engine part the key is "0/".
        luid = ((long)high << 32) | low;
        engineKey = m.Groups[3].Value + "/" + m.Groups[4].Value;
        return true;
    }

    /// <summary>GPU motor sayaç satırlarını adaptör başına kullanıma toplar (%100'e kısılır).</summary>
    internal static Dictionary<long, double> AggregateGpuUsage(IEnumerable<KeyValuePair<string, double>> engineValues)
    {
        // Instances of one engine are summed first; names that do not match the pattern are
        // ignored.
        var perEngine = new Dictionary<(long Luid, string Engine), double>();
        foreach (var (instance, value) in engineValues)
        {
            if (TryParseGpuInstance(instance, out long luid, out var engine))
            {
                perEngine[(luid, engine)] = perEngine.GetValueOrDefault((luid, engine)) + value;
            }
        }
        var result = new Dictionary<long, double>();
        foreach (var ((luid, _), value) in perEngine)
        {
            // Adapter usage is its busiest engine, not a sum: engine 0/0 instances at 30 and 25
            // give 55, engine 0/1 gives 70, so the adapter shows 70; an engine summing to 130
            // shows 100.
            result[luid] = Math.Min(100, Math.Max(result.GetValueOrDefault(luid), value));
        }
        return result;
    }

    /// <summary>
    /// Örnekleyici durumu — PDH sorgusu ve önceki CPU/ağ sayaç örnekleri.
    /// </summary>
    private sealed class Sampler : IDisposable
    {
        /// <summary>
        /// The query opens in the field initializer, so a PDH failure throws from the Sampler
        /// constructor before any counter is added; each counter below is null when its path could
        /// not be added.
        /// </summary>
        private readonly PdhQuery _pdh = new();
        private readonly PdhQuery.PdhCounter? _cpuPerformance;
        private readonly PdhQuery.PdhCounter? _diskIdle;
        private readonly PdhQuery.PdhCounter? _diskRead;
        private readonly PdhQuery.PdhCounter? _diskWrite;
        private readonly PdhQuery.PdhCounter? _gpuEngine;
        private readonly PdhQuery.PdhCounter? _gpuMemory;
        private readonly List<GpuAdapter> _gpus;
        private readonly int? _baseMHz;

        /// <summary>
        /// Previous cumulative CPU times and network totals, with the tick count of that network
        /// read; each Sample differences against them, then stores the new values.
        /// </summary>
        private ulong _idle, _kernel, _user;
        private ulong _netIn, _netOut;
        private long _netTicks;
        private IReadOnlyList<VolumeSample> _volumes = Array.Empty<VolumeSample>();
        private int _tick;

        public Sampler()
        {
            _cpuPerformance = _pdh.TryAdd(@"\Processor Information(_Total)\% Processor Performance");
            _diskIdle = _pdh.TryAdd(@"\PhysicalDisk(*)\% Idle Time");
            _diskRead = _pdh.TryAdd(@"\PhysicalDisk(_Total)\Disk Read Bytes/sec");
            _diskWrite = _pdh.TryAdd(@"\PhysicalDisk(_Total)\Disk Write Bytes/sec");
            _gpuEngine = _pdh.TryAdd(@"\GPU Engine(*)\Utilization Percentage");
            _gpuMemory = _pdh.TryAdd(@"\GPU Adapter Memory(*)\Dedicated Usage");
            _gpus = GpuAdapters.Enumerate();
            _baseMHz = ReadBaseClock();

            // This Collect and the CPU and network reads form the baseline, so the first Sample
            // can already report rates and percentages.
            _pdh.Collect();
            NativeMemory.TryGetSystemTimes(out _idle, out _kernel, out _user);
            // _netTicks stays 0 if this read fails, so the first Sample skips network speed and
            // only records a baseline.
            if (NetworkCounters.TryRead(out _netIn, out _netOut, out _))
            {
                _netTicks = Environment.TickCount64;
            }
        }

        public SystemSnapshot Sample()
        {
            bool pdhOk = _pdh.Collect();
            double? cpuUsage = null;
            if (NativeMemory.TryGetSystemTimes(out ulong idle, out ulong kernel, out ulong user))
            {
                // Busy time is kernel plus user minus idle, treating idle as part of kernel time:
                // deltas of kernel 800, user 200 and idle 600 give 400 of 1000, or 40 percent; a
                // zero total gives null.
                var systemDelta = (kernel - _kernel) + (user - _user);
                var busy = systemDelta - (idle - _idle);
                cpuUsage = systemDelta == 0 ? null : Math.Clamp(100.0 * busy / systemDelta, 0, 100);
                (_idle, _kernel, _user) = (idle, kernel, user);
            }

            ulong? memTotal = null, memUsed = null;
            if (NativeMemory.TryGetStatus(out var mem))
            {
                memTotal = mem.ullTotalPhys;
                memUsed = mem.ullTotalPhys - mem.ullAvailPhys;
            }

            double? down = null, up = null;
            int netAdapters = 0;
            if (NetworkCounters.TryRead(out var inOctets, out var outOctets, out netAdapters))
            {
                var now = Environment.TickCount64;
                double elapsed = (now - _netTicks) / 1000.0;
                // Rates need a baseline, positive elapsed time and totals that did not shrink, as
                // when an adapter leaves the summed set; otherwise only the baseline is reset.
                // Receiving 5,000,000 then 6,000,000 bytes 2,000 ms apart gives 500,000 bytes per
                // second.
                if (_netTicks != 0 && elapsed > 0 && inOctets >= _netIn && outOctets >= _netOut)
                {
                    down = (inOctets - _netIn) / elapsed;
                    up = (outOctets - _netOut) / elapsed;
                }
                (_netIn, _netOut, _netTicks) = (inOctets, outOctets, now);
            }

            double? diskActive = null;
            if (pdhOk && _diskIdle is { } idleCounter)
            {
                // The _Total instance is dropped so one fully busy disk is not averaged down by
                // idle ones.
                var instances = idleCounter.Values().Where(v => v.Key != "_Total").ToList();
                if (instances.Count > 0)
                {
                    // Activity is the busiest disk's: idle times of 95 and 40 give 5 and 60, so 60
                    // percent; idle above 100 is cut to 100 first.
                    diskActive = Math.Clamp(instances.Max(d => 100 - Math.Min(100, d.Value)), 0, 100);
                }
            }

            // Birimler her 10 örnekte bir okunur
            if (_tick++ % 10 == 0)
            {
                // The counter is tested before it increments, so drives are read on the first
                // Sample and every tenth after, with the last list reused between reads.
                _volumes = ReadVolumes();
            }

            // CpuMHz scales the nominal speed by the uncapped performance percentage, so 3000 MHz
            // at 120 gives 3600; a missing base, failed collect or non-positive reading leaves it
            // null. Uptime is milliseconds since system start.
            return new SystemSnapshot
            {
                TimestampUtc = DateTime.UtcNow,
                CpuPercent = cpuUsage,
                CpuMHz = pdhOk && _baseMHz is { } base_ && _cpuPerformance?.Value() is { } perf && perf > 0
                    ? base_ * perf / 100.0 : null,
                CpuTemperatureC = null,
                MemoryUsedBytes = memUsed,
                MemoryTotalBytes = memTotal,
                DiskActivePercent = diskActive,
                DiskReadBytesPerSec = pdhOk ? _diskRead?.Value() : null,
                DiskWriteBytesPerSec = pdhOk ? _diskWrite?.Value() : null,
                NetworkDownBytesPerSec = down,
                NetworkUpBytesPerSec = up,
                NetworkAdapters = netAdapters,
                Gpus = SampleGpus(pdhOk),
                Volumes = _volumes,
                Uptime = TimeSpan.FromMilliseconds(Environment.TickCount64),
            };
        }

        private List<GpuSample> SampleGpus(bool collected)
        {
            if (_gpus.Count == 0)
            {
                return new List<GpuSample>();
            }
            // When collection failed or the engine counter is missing, usage is null for every
            // adapter; otherwise an adapter with no matching instance gets 0.
            var usage = collected && _gpuEngine is { } engine
                ? AggregateGpuUsage(engine.Values())
                : new Dictionary<long, double>();
            var memory = new Dictionary<long, double>();
            if (collected && _gpuMemory is { } mem)
            {
                // Adaptör başına ayrılmış bellek kullanımı toplanır
                foreach (var (instance, value) in mem.Values())
                {
                    if (TryParseGpuInstance(instance, out long luid, out _))
                    {
                        // Dedicated memory is summed over all instances sharing a LUID and
                        // truncated to whole bytes; an adapter with no instance gets null.
                        memory[luid] = memory.GetValueOrDefault(luid) + value;
                    }
                }
            }
            return _gpus.Select(g => new GpuSample(
                g.Name,
                collected && _gpuEngine is not null ? usage.GetValueOrDefault(g.Luid) : null,
                memory.TryGetValue(g.Luid, out double used) ? (ulong)used : null,
                g.DedicatedMemoryBytes,
                GpuAdapters.ReadTemperature(g.Luid)
                )).ToList();
        }

        private static List<VolumeSample> ReadVolumes()
        {
            var list = new List<VolumeSample>();
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // Only ready fixed drives are listed, so removable and network drives never
                    // appear.
                    if (d.DriveType != DriveType.Fixed || !d.IsReady)
                    {
                        continue;
                    }
                    list.Add(new VolumeSample(
                        d.Name.TrimEnd('\\'),
                        string.IsNullOrWhiteSpace(d.VolumeLabel) ? null : d.VolumeLabel,
                        (ulong)d.TotalSize,
                        (ulong)d.AvailableFreeSpace));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // çıkarılmış sürücü gibi erişilemez birim — atlanır
                }
            }
            return list;
        }

        /// <summary>Kayıt defterinden nominal işlemci hızı (MHz); yoksa <c>null</c>.</summary>
        private static int? ReadBaseClock()
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            // Only a positive int counts; a missing key, missing value or other type gives null,
            // which leaves CpuMHz null.
            return key?.GetValue("~MHz") is int mhz && mhz > 0 ? mhz : null;
        }

        public void Dispose() => _pdh.Dispose();
    }
}
