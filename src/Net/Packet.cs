/*
 * Message types of the network protocol, stored as a byte and numbered from 1 to 24, so zero, the
 * enum's default, names no type.
 */
namespace ProgressionMP.Net
{
    public enum Packet : byte
    {
        Hello = 1,
        Welcome = 2,
        Reject = 3,
        Reload = 4,
        Ready = 5,
        Command = 6,
        StreamCommand = 7,
        TickTarget = 8,
        Ack = 9,
        Checksum = 10,
        Desync = 11,
        Chat = 12,
        PlayerList = 13,
        Disconnect = 14,
        ResyncRequest = 15,
        DesyncReport = 16,
        Ping = 17,
        Pong = 18,
        Scoreboard = 19,
        EditorWorld = 20,
        Presence = 21,
        MapPing = 22,
        GameDataQuery = 23,
        GameDataList = 24,
    }
}
