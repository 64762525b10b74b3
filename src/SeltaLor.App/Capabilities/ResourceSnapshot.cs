using System;
using System.IO;
using System.Runtime.InteropServices;
using SeltaLor.Engine.Pipeline;

namespace SeltaLor.App.Capabilities
{
    /// <summary>CPU, memory and system-disk figures of the machine; a figure that could not be read is "not known".</summary>
    public sealed class ResourceSnapshot
    {
        public static ResourceSnapshot Empty { get; } = new ResourceSnapshot(0, 0, 0, -1);

        /// <summary>Zero or negative counts (and a negative free space) mean the figure is unknown.</summary>
        public ResourceSnapshot(int cpuCores, long ramTotalBytes, long ramAvailableBytes, long systemDiskFreeBytes)
        {
            CpuCores = cpuCores;
            RamTotalBytes = ramTotalBytes;
            RamAvailableBytes = ramAvailableBytes;
            SystemDiskFreeBytes = systemDiskFreeBytes;
        }

        public int CpuCores { get; }
        public long RamTotalBytes { get; }
        public long RamAvailableBytes { get; }
        public long SystemDiskFreeBytes { get; }

        public bool CpuKnown => CpuCores > 0;
        public bool RamKnown => RamTotalBytes > 0;
        public bool SystemDiskKnown => SystemDiskFreeBytes >= 0;

        /// <summary>Few cores or little free memory (the batch pipeline's low-end rule); unknown figures never count.</summary>
        public bool IsLowEndMachine => AdaptiveLimits.IsLowEndCpuRam(CpuCores, RamAvailableBytes);
    }

    /// <summary>Reads the machine's resources; each figure that fails stays unknown.</summary>
    public static class ResourceProbe
    {
        public static ResourceSnapshot Probe()
        {
            int cores = 0;
            try { cores = Environment.ProcessorCount; } catch { }

            long total = 0, available = 0;
            try
            {
                var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
                if (GlobalMemoryStatusEx(ref status))
                {
                    total = (long)status.TotalPhys;
                    available = (long)status.AvailPhys;
                }
            }
            catch { }

            long diskFree = -1;
            try
            {
                string? root = Path.GetPathRoot(Environment.SystemDirectory);
                if (!string.IsNullOrEmpty(root)) diskFree = new DriveInfo(root).AvailableFreeSpace;
            }
            catch { }

            return new ResourceSnapshot(cores, total, available, diskFree);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
    }
}
