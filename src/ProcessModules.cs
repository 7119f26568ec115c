/*
 * Lists the full file paths of the modules loaded in the process with the given ID. Paths opens
 * the process and collects its module handles into an array, growing the array when the reported
 * byte count exceeds it. It then resolves each handle to a path. The finally block closes the
 * process handle on every exit, including thrown errors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
namespace OpenOfficeTab.Desktop {
// Enumerates the module file paths of one process.
internal static class ProcessModules {
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool K32EnumProcessModulesEx(IntPtr process, [Out] IntPtr[] modules, uint bytes, out uint needed, uint filter);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern uint K32GetModuleFileNameEx(IntPtr process, IntPtr module, StringBuilder name, int capacity);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    internal static string[] Paths(int pid) {
        // OpenProcess returns a zero handle on failure, and the Win32 error is read immediately,
        // before another call can overwrite it.
        IntPtr process = OpenProcess(0x0400 | 0x10, false, pid);
        if (process == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try {
            IntPtr[] modules = new IntPtr[512];
            // Modules can load between calls, so a grown buffer may already be too small again.
            // Four attempts bound the retries, after which control falls through to the "changed
            // during inspection" exception.
            for (int attempt = 0; attempt < 4; attempt++) {
                uint needed;
                uint capacity = (uint)(modules.Length * IntPtr.Size);
                if (!K32EnumProcessModulesEx(process, modules, capacity, out needed, 0x03)) throw new Win32Exception(Marshal.GetLastWin32Error());
                if (needed > capacity) {
                    if (needed > 8192u * (uint)IntPtr.Size) throw new InvalidOperationException("Module list exceeded its bound.");
                    // The needed value is in bytes, and the division rounds it up to whole slots.
                    // For example, 4200 bytes with 8-byte pointers gives (4200 + 7) / 8 = 525
                    // slots. The 8192-handle check above keeps an extreme count from allocating a
                    // huge array.
                    modules = new IntPtr[(needed + (uint)IntPtr.Size - 1) / (uint)IntPtr.Size];
                    continue;
                }
                // A zero count, or one that is not a whole number of pointers, cannot be split
                // into handles, so both are rejected rather than read partially.
                if (needed == 0 || needed % (uint)IntPtr.Size != 0) throw new InvalidOperationException("Module list is unavailable.");
                List<string> paths = new List<string>();
                for (int index = 0; index < needed / (uint)IntPtr.Size; index++) {
                    StringBuilder name = new StringBuilder(32768);
                    uint length = K32GetModuleFileNameEx(process, modules[index], name, name.Capacity);
                    if (length == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
                    // A result that fills the 32768-character buffer to within one character may
                    // be cut off, so it is treated as an error instead of returning a possibly
                    // truncated path.
                    if (length >= name.Capacity - 1) throw new InvalidOperationException("Module path exceeded its bound.");
                    paths.Add(name.ToString());
                }
                return paths.ToArray();
            }
            throw new InvalidOperationException("Module list changed during inspection.");
        } finally { CloseHandle(process); }
    }
}
}
