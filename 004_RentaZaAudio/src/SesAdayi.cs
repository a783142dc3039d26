namespace RentaZa.Audio;

/// <summary>
/// Sesi var olan bir render uç noktası.
/// </summary>
/// <param name="Index">Aygıtın çıkış dizini.</param>
public readonly record struct SesAdayi(int Index, string Ad, string Id, bool Varsayilan);
