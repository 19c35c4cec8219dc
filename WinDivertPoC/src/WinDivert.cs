using System.Runtime.InteropServices;

namespace WinDivertPoC;

/// <summary>
/// WinDivert 2.x P/Invoke, loaded from the drivers folder beside the exe, as the client lays it out:
/// Windows loads drivers\WinDivert.dll (with WinDivert64.sys beside it); other systems load
/// drivers/WinDivert.so, the stand-in in stubs/WinDivert.
/// </summary>
public static class WinDivert
{
    private const string Library = "drivers/WinDivert";

    public enum WinDivertLayer
    {
        Network = 0
    }

    /// <summary>WINDIVERT_ADDRESS: 80 bytes, the 64-byte layer union after the bit field.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 80)]
    public struct WinDivertAddress
    {
        public long Timestamp;
        // Layer 0-7, Event 8-15, Sniffed 16, Outbound 17, Loopback 18, Impostor 19, IPv6 20,
        // IPChecksum 21, TCPChecksum 22, UDPChecksum 23.
        private uint _flags;
        private uint _reserved;

        public bool Outbound { get => GetBit(17); set => SetBit(17, value); }
        public bool Impostor { get => GetBit(19); set => SetBit(19, value); }

        private bool GetBit(int bit) => (_flags & (1u << bit)) != 0;
        private void SetBit(int bit, bool value) =>
            _flags = value ? _flags | (1u << bit) : _flags & ~(1u << bit);
    }

    [DllImport(Library, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern IntPtr WinDivertOpen([MarshalAs(UnmanagedType.LPStr)] string filter,
        WinDivertLayer layer, short priority, ulong flags);

    [DllImport(Library, SetLastError = true)]
    public static extern bool WinDivertRecv(IntPtr handle, IntPtr pPacket, uint packetLen,
        out uint pRecvLen, ref WinDivertAddress pAddr);

    [DllImport(Library, SetLastError = true)]
    public static extern bool WinDivertSend(IntPtr handle, IntPtr pPacket, uint packetLen,
        out uint pSendLen, ref WinDivertAddress pAddr);

    [DllImport(Library, SetLastError = true)]
    public static extern bool WinDivertClose(IntPtr handle);

    [DllImport(Library)]
    public static extern bool WinDivertHelperCalcChecksums(IntPtr pPacket, uint packetLen,
        ref WinDivertAddress pAddr, ulong flags);
}
