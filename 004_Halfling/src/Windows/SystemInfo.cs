using System;

namespace Halfling.Windows;

/// <summary>
/// A description of the machine, for problem reports and for checks such as low memory or an old
/// graphics driver. Values the platform could not find are null or zero.
/// </summary>
public class SystemInfo
{
	public string? OS { get; }
	public string? Architecture { get; }
	public string? OSVersion { get; }
	public string? CPU { get; }
	public int CPUThreads { get; }
	public int CPUCores { get; }
	/// <summary>
	/// Total physical memory, in bytes.
	/// </summary>
	public ulong SystemRAM { get; }
	public string? VideoAdapter { get; }
	/// <summary>
	/// Memory of the video adapter, in bytes.
	/// </summary>
	public ulong VideoRAM { get; }
	public string? VideoAdapterDriverVersion { get; }
	/// <summary>
	/// The date of the video adapter's driver.
	/// </summary>
	public DateTime? VideoAdapterDate { get; }

	public SystemInfo(string? os, string? architecture, string? osVersion, string? cpu, int cpuThreads, int cpuCores, ulong totalMemory,
		string? gpu, ulong vram, string? gpuDriverVer, DateTime? gpuDriverDate)
	{
		OS = os;
		Architecture = architecture;
		OSVersion = osVersion;
		CPU = cpu;
		CPUThreads = cpuThreads;
		CPUCores = cpuCores;
		SystemRAM = totalMemory;
		VideoAdapter = gpu;
		VideoRAM = vram;
		VideoAdapterDriverVersion = gpuDriverVer;
		VideoAdapterDate = gpuDriverDate;
	}

	public override string ToString()
	{
		return $"OS: {OS} {OSVersion} ({Architecture})\nCPU: {CPU} ({CPUCores} cores, {CPUThreads} threads)\nRAM: {SystemRAM / (1024 * 1024)} MB\n" +
			$"GPU: {VideoAdapter} ({VideoRAM / (1024 * 1024)} MB, driver {VideoAdapterDriverVersion} of {VideoAdapterDate:yyyy-MM-dd})";
	}
}
