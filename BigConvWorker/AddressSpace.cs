/*
 * Walks the process's virtual address space with VirtualQuery to report total free space and the
 * largest contiguous free region, and can deliberately fragment that space for testing.
 * MaxUserAddress bounds the walk in LargestFreeBlock, and Describe turns both figures into
 * megabytes for the worker's startup log. ApplyTestReservation reads an environment variable and
 * acts only in a 32-bit process. It either reserves every free region below 2GB or reserves
 * fixed-size blocks and then releases every other one. It returns Describe's figures taken after
 * those reservations, so the log shows the resulting layout.
 */
using System.Runtime.InteropServices;

namespace BigConvWorker;

/// <summary>
/// 프로세스의 <b>주소 공간</b> 진단과 시험용 선점기.
///
/// 32비트에서 사용자 주소 범위는 2GB(3GB 부팅 조건이면 3GB)다. 코드·스택 단편화와
/// 라이브러리 로드 베이스 때문에 <b>남은 공간이 충분해 보여도 큰 단일 할당은 실패할 수</b> 있다.
/// 그래서 총 여유와 가장 큰 연속 여유 구간을 운영 기록에 남긴다.
/// </summary>
internal static class AddressSpace
{
    /// <summary>
    /// Win32 memory-state, allocation-type and protection values, passed to
    /// VirtualAlloc/VirtualFree or compared with the State returned by VirtualQuery.
    /// </summary>
    private const uint MEM_FREE = 0x00010000;
    private const uint MEM_RESERVE = 0x00002000;
    private const uint MEM_RELEASE = 0x00008000;
    private const uint PAGE_NOACCESS = 0x01;

    // 2GB 미만 예약(32비트에서 쓴다 — 64비트 워커는 이 한도가 무의미)
    private const long TwoGb = 2147483648L;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint VirtualQuery(nint lpAddress, out MEMORY_BASIC_INFORMATION lpBuffer, nint dwLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint VirtualAlloc(nint lpAddress, nint dwSize, uint flAllocationType, uint flProtect);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool VirtualFree(nint lpAddress, nint dwSize, uint dwFreeType);

    [DllImport("kernel32.dll")]
    private static extern void GetSystemInfo(out SYSTEM_INFO lpSystemInfo);

    /// <summary>
    /// On 32-bit, the value goes through uint so addresses above 2GB stay positive: 0x80000000 read
    /// as int is -2147483648, but read as uint it is 2147483648.
    /// </summary>
    private static long U(nint p) => IntPtr.Size == 4 ? (uint)p.ToInt32() : p.ToInt64();
    /// <summary>
    /// This is the inverse of U; on 32-bit it keeps only the low 32 bits of the long.
    /// </summary>
    private static nint P(long v) => IntPtr.Size == 4 ? new nint((int)(uint)v) : new nint(v);

    /// <summary>사용자 주소 공간의 상한(SYSTEM_INFO의 최대 응용 프로그램 주소).</summary>
    public static long MaxUserAddress()
    {
        GetSystemInfo(out SYSTEM_INFO si);
        return U(si.lpMaximumApplicationAddress);
    }

    /// <summary>가장 큰 연속 <see cref="MEM_FREE"/> 구간의 크기와 총 여유를 돌려준다.</summary>
    public static long LargestFreeBlock(out long totalFree)
    {
        totalFree = 0;
        long largest = 0;
        // The walk starts at 64KB because the lowest 64KB of a Windows process is never
        // allocatable.
        long addr = 0x00010000;
        long maxAddr = MaxUserAddress();
        int mbiSize = Marshal.SizeOf<MEMORY_BASIC_INFORMATION>();
        while (addr < maxAddr)
        {
            // VirtualQuery returns the bytes written, and zero means the query failed. Either a
            // zero return or a non-positive region size ends the walk, so the loop cannot spin on
            // one address.
            if (VirtualQuery(P(addr), out MEMORY_BASIC_INFORMATION mbi, new nint(mbiSize)) == nint.Zero) break;
            long baseAddr = U(mbi.BaseAddress);
            long size = U(mbi.RegionSize);
            if (size <= 0) break;
            if (mbi.State == MEM_FREE)
            {
                // maxAddr is the last usable byte, so the free region is clipped at the top. For
                // example, with max 0x7FFEFFFF and a free region at 0x7FF00000 of 0x100000 bytes,
                // the counted segment is 0x7FFF0000 - 0x7FF00000 = 0xF0000.
                long seg = Math.Min(size, maxAddr + 1 - baseAddr);
                totalFree += seg;
                if (seg > largest) largest = seg;
            }
            // Each step jumps to the end of the region just described, so every region is visited
            // exactly once.
            addr = baseAddr + size;
        }
        return largest;
    }

    public static string Describe()
    {
        long largest = LargestFreeBlock(out long totalFree);
        // Shifting right by 20 converts bytes to whole megabytes, truncating any remainder.
        return $"address space: max=0x{MaxUserAddress():X} free={totalFree >> 20}MB largestFree={largest >> 20}MB";
    }

    /// <summary>
    /// 실험용: BIGCONV_WORKER_TEST_VM=<high|chop:MB> 로 2GB 아래를 여러 조각 예약해
    /// 단편화된 주소 공간을 시험할 수 있다. 32비트 워커가 아니면 무시하고 현황만 보고한다.
    ///   high      : 2GB 아래 MEM_FREE 구간을 전부 예약
    ///   chop:MB   : MB짜리 예약을 지칠 때까지 한 뒤 하나 걸러 푼다 — 모든 풀린 구멍이 MB급
    /// </summary>
    public static string ApplyTestReservation()
    {
        string mode = Environment.GetEnvironmentVariable("BIGCONV_WORKER_TEST_VM");
        if (string.IsNullOrEmpty(mode)) return null;
        // In a 64-bit process no reservation is made; only the current figures are reported.
        if (IntPtr.Size != 4) return "test-vm: 32비트 워커에서만 쓴다 — 무시 · " + Describe();

        if (mode.Equals("high", StringComparison.OrdinalIgnoreCase))
        {
            // 2GB 아래 가용 구간을 64KB 경계로 맞춰 모아 둔 뒤 전부 예약한다.
            var survivors = new List<(long a, long len)>();
            long addr = 0x00010000;
            int size = Marshal.SizeOf<MEMORY_BASIC_INFORMATION>();
            while (addr < TwoGb)
            {
                // Free regions are collected first and reserved afterwards, so the reservations do
                // not alter the regions still being walked.
                if (VirtualQuery(P(addr), out MEMORY_BASIC_INFORMATION m, new nint(size)) == nint.Zero) break;
                long b = U(m.BaseAddress);
                long len = U(m.RegionSize);
                if (len <= 0) break;
                if (m.State == MEM_FREE)
                {
                    // The start is rounded up and the end rounded down to the 64KB allocation
                    // granularity. For example, base 0x12345000 with length 0x30000 gives
                    // 0x12350000 to 0x12370000, which is 0x20000 bytes.
                    long start = (b + 0xFFFF) & ~(long)0xFFFF;
                    long end = Math.Min(b + len, TwoGb) & ~(long)0xFFFF;
                    if (end > start) survivors.Add((start, end - start));
                }
                addr = b + len;
            }
            long got = 0;
            foreach (var (a, len) in survivors)
                if (VirtualAlloc(P(a), P(len), MEM_RESERVE, PAGE_NOACCESS) != nint.Zero) got += len;
            return $"test-vm high: 2GB 아래 {got >> 20}MB 예약 · {Describe()}";
        }

        // A non-numeric or non-positive size falls through to the unknown-value message.
        if (mode.StartsWith("chop:", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(mode.Substring(5), out int mb) && mb > 0)
        {
            long each = (long)mb << 20;
            var addrs = new List<nint>();
            while (true)
            {
                nint p = VirtualAlloc(nint.Zero, P(each), MEM_RESERVE, PAGE_NOACCESS);
                if (p == nint.Zero) break;
                addrs.Add(p);
            }
            // Blocks are sorted by address so that releasing odd indices leaves each freed hole
            // between two blocks that stay reserved. For example, chop:64 frees holes of 67108864
            // bytes each.
            addrs.Sort((x, y) => U(x).CompareTo(U(y)));
            for (int i = 1; i < addrs.Count; i += 2) VirtualFree(addrs[i], nint.Zero, MEM_RELEASE);
            return $"test-vm chop:{mb}: {addrs.Count}개 예약 · 하나 걸러 풂 · {Describe()}";
        }

        return $"test-vm: 알 수 없는 값 '{mode}' — 무시";
    }

    /// <summary>
    /// The sequential layout mirrors the Win32 structure, and nint fields track pointer width so
    /// the same declaration works in 32-bit and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORY_BASIC_INFORMATION
    {
        public nint BaseAddress;
        public nint AllocationBase;
        public uint AllocationProtect;
        public nint RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_INFO
    {
        /// <summary>
        /// These two fields occupy the structure's leading DWORD union.
        /// </summary>
        public ushort wProcessorArchitecture;
        public ushort wReserved;
        public uint dwPageSize;
        public nint lpMinimumApplicationAddress;
        public nint lpMaximumApplicationAddress;
        public nint dwActiveProcessorMask;
        public uint dwNumberOfProcessors;
        public uint dwProcessorType;
        public uint dwAllocationGranularity;
        public ushort wProcessorLevel;
        public ushort wProcessorRevision;
    }
}
