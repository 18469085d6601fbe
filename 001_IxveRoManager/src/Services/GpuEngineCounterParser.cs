namespace IxveRo.Manager.Services;

/// <summary>
/// Una lectura RAW del contador PDH <c>\GPU Engine(*)\Utilization Percentage</c>:
/// identificador de instancia, valor double y CStatus del PDH.
/// </summary>
public readonly record struct RawGpuEngineReading(string InstanceName, double UtilizationPercent, uint CounterStatus);

/// <summary>
/// Una instancia GPU Engine parseada. Formato del nombre de instancia:
/// <c>pid_3288_luid_0x00000000_0x00024C0E_phys_0_eng_0_engtype_3D</c>.
/// </summary>
/// <param name="ProcessId">Process ID embebido en el nombre de la instancia.</param>
/// <param name="LuidKey">Identificador lógico del adaptador (LUID).</param>
/// <param name="PhysicalAdapterIndex"><c>phys_N</c> en el nombre.</param>
/// <param name="EngineIndex"><c>eng_N</c> en el nombre.</param>
/// <param name="EngineType"><c>3D</c>, <c>Compute_0..N</c>, <c>VideoDecode</c>, etc.</param>
public readonly record struct ParsedGpuEngineInstance(
    int ProcessId,
    string LuidKey,
    int PhysicalAdapterIndex,
    int EngineIndex,
    string EngineType);

/// <summary>
/// Agregado de una muestra GPU.
/// </summary>
/// <param name="Provenance"><see cref="MetricProvenance"/> de la muestra.</param>
/// <param name="UtilizationPercent">Utilización total o <c>null</c>.</param>
/// <param name="AdapterName">Nombre del adaptador o <c>null</c> si no aplica.</param>
/// <param name="DominantEngineType">Engine con mayor peso (3D, Compute, etc.) o <c>null</c>.</param>
/// <param name="Engine3DPercent">Suma de engines 3D o <c>null</c>.</param>
/// <param name="EngineCopyPercent">Suma de engines Copy o <c>null</c>.</param>
/// <param name="MatchedEngineInstances">Número de instancias PDH del proceso elegido.</param>
/// <param name="IsThrottledReuse">Si esta muestra reusa el último valor.</param>
/// <param name="StatusMessage">Mensaje humano corto para overlay/diagnóstico.</param>
public sealed record GpuSampleResult(
    MetricProvenance Provenance,
    double? UtilizationPercent,
    string? AdapterName,
    string? DominantEngineType,
    double? Engine3DPercent,
    double? EngineCopyPercent,
    int MatchedEngineInstances,
    bool IsThrottledReuse,
    string StatusMessage);
