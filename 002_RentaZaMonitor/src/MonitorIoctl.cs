/*
 * Fixed names, an interface GUID and control codes shared with the monitor driver for plug and
 * unplug requests.
 */
namespace RentaZa.Monitor;

public static class MonitorIoctl
{
    public static readonly Guid Arayuz = new("8F3A1C20-6B4E-4D91-9A7C-4D61784C6F70");
    public const string SembolikAd = "RentaZaMonitor";
    public const string SembolikYol = @"\\.\RentaZaMonitor";
    public const string BoruYol = @"\\.\pipe\RentaZaMonitor";
    public const uint AygitTipi = 0x00000022;
    public const uint TakFn = 0x801;
    public const uint CikarFn = 0x802;
    /// <summary>
    /// Uses the CTL_CODE layout with zero method and access bits: Tak = 0x220000 | 0x801&lt;&lt;2 =
    /// 0x222004, and Cikar = 0x222008.
    /// </summary>
    public static uint Ctl(uint fonksiyon) => (AygitTipi << 16) | (fonksiyon << 2);
    public const uint Tak = (AygitTipi << 16) | (TakFn << 2);
    public const uint Cikar = (AygitTipi << 16) | (CikarFn << 2);
}
