namespace RentaZa.Core.Protocol;

public enum ControlType : byte
{
    Hello = 1,
    Welcome,
    Heartbeat,
    Connect,
    IncomingConnect,
    SrpChallenge,
    SrpProof,
    ConnectAccept,
    SessionClosed,
    Error,
    WakeOnLan,
}

public enum ClientRole
{
    AgentHost,
    Viewer,
}

public sealed class HelloMessage
{
    public ClientRole Role { get; set; }
    public string DeviceId { get; set; } = "";
    public string AuthKey { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Tag { get; set; }
    public string OsVersion { get; set; } = "";
    public string Platform { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string MacAddress { get; set; } = "";
    public string LocalIp { get; set; } = "";
    public string[] LocalIps { get; set; } = [];
    public bool SupportsSrp { get; set; }
    public string MachineStamp { get; set; } = "";
}

public sealed class WelcomeMessage
{
    public string DeviceId { get; set; } = "";
    public string? UdpRelayHost { get; set; }
    public int UdpRelayPort { get; set; }
}

public sealed class HeartbeatMessage
{
}

/// <summary>Viewer → sunucu: bir cihaza bağlanma isteği.</summary>
public sealed class ConnectMessage
{
    public string TargetDeviceId { get; set; } = "";
    public string FromName { get; set; } = "";
    public string? Password { get; set; }
    public string? SrpA { get; set; }
}

public sealed class IncomingConnectMessage
{
    public string SessionId { get; set; } = "";
    public string FromName { get; set; } = "";
    public string? Password { get; set; }
    public string? SrpA { get; set; }
    public string? UdpRelayCookie { get; set; }
    public string? PeerPublicIp { get; set; }
}

public sealed class SrpSlotChallenge
{
    public string SlotId { get; set; } = "";
    public string Salt { get; set; } = "";
    public string ServerB { get; set; } = "";
}

public sealed class SrpChallengeMessage
{
    public string SessionId { get; set; } = "";
    public List<SrpSlotChallenge> Slots { get; set; } = new();
}

public sealed class SrpSlotProof
{
    public string SlotId { get; set; } = "";
    public string ClientM1 { get; set; } = "";
}

public sealed class SrpProofMessage
{
    public string SessionId { get; set; } = "";
    public List<SrpSlotProof> Proofs { get; set; } = new();
}

public sealed class ConnectAcceptMessage
{
    public string SessionId { get; set; } = "";
    public bool Accepted { get; set; }
    public string? Reason { get; set; }
    public string? SrpM2 { get; set; }
    public string? UdpRelayCookie { get; set; }
}

public sealed class SessionClosedMessage
{
    public string SessionId { get; set; } = "";
    public string? Reason { get; set; }
}

public sealed class ErrorMessage
{
    public string Code { get; set; } = "";
    public string? Message { get; set; }
}

public sealed class WakeOnLanMessage
{
    public string TargetDeviceId { get; set; } = "";
    public string MacAddress { get; set; } = "";
}
