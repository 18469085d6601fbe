/*
 * Lists the machine's graphics adapters once per resolver instance and maps each LUID string key
 * to its driver-reported description, memory, software flag and mirror flag. CreateDXGIFactory1
 * yields a factory whose methods are called through raw vtable offsets. Each adapter and the
 * factory are released in finally blocks. Any failure leaves the map with whatever was collected
 * so far, possibly empty, and that result stays cached for the instance's lifetime.
 */
using System.Runtime.InteropServices;

namespace IxveRo.Manager.Services;

/// <summary>
/// LUID plus DXGI adapter metadata as reported by the driver.
/// </summary>
public sealed record GpuAdapterInfo(
    string LuidKey,
    string Description,
    ulong DedicatedVideoMemoryMb,
    bool IsSoftware,
    bool IsVirtualDisplayMirror);

public sealed class DxgiAdapterResolver : IGpuAdapterResolver
{
    /// <summary>
    /// Interface ID passed to CreateDXGIFactory1 to request the IDXGIFactory1 interface.
    /// </summary>
    private static readonly Guid IidDxgiFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private const uint DxgiAdapterFlagSoftware = 0x2;

    /// <summary>
    /// The first caller runs the enumeration, and Lazy in thread-safe mode makes concurrent callers
    /// wait for that one result. Adapters added later are not seen by this instance.
    /// </summary>
    private readonly Lazy<IReadOnlyDictionary<string, GpuAdapterInfo>> _cached;

    public DxgiAdapterResolver()
    {
        _cached = new Lazy<IReadOnlyDictionary<string, GpuAdapterInfo>>(
            EnumerateAdaptersSafe,
            isThreadSafe: true);
    }

    public IReadOnlyDictionary<string, GpuAdapterInfo> GetAdaptersByLuid() => _cached.Value;

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr ppFactory);

    /// <summary>
    /// Calls EnumAdapters1 (IDXGIFactory1 vtable slot 12) and GetDesc1 (IDXGIAdapter1
    /// vtable slot 10) through their vtable indices.
    /// </summary>
    private static IReadOnlyDictionary<string, GpuAdapterInfo> EnumerateAdaptersSafe()
    {
        var map = new Dictionary<string, GpuAdapterInfo>(StringComparer.OrdinalIgnoreCase);
        // Descriptions are added only for hardware adapters not already flagged by name, because
        // the || in the mirror test short-circuits first.
        var namedDescriptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var iid = IidDxgiFactory1;
            // A failing HRESULT or a null factory gives an empty map.
            if (CreateDXGIFactory1(ref iid, out var factory) != 0 || factory == IntPtr.Zero)
                return map;

            try
            {
                // A COM object's first pointer-sized field points to its vtable, and slot n sits
                // at n * IntPtr.Size, so slot 12 is at byte 96 in a 64-bit process.
                var factoryVtbl = Marshal.ReadIntPtr(factory);
                var enumAdapters1 = Marshal.GetDelegateForFunctionPointer<EnumAdapters1Delegate>(
                    Marshal.ReadIntPtr(factoryVtbl, 12 * IntPtr.Size));

                // At most 32 adapters are read; the loop stops at the first index that returns a
                // failing HRESULT.
                for (uint idx = 0; idx < 32; idx++)
                {
                    if (enumAdapters1(factory, idx, out var adapter) != 0 || adapter == IntPtr.Zero)
                        break;

                    try
                    {
                        var adapterVtbl = Marshal.ReadIntPtr(adapter);
                        var getDesc1 = Marshal.GetDelegateForFunctionPointer<GetDesc1Delegate>(
                            Marshal.ReadIntPtr(adapterVtbl, 10 * IntPtr.Size));

                        // Adapters whose description cannot be read are skipped, and the finally
                        // block still releases them.
                        if (getDesc1(adapter, out var desc) != 0)
                            continue;

                        // High 0 and low 0x1A2B give "0x00000000_0x00001A2B"; a negative high part
                        // prints in two's complement, so -1 becomes FFFFFFFF.
                        var key = FormatLuidKey(desc.AdapterLuidHigh, desc.AdapterLuidLow);
                        var software = (desc.Flags & DxgiAdapterFlagSoftware) != 0;
                        var description = (desc.Description ?? string.Empty).Trim();
                        // Parsec virtual display adapters are flagged as mirrors by name.
                        var isNamedVirtual = description.Contains("Parsec", StringComparison.OrdinalIgnoreCase);
                        // A repeated description on a hardware adapter also marks it as a mirror;
                        // the first instance of any given description is never flagged.
                        var isMirror = isNamedVirtual || (!software && !namedDescriptions.Add(description));
                        // A repeated LUID overwrites the earlier entry. An empty description is
                        // replaced by the key. Memory is whole megabytes by integer division, so
                        // 8589934592 bytes gives 8192, and anything under 1 MB gives 0.
                        map[key] = new GpuAdapterInfo(
                            key,
                            string.IsNullOrEmpty(description) ? key : description,
                            desc.DedicatedVideoMemory / (1024UL * 1024UL),
                            software,
                            isMirror);
                    }
                    finally
                    {
                        ReleaseCom(adapter);
                    }
                }
            }
            finally
            {
                ReleaseCom(factory);
            }
        }
        catch
        {
            // Best-effort: an absent LUID means "no data".
        }

        return map;
    }

    /// <summary>
    /// Release is IUnknown vtable slot 2, after QueryInterface and AddRef.
    /// </summary>
    private static void ReleaseCom(IntPtr obj)
    {
        if (obj == IntPtr.Zero) return;
        var vtbl = Marshal.ReadIntPtr(obj);
        var release = Marshal.GetDelegateForFunctionPointer<ReleaseDelegate>(Marshal.ReadIntPtr(vtbl, 2 * IntPtr.Size));
        release(obj);
    }

    /// <summary>
    /// Field order and types must match the native adapter descriptor exactly. The description is
    /// an inline 128-character buffer, nuint follows pointer width for SIZE_T, and the LUID is laid
    /// out as low part then high part.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DxgiAdapterDesc1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public uint AdapterLuidLow;
        public int AdapterLuidHigh;
        public uint Flags;
    }

    /// <summary>
    /// Public, so other code can build keys in the same format to look up entries.
    /// </summary>
    public static string FormatLuidKey(int highPart, uint lowPart)
        => $"0x{highPart:X8}_0x{lowPart:X8}";

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdapters1Delegate(IntPtr factory, uint index, out IntPtr adapter);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDesc1Delegate(IntPtr adapter, out DxgiAdapterDesc1 desc);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint ReleaseDelegate(IntPtr obj);
}
