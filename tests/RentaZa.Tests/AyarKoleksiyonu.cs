using Xunit;

namespace RentaZa.Tests;

// Ayar klasörü, ekran ve pano bütün koşu için tektir: bunlara dokunan testler bu koleksiyonda sırayla koşar.
[CollectionDefinition("Ayar", DisableParallelization = true)]
public class AyarKoleksiyonu { }
