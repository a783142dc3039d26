namespace RentaZa.Audio;

/// <summary>
/// Sürücü paketiyle sözleşme: aygıt adı, donanım kimliği, servis adı ve
/// <c>.inf</c> / <c>.sys</c> dosya adları.
/// </summary>
public static class SesCihaz
{
    /// <summary>Sürücünün üreticisi.</summary>
    public const string Uretici = "Ornek Yazilim Ltd.";

    /// <summary>
    /// These names must match what the driver package installs; AdRentaZaMu matches devices by
    /// CihazAdi's text and DonanimId.
    /// </summary>
    public const string CihazAdi   = "RentaZa Audio";
    public const string DonanimId  = @"Root\RentaZaAudio";
    public const string ServisAdi  = "RentaZaAudio";
    public const string InfAdi     = "RentaZaAudio.inf";
    public const string SysAdi     = "RentaZaAudio.sys";

    /// <summary>
    /// Ses biçimi: 48 kHz, 2 kanal, 16 bit.
    /// </summary>
    public const int OrnekHz = 48000;
    /// <summary>
    /// One frame is 2 × 16 / 8 = 4 bytes, so one second is 48000 × 4 = 192000 bytes.
    /// </summary>
    public const int Kanal   = 2;
    public const int Bit     = 16;
}
