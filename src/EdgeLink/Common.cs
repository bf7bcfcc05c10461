/*
 * Shared vocabulary for the program: enums for button styles, screen edges, license states and
 * roles, the byte codes that tag each protocol message, and a struct holding one message's type
 * plus three integer arguments.
 */
namespace EdgeLink;

internal enum BtnKind
{
    Primary = 0,
    Secondary = 1,
    Danger = 2,
    Ghost = 3,
}

internal static class BuildInfo
{
    public const string LicenseServer = "https://license.edgelink.example";
    public const string PinnedKeySha256 = "c43549abda08f34295b0a1a79bf68b56e805a1d73ca011e96d64bbb42dfe15a1";
}

internal enum Edge
{
    Left = 0,
    Right = 1,
    Up = 2,
    Down = 3,
}

/// <summary>
/// Same shape as the viewer's Queue.Post(type, a, b, c) calls; arguments a message doesn't use are
/// sent as zero.
/// </summary>
internal struct InMsg
{
    public byte Type;
    public int A;
    public int B;
    public int C;
}

internal enum LicStatus
{
    NotActivated = 0,
    Valid = 1,
    NeedsOnline = 2,
    Expired = 3,
    Revoked = 4,
    ClockWrong = 5,
}

/// <summary>
/// Codes are grouped by range: 1–5 link setup and keepalive, 10–16 input, 20–25 clipboard and
/// files, 30–32 view control, 40–43 video. Every value is distinct, so declaration order doesn't
/// matter.
/// </summary>
internal static class Msg
{
    public const byte Auth = 1;
    public const byte Hello = 2;
    public const byte Ping = 3;
    public const byte Pong = 4;
    public const byte DataHello = 5;
    public const byte Move = 10;
    public const byte Button = 11;
    public const byte Wheel = 12;
    public const byte Key = 13;
    public const byte ReleaseAll = 14;
    public const byte Active = 15;
    public const byte ScreenInfo = 16;
    public const byte ViewStart = 30;
    public const byte ViewStop = 31;
    public const byte ViewDenied = 32;
    public const byte VideoHello = 40;
    public const byte VideoInfo = 41;
    public const byte VideoRect = 42;
    public const byte VideoCursor = 43;
    public const byte ClipText = 20;
    public const byte ClipImage = 21;
    public const byte FilesBegin = 22;
    public const byte FileHeader = 23;
    public const byte FileData = 24;
    public const byte FilesEnd = 25;
}

internal enum Role
{
    Server = 0,
    Client = 1,
}
