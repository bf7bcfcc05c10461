using System;
using System.Collections.Generic;

namespace EdgeLink
{
    sealed class OldClientException : Exception { }
    // A connected client. The server keeps one Peer per device id.
    sealed class Peer
    {
        public string Id, Name;
        public volatile int W, H;
        public readonly InputQueue Queue = new InputQueue();
        public SecureChannel Input;
        public volatile SecureChannel Data, Video;
        /// <summary>
        /// Stays -1 until the first ping reply is timed; a reply outside 0 to 59999 ms never
        /// overwrites it.
        /// </summary>
        public volatile int RttMs = -1;
        /// <summary>
        /// Cleared by Kill; Find then stops returning this peer and its sender loop exits.
        /// </summary>
        public volatile bool Alive = true;
        // The address the peer connected from (its input channel's remote end point).
        public string Address = "";
    }
}
