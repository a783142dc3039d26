using RentaZa.Agent.Desktop;
using RentaZa.Agent.Transfer;

namespace RentaZa.Agent;

public static class Program
{
    public static int Main(string[] args)
    {
        string kip = args.Length > 0 ? args[0] : "";
        string? deger = args.Length > 1 ? args[1] : null;
        switch (kip)
        {
            case "--pano-yardimci" when deger is not null:
                return PanoYardimcisi.YardimciCalistir(deger);
            case "--elevated-worker" when deger is not null:
                return ElevatedWorker.Calistir(deger);
            case "--transfer-ui" when deger is not null:
                return AktarimBildirimi.YardimciCalistir(deger);
            case "--fix-acl":
                return AgentConfig.ErisimiOnar() ? 0 : 1;
        }
        var config = AgentConfig.LoadOrCreate();
        Console.WriteLine($"Cihaz kimliği: {config.DeviceId}  Tek kullanımlık şifre: {config.GetPassword()}");
        return 0;
    }
}
