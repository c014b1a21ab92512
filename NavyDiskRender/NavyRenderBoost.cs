/*
 * Reports the logical processor count, total and free physical memory, and the largest video
 * memory found in the registry. Memory wraps the native GlobalMemoryStatusEx call and yields null
 * on any failure. FreeRam and Detect turn that null into 0. VideoMemory walks every adapter subkey
 * and keeps the biggest size it can read, skipping any subkey that throws.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

// Hardware figures for Disk Render's worker sizing. A figure the system does not give is 0 (unknown).
internal static class NavyRenderBoost
{
    internal sealed class Hardware { internal int threads; internal long ram, vram; }

    [StructLayout(LayoutKind.Sequential)]
    private sealed class MemoryStatus
    {
        /// <summary>
        /// GlobalMemoryStatusEx needs Length to hold the structure's own size before the call.
        /// Sequential layout keeps the fields in the native order.
        /// </summary>
        internal uint Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)), Load;
        internal ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
    }
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatus status);

    private static MemoryStatus Memory()
    {
        // Both a false return and any exception give null, so callers check only for null.
        try { MemoryStatus status = new MemoryStatus(); return GlobalMemoryStatusEx(status) ? status : null; }
        catch { return null; }
    }

    internal static long FreeRam() { MemoryStatus status = Memory(); return status == null ? 0 : (long)status.AvailablePhysical; }

    internal static Hardware Detect()
    {
        MemoryStatus status = Memory();
        return new Hardware { threads = Environment.ProcessorCount, ram = status == null ? 0 : (long)status.TotalPhysical, vram = VideoMemory() };
    }

    private static long VideoMemory()
    {
        long best = 0;
        try
        {
            using (RegistryKey adapters = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
            {
                if (adapters == null) return 0;
                foreach (string name in adapters.GetSubKeyNames())
                {
                    try
                    {
                        using (RegistryKey adapter = adapters.OpenSubKey(name))
                        {
                            // The 64-bit qwMemorySize value is preferred, and MemorySize is read
                            // only when it is absent.
                            object size = adapter == null ? null : adapter.GetValue("HardwareInformation.qwMemorySize") ?? adapter.GetValue("HardwareInformation.MemorySize");
                            byte[] raw = size as byte[];
                            // Binary values are read in the machine's byte order: 8 or more bytes
                            // as a signed 64-bit number, 4 to 7 bytes as unsigned 32-bit, and
                            // shorter arrays as 0. An int value is reinterpreted as unsigned, so a
                            // DWORD of 0x80000000 gives 2147483648 rather than a negative size.
                            long bytes = raw != null ? (raw.Length >= 8 ? BitConverter.ToInt64(raw, 0) : raw.Length >= 4 ? BitConverter.ToUInt32(raw, 0) : 0) : size is int ? (uint)(int)size : size == null ? 0 : Convert.ToInt64(size);
                            // Adapters are compared rather than summed, so two adapters of 4 GB
                            // and 8 GB report 8 GB.
                            best = Math.Max(best, bytes);
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }
        // This is 0 when the class key is missing, the scan throws, or no adapter has a readable
        // size.
        return best;
    }
}
