namespace RentaZa.Media;

/// <summary>
/// Çözülmüş NV12 kare. Data havuzdan kiralanmıştır ve Length'ten uzun olabilir; geçerli bayt sayısı Length'tir.
/// </summary>
public sealed record DecodedFrame(byte[] Data, int Width, int Height, int Length);
