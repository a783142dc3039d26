/*
 * Checks the wire layer. Codec must round-trip control and peer frames and reject short input.
 * RentaZaConnection, over an in-memory socket pair, must deliver control messages, reassemble one
 * frame sent as WebSocket fragments, and return null once the sender is gone.
 */
using System.Net.WebSockets;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;
using Xunit;

namespace RentaZa.Tests;

public class WireTests
{
    [Fact]
    public void Codec_control_and_peer_frames_round_trip()
    {
        var payload = Codec.EncodeControl(ControlType.Hello, new HelloMessage { Role = ClientRole.Viewer, DeviceId = "123456789", LocalIps = ["10.0.0.2"] });
        var frame = Codec.DecodeFrame(Codec.EncodeFrame(new RentaZaFrame(Channel.Control, Guid.Empty, payload)));
        Assert.Equal(Channel.Control, frame.Channel);
        // PeekControlType reads the message type from the payload without decoding the whole
        // message.
        Assert.Equal(ControlType.Hello, Codec.PeekControlType(frame.Payload));
        var hello = Codec.DecodeControl<HelloMessage>(frame.Payload);
        Assert.Equal(ClientRole.Viewer, hello.Role);
        Assert.Equal("10.0.0.2", Assert.Single(hello.LocalIps));

        var sid = Guid.NewGuid();
        var peer = Codec.DecodeFrame(Codec.EncodeFrame(new RentaZaFrame(Channel.Peer, sid, [(byte)PeerType.Chat, 9, 8])));
        Assert.Equal(sid, peer.SessionId);
        Assert.Equal(PeerType.Chat, Codec.PeekPeerType(peer.Payload));
        // The peer payload comes back unchanged, and its first byte is PeerType.Chat, which is 65.
        Assert.Equal(new byte[] { 65, 9, 8 }, peer.Payload);

        Assert.ThrowsAny<Exception>(() => Codec.DecodeFrame(new byte[10]));
    }

    [Fact]
    public async Task Connection_sends_receives_reassembles_and_reports_close()
    {
        var (a, b) = BellekSoketi.Cift();
        var gonderen = new RentaZaConnection(a);
        var alan = new RentaZaConnection(b);
        var sid = Guid.NewGuid();

        await gonderen.SendControlAsync(ControlType.SessionClosed, new SessionClosedMessage { SessionId = sid.ToString(), Reason = "x" }, default);
        var f = (await alan.ReceiveFrameAsync(default))!.Value;
        Assert.Equal(sid.ToString(), Codec.DecodeControl<SessionClosedMessage>(f.Payload).SessionId);

        // Üç parçaya bölünmüş tek mesaj.
        var tam = Codec.EncodeFrame(new RentaZaFrame(Channel.Peer, sid, Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray()));
        // The frame is split into fragments of 10 bytes, 70,000 bytes and the rest, and only the
        // last one sets endOfMessage.
        await a.SendAsync(new ArraySegment<byte>(tam, 0, 10), WebSocketMessageType.Binary, false, default);
        await a.SendAsync(new ArraySegment<byte>(tam, 10, 70_000), WebSocketMessageType.Binary, false, default);
        await a.SendAsync(new ArraySegment<byte>(tam, 70_010, tam.Length - 70_010), WebSocketMessageType.Binary, true, default);
        var parcali = (await alan.ReceiveFrameAsync(default))!.Value;
        // The decoded payload equals the encoded frame minus its 17 header bytes.
        Assert.Equal(tam.Skip(17), parcali.Payload);

        await gonderen.DisposeAsync();
        // Disposing a second time must not throw.
        await gonderen.DisposeAsync();
        // After the sender closes, receiving yields null rather than an exception.
        Assert.Null(await alan.ReceiveFrameAsync(default));
    }
}
