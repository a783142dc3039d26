namespace RentaZa.Agent.Capture;

/// <summary>Ekranın bir bölgesi, JPEG olarak; X/Y yakalanan monitöre göre.</summary>
public sealed record ScreenTile(int X, int Y, int Width, int Height, byte[] Jpeg);
