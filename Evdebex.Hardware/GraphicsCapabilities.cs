/*
 * Answers whether the machine's graphics hardware supports hardware-accelerated GPU scheduling, as
 * the WDDM 2.7 capabilities of each hardware adapter report it. The optimization profile uses the
 * answer to decide whether the scheduling tweak applies.
 */
namespace Evdebex.Hardware;

/// <summary>Grafik sürücüsünün bildirdiği yetenekler.</summary>
public static class GraphicsCapabilities
{
    /// <summary><c>KMTQAITYPE_WDDM_2_7_CAPS</c>.</summary>
    private const int KmtQaiTypeWddm27Caps = 70;
    /// <summary><c>D3DKMT_WDDM_2_7_CAPS.HwSchSupported</c> (ilk bit).</summary>
    private const uint HwSchSupported = 0x1;

    /// <summary>
    /// Donanım hızlandırmalı GPU zamanlamasını destekleyen bir donanım adaptörü varsa <c>true</c>.
    /// WDDM 2.7 öncesi sürücüler bu sorguyu tanımaz; o adaptör desteklemiyor sayılır.
    /// </summary>
    public static bool HardwareSchedulingSupported()
        => GpuAdapters.Enumerate().Any(a =>
            GpuAdapters.TryQuery(a.Luid, KmtQaiTypeWddm27Caps, out uint caps) && (caps & HwSchSupported) != 0);
}
