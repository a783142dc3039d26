/*
 * Immutable record holding a video frame's bytes, keyframe flag and size.
 */
namespace RentaZa.Agent.Desktop;

public sealed record VideoPacket(
    byte[] Data,
    bool KeyFrame,
    int Width,
    int Height);
