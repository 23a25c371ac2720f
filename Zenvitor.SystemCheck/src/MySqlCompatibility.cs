/*
 * Lists four compatibility outcomes; Unknown is the default, zero, value.
 */
using System.Net.Sockets;

namespace Zenvitor.SystemCheck;

internal enum MySqlCompatibility
{
    Unknown,
    Supported,
    Unsupported,
    MariaDb
}
