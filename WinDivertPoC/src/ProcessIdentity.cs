/*
 * Declares value-equal records that identify a process and map TCP four-tuples and UDP local
 * endpoints to their owning process ids.
 */
using System.Collections.Concurrent;
using System.Runtime;
using System.Management;
using System.Net;
using System.Threading.Channels;

namespace WinDivertPoC;

/// <summary>
/// Equality requires both fields to match, so a process id reused with a different start time forms
/// a distinct key.
/// </summary>
internal readonly record struct ProcessIdentityKey(int ProcessId, long StartTimeUtcTicks);
internal readonly record struct TcpOwnershipKey(IPAddress LocalAddress, ushort LocalPort, IPAddress RemoteAddress, ushort RemotePort);
internal readonly record struct UdpOwnershipKey(IPAddress LocalAddress, ushort LocalPort);

/// <summary>
/// InstanceId defaults to null and InstanceResolutionComplete to false when they are not supplied.
/// </summary>
public sealed record ProcessIdentity(int ProcessId, long StartTimeUtcTicks, string ProcessName, string? InstanceId = null, bool InstanceResolutionComplete = false);

internal readonly record struct TcpOwnershipRow(IPAddress LocalAddress, ushort LocalPort, IPAddress RemoteAddress, ushort RemotePort, int ProcessId);
internal readonly record struct UdpOwnershipRow(IPAddress LocalAddress, ushort LocalPort, int ProcessId);
