using System.Collections.Generic;
using System.Threading;

namespace EdgeLink
{
    // Outbound input for one peer. Hook and UI threads post; the peer's sender
    // loop takes everything queued in one go.
    internal sealed class InputQueue
    {
        private readonly List<InMsg> items = new List<InMsg>();

        public void Post(byte type, int a, int b, int c)
        {
            lock (items)
            {
                items.Add(new InMsg { Type = type, A = a, B = b, C = c });
                Monitor.Pulse(items);
            }
        }

        /// <summary>
        /// Moves everything queued into list. Waits up to timeoutMs when empty; false when nothing came.
        /// </summary>
        public bool Take(List<InMsg> list, int timeoutMs)
        {
            lock (items)
            {
                if (items.Count == 0) Monitor.Wait(items, timeoutMs);
                if (items.Count == 0) return false;
                list.AddRange(items);
                items.Clear();
                return true;
            }
        }
    }
}
