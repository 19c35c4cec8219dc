/*
 * P/Invoke declarations for opening processes, reading their basic information and image path, and
 * extracting and freeing icons. Handles from OpenProcess go back through CloseHandle, and icons
 * from ExtractIconEx through DestroyIcon.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MProcessClient.Utils;

/// <summary>The Windows calls ProcessScanner makes.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// Field order and pointer-sized fields must match the native structure.
    /// InheritedFromUniqueProcessId holds the parent process id.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_BASIC_INFORMATION
    {
        public IntPtr ExitStatus;
        public IntPtr PebBaseAddress;
        public IntPtr AffinityMask;
        public IntPtr BasePriority;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr OpenProcess(uint processAccess, bool inheritHandle, int processId);

    /// <summary>
    /// Returns an NTSTATUS where 0 means success. It does not set the last Win32 error.
    /// </summary>
    [DllImport("ntdll.dll")]
    public static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
        ref PROCESS_BASIC_INFORMATION processInformation, int processInformationLength, out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// On input size is the buffer capacity in characters, and on success it holds the number of
    /// characters written.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder exeName, ref int size);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern uint ExtractIconEx(string file, int iconIndex, out IntPtr largeIcon, out IntPtr smallIcon, uint icons);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool DestroyIcon(IntPtr icon);
}
