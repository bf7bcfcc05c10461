using System.Text;

namespace EdgeLink
{
    // Byte layout shared by both ends: ints are little-endian, strings plain UTF-8.
    internal static class Wire
    {
        public static void PutInt(byte[] b, int off, int v)
        {
            b[off] = (byte)v; b[off + 1] = (byte)(v >> 8); b[off + 2] = (byte)(v >> 16); b[off + 3] = (byte)(v >> 24);
        }

        public static int GetInt(byte[] b, int off)
        {
            return b[off] | (b[off + 1] << 8) | (b[off + 2] << 16) | (b[off + 3] << 24);
        }

        public static byte[] Str(string s) { return Encoding.UTF8.GetBytes(s ?? ""); }

        public static string ReadStr(byte[] b) { return Encoding.UTF8.GetString(b); }

        // One input event: its type as the message type, then A, B and C. buf holds at least 12 bytes.
        public static void SendInput(SecureChannel ch, InMsg m, byte[] buf)
        {
            PutInt(buf, 0, m.A); PutInt(buf, 4, m.B); PutInt(buf, 8, m.C);
            ch.Send(m.Type, buf, 0, 12);
        }
    }
}
