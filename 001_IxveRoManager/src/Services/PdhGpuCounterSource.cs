/*
 * Wraps a single PDH query for GPU engine utilization and turns each collection into a list of
 * per-instance readings. The query and counter are opened lazily on the first TryCollect, and an
 * opening failure is cached so later calls fail at once without retrying. Because the counter is
 * rate based, the first successful collection only primes it. Each later collection asks for the
 * needed buffer size, grows a reusable unmanaged buffer if needed, and copies out the named values
 * whose status is valid or new. Dispose releases the buffer and query, and every TryCollect after
 * it fails.
 */
using System.Runtime.InteropServices;

namespace IxveRo.Manager.Services;

/// <summary>
/// Raw reading of the PDH counter <c>\GPU Engine(*)\Utilization Percentage</c>.
///
/// Only discovers and reads instances from the system.
///
/// First-sample semantics: the source keeps state
/// (<see cref="_hasBaseline"/>); the first successful <see cref="TryCollect"/> only
/// consumes the baseline reading and returns <c>isBaselineOnly = true</c> with no
/// instances. The two cases are kept apart: explicit baseline-only vs valid data.
/// Only instances with a valid or new CStatus are returned.
/// </summary>
public sealed class PdhGpuCounterSource : IGpuCounterSource
{
    /// <summary>
    /// PDH status codes and flags, compared against native return values.
    /// </summary>
    private const uint PdhFmtDouble = 0x00000200; // PDH_FMT_DOUBLE
    private const uint PdhMoreData = 0x800007D2;  // PDH_MORE_DATA
    private const uint PdhCstatusValidData = 0x00000000;
    private const uint PdhCstatusNewData = 0x00000001;

    private const string GpuEngineCounterPath = @"\GPU Engine(*)\Utilization Percentage";

    /// <summary>
    /// The unmanaged buffer is kept between calls and only ever grows; _bufferBytes records its
    /// real capacity, which can exceed the last size PDH asked for.
    /// </summary>
    private nint _queryHandle = nint.Zero;
    private nint _counterHandle = nint.Zero;
    private nint _buffer = nint.Zero;
    private int _bufferBytes;
    private bool _initialized;
    private bool _hasBaseline;
    private bool _disposed;
    private string? _initError;

    [DllImport("pdh.dll", EntryPoint = "PdhOpenQuery", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQuery(string? szDataSource, nint dwUserData, out nint phQuery);

    [DllImport("pdh.dll", EntryPoint = "PdhAddEnglishCounter", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounter(nint hQuery, string szFullCounterPath, nint dwUserData, out nint phCounter);

    [DllImport("pdh.dll", EntryPoint = "PdhCollectQueryData")]
    private static extern uint PdhCollectQueryData(nint hQuery);

    [DllImport("pdh.dll", EntryPoint = "PdhGetFormattedCounterArray", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArray(
        nint hCounter,
        uint dwFormat,
        ref uint lpdwBufferSize,
        ref uint lpdwItemCount,
        nint itemBuffer);

    [DllImport("pdh.dll", EntryPoint = "PdhCloseQuery")]
    private static extern uint PdhCloseQuery(nint hQuery);

    /// <summary>
    /// Once _initError is set, initialization is never attempted again for this instance, so a
    /// missing counter stays reported with its first status code.
    /// </summary>
    private bool EnsureInitialized()
    {
        if (_initialized)
            return true;
        if (_initError != null)
            return false;

        uint status = PdhOpenQuery(null, nint.Zero, out _queryHandle);
        if (status != 0)
        {
            _initError = $"PDH OpenQuery failed (0x{status:X8})";
            return false;
        }

        status = PdhAddEnglishCounter(_queryHandle, GpuEngineCounterPath, nint.Zero, out _counterHandle);
        if (status != 0)
        {
            // The query was opened but the counter could not be added, so the query is closed here
            // to avoid leaking the handle.
            PdhCloseQuery(_queryHandle);
            _queryHandle = nint.Zero;
            _initError = $"PDH GPU Engine counter unavailable (0x{status:X8})";
            return false;
        }

        _initialized = true;
        return true;
    }

    /// <summary>
    /// Returns true both for a baseline-only collection and for real data; false always comes with
    /// an error message and an empty list.
    /// </summary>
    public bool TryCollect(
        out IReadOnlyList<RawGpuEngineReading> readings,
        out bool isBaselineOnly,
        out string? error)
    {
        readings = [];
        isBaselineOnly = false;
        error = null;

        if (_disposed)
        {
            error = "PDH GPU counter source disposed";
            return false;
        }

        if (!EnsureInitialized())
        {
            error = _initError ?? "PDH GPU Engine counter unavailable";
            return false;
        }

        uint status = PdhCollectQueryData(_queryHandle);
        if (status != 0)
        {
            error = $"PDH CollectQueryData failed (0x{status:X8})";
            return false;
        }

        if (!_hasBaseline)
        {
            // First sample: only the baseline is consumed. Instances are NOT
            // read.
            _hasBaseline = true;
            isBaselineOnly = true;
            return true;
        }

        uint bufferSize = 0;
        uint itemCount = 0;
        // Called with a null buffer and zero size only to learn the required byte count and item
        // count; PDH_MORE_DATA is the expected answer here, not a failure.
        status = PdhGetFormattedCounterArray(_counterHandle, PdhFmtDouble, ref bufferSize, ref itemCount, nint.Zero);
        if (status != PdhMoreData && status != 0)
        {
            error = $"PDH GetFormattedCounterArray size query failed (0x{status:X8})";
            return false;
        }

        if (itemCount == 0 || bufferSize == 0)
        {
            // No GPU instances exist yet (e.g. nothing is using the GPU yet).
            // This is still a valid PDH reading.
            readings = [];
            return true;
        }

        // Example: a first request for 10000 bytes allocates 14096. A later request for 12000
        // reuses that buffer, while 15000 frees it and allocates 19096. The checked cast throws if
        // the size plus margin exceeds int range.
        if (bufferSize > (uint)_bufferBytes)
        {
            if (_buffer != nint.Zero)
                Marshal.FreeHGlobal(_buffer);
            // Insurance: the GPU Engine counter can grow between the size query
            // and the read (new instances). A small extra margin is reserved.
            int reserve = checked((int)bufferSize + 4096);
            _buffer = Marshal.AllocHGlobal(reserve);
            _bufferBytes = reserve;
        }

        // The whole capacity is passed, not the size from the query, so PDH can use the spare
        // margin if instances appeared in between. Growth beyond the margin makes the read below
        // fail for this call.
        bufferSize = (uint)_bufferBytes;
        status = PdhGetFormattedCounterArray(_counterHandle, PdhFmtDouble, ref bufferSize, ref itemCount, _buffer);
        if (status != 0)
        {
            error = $"PDH GetFormattedCounterArray read failed (0x{status:X8})";
            return false;
        }

        // Items sit back to back from the start of the buffer. Their name pointers point into the
        // same buffer, so each name is copied out before the buffer is reused.
        int itemSize = Marshal.SizeOf<PdhFmtCounterValueItem>();
        var list = new List<RawGpuEngineReading>((int)itemCount);
        for (int i = 0; i < itemCount; i++)
        {
            nint ptr = nint.Add(_buffer, i * itemSize);
            var item = Marshal.PtrToStructure<PdhFmtCounterValueItem>(ptr);
            if (item.FmtValue.CStatus != PdhCstatusValidData && item.FmtValue.CStatus != PdhCstatusNewData)
                continue;

            string? name = Marshal.PtrToStringUni(item.SzName);
            if (string.IsNullOrEmpty(name))
                continue;

            // A non-finite value such as NaN is reported as 0 so callers only ever see finite
            // numbers.
            double value = double.IsFinite(item.FmtValue.DoubleValue) ? item.FmtValue.DoubleValue : 0;
            list.Add(new RawGpuEngineReading(name, value, item.FmtValue.CStatus));
        }
        readings = list;
        return true;
    }

    /// <summary>
    /// Safe to call more than once. Closing the query also releases its counter, so the counter
    /// handle is only cleared.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (_buffer != nint.Zero)
        {
            Marshal.FreeHGlobal(_buffer);
            _buffer = nint.Zero;
            _bufferBytes = 0;
        }
        if (_queryHandle != nint.Zero)
        {
            PdhCloseQuery(_queryHandle);
            _queryHandle = nint.Zero;
            _counterHandle = nint.Zero;
        }
    }

    /// <summary>
    /// With sequential layout, padding follows CStatus so DoubleValue sits at the 8-byte offset of
    /// the native union.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PdhFmtCounterValue
    {
        public uint CStatus;
        public double DoubleValue;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PdhFmtCounterValueItem
    {
        public nint SzName;
        public PdhFmtCounterValue FmtValue;
    }
}
