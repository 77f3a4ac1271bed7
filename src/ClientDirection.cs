/*
 * Enumerates five client directions, valued 0 through 4 in declaration order.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using SM_Core;

namespace FenteFen
{
    public enum ClientDirection
    {
        In,
        Out,
        Left,
        Right,
        Both,
    };
}
