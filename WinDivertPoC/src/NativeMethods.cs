/*
 * Wraps the Win32 and NT calls that tie sockets and DNS traffic to processes. It reads the IPv4
 * TCP and UDP owner-PID tables, and for a PID it reads the image name, creation time and command
 * line; it also finds the PID hosting the Dnscache service. Every process query opens a handle
 * with limited query access and closes it in a finally. The public process and service lookups
 * turn failures into null, an empty string or 0, while the table readers throw Win32Exception.
 */
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using MProcessClient.Services;

namespace WinDivertPoC;

/// <summary>
/// Windows APIs of the backend: owner-PID tables, process identity and command line, Dnscache PID.
/// </summary>
internal static class NativeMethods
{
    private const int AF_INET = 2;
    private const int TCP_TABLE_OWNER_PID_ALL = 5;
    private const int UDP_TABLE_OWNER_PID = 1;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const int ProcessCommandLineInformation = 60;

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int af, int tableClass, uint reserved);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedUdpTable(IntPtr table, ref int size, bool order, int af, int tableClass, uint reserved);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr process, int infoClass, IntPtr info, int size, out int returned);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr manager, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(IntPtr service, int level, IntPtr buffer, int size, out int needed);

    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>The image file name ("x.exe"), null when the process is gone.</summary>
    public static string? GetProcessName(int pid)
    {
        try
        {
            var path = QueryImagePath(pid);
            return path == null ? null : Path.GetFileName(path);
        }
        catch { return null; }
    }

    /// <summary>PID, creation time (UTC ticks) and image name, without WMI.</summary>
    public static ProcessIdentity? ReadProcessIdentity(int pid)
    {
        try
        {
            var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (handle == IntPtr.Zero) return null;
            try
            {
                // A failed or zero creation time yields null; pairing the PID with creation ticks
                // lets a later process that reuses the PID be told apart.
                if (!GetProcessTimes(handle, out var creation, out _, out _, out _) || creation <= 0) return null;
                var path = QueryImagePath(handle);
                return path == null ? null
                    : new ProcessIdentity(pid, DateTime.FromFileTimeUtc(creation).Ticks, Path.GetFileName(path));
            }
            finally { CloseHandle(handle); }
        }
        catch { return null; }
    }

    /// <summary>The emulator instance id in the process command line, "" when none.</summary>
    public static string GetProcessInstanceId(int pid)
    {
        try
        {
            // Both reads must succeed; a null from either, for example when the process exits
            // between them, gives an empty string.
            var name = GetProcessName(pid);
            var commandLine = ReadCommandLine(pid);
            return name == null || commandLine == null ? "" : EmulatorHelper.GetEmulatorInstanceId(name, commandLine) ?? "";
        }
        catch { return ""; }
    }

    /// <summary>PID of the service host that runs Dnscache, 0 if unknown.</summary>
    public static int GetDnsClientProcessId()
    {
        const uint SC_MANAGER_CONNECT = 0x0001, SERVICE_QUERY_STATUS = 0x0004;
        // 36 bytes is SERVICE_STATUS_PROCESS, nine DWORDs, and the buffer is freed in the finally
        // on every path.
        IntPtr manager = IntPtr.Zero, service = IntPtr.Zero, buffer = Marshal.AllocHGlobal(36);
        try
        {
            manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (manager == IntPtr.Zero) return 0;
            service = OpenService(manager, "Dnscache", SERVICE_QUERY_STATUS);
            // SERVICE_STATUS_PROCESS: dwProcessId is the eighth DWORD.
            if (service == IntPtr.Zero || !QueryServiceStatusEx(service, 0, buffer, 36, out _)) return 0;
            // Offset 28 is 7 × 4 bytes into the structure that info level 0 requested above.
            return Marshal.ReadInt32(buffer, 28);
        }
        catch { return 0; }
        finally
        {
            if (service != IntPtr.Zero) CloseServiceHandle(service);
            if (manager != IntPtr.Zero) CloseServiceHandle(manager);
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>MIB_TCPROW_OWNER_PID rows; ports in host order.</summary>
    public static IReadOnlyList<TcpOwnershipRow> ReadTcpOwnershipTable() =>
        ReadTable((table, size) => GetExtendedTcpTable(table, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0), 24,
            row => new TcpOwnershipRow(Address(row, 4), Port(row, 8), Address(row, 12), Port(row, 16),
                Marshal.ReadInt32(row, 20)));

    /// <summary>MIB_UDPROW_OWNER_PID rows; ports in host order.</summary>
    public static IReadOnlyList<UdpOwnershipRow> ReadUdpOwnershipTable() =>
        ReadTable((table, size) => GetExtendedUdpTable(table, ref size, false, AF_INET, UDP_TABLE_OWNER_PID, 0), 12,
            row => new UdpOwnershipRow(Address(row, 0), Port(row, 4), Marshal.ReadInt32(row, 8)));

    /// <summary>
    /// Calls read with a buffer that doubles from 64 KiB up to 512 KiB over four tries, retrying
    /// only on ERROR_INSUFFICIENT_BUFFER. Any other nonzero result throws, and four too-small
    /// results throw error 122. The table is a DWORD row count followed by rows of rowSize bytes,
    /// and parse runs while the buffer is still allocated, so it must copy out everything it needs.
    /// </summary>
    private static List<T> ReadTable<T>(Func<IntPtr, int, uint> read, int rowSize, Func<IntPtr, T> parse)
    {
        const uint ERROR_INSUFFICIENT_BUFFER = 122;
        int size = 64 * 1024;
        for (int attempt = 0; attempt < 4; attempt++, size *= 2)
        {
            var table = Marshal.AllocHGlobal(size);
            try
            {
                uint result = read(table, size);
                if (result == ERROR_INSUFFICIENT_BUFFER) continue;
                if (result != 0) throw new Win32Exception((int)result);
                int count = Marshal.ReadInt32(table);
                var rows = new List<T>(count);
                // The bound stops at the end of the buffer even if the count claims more rows:
                // with 24-byte rows, a 64 KiB buffer holds at most (65536 − 4) / 24 = 2730.
                for (int i = 0; i < count && 4 + (i + 1) * rowSize <= size; i++)
                    rows.Add(parse(table + 4 + i * rowSize));
                return rows;
            }
            finally { Marshal.FreeHGlobal(table); }
        }
        throw new Win32Exception((int)ERROR_INSUFFICIENT_BUFFER);
    }

    /// <summary>
    /// The DWORD holds the octets in network order; the cast to uint keeps an address whose last
    /// octet is 128 or more from becoming a negative long, which IPAddress rejects.
    /// </summary>
    private static IPAddress Address(IntPtr row, int offset) => new((uint)Marshal.ReadInt32(row, offset));

    /// <summary>
    /// The port's two bytes are in network order and are read high byte first: bytes 0x01 0xBB give
    /// 443.
    /// </summary>
    private static ushort Port(IntPtr row, int offset) =>
        (ushort)((Marshal.ReadByte(row, offset) << 8) | Marshal.ReadByte(row, offset + 1));

    private static string? QueryImagePath(int pid)
    {
        var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) return null;
        try { return QueryImagePath(handle); }
        finally { CloseHandle(handle); }
    }

    private static string? QueryImagePath(IntPtr handle)
    {
        // Holds up to 1024 characters; size goes in as the capacity and comes back as the count
        // written, so ToString trims the result to the path.
        var name = new StringBuilder(1024);
        int size = name.Capacity;
        return QueryFullProcessImageName(handle, 0, name, ref size) ? name.ToString(0, size) : null;
    }

    /// <summary>The command line as a UNICODE_STRING (ProcessCommandLineInformation).</summary>
    private static string? ReadCommandLine(int pid)
    {
        var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) return null;
        var buffer = Marshal.AllocHGlobal(65536);
        try
        {
            // Any nonzero NTSTATUS, including a buffer too small for a long command line, gives
            // null.
            if (NtQueryInformationProcess(handle, ProcessCommandLineInformation, buffer, 65536, out _) != 0) return null;
            // Length is in bytes and read as unsigned, so 64 bytes give 32 characters; the Buffer
            // pointer follows at IntPtr.Size, after padding on 64-bit.
            int length = (ushort)Marshal.ReadInt16(buffer);
            var text = Marshal.ReadIntPtr(buffer, IntPtr.Size);
            return text == IntPtr.Zero ? "" : Marshal.PtrToStringUni(text, length / 2);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
            CloseHandle(handle);
        }
    }
}
