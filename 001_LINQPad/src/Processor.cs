using System.Runtime.InteropServices;

namespace LINQPad;

// This class holds machine / process architecture details
internal record Processor
{
	// x64 currently predominates so that's the default
	public static readonly Processor X64 = new Processor(Architecture.X64);
	public static readonly Processor X86 = new Processor(Architecture.X86);
	public static readonly Processor Arm64 = new Processor(Architecture.Arm64);
	public static readonly Processor[] All = new[] {X64, X86, Arm64};
	
	// This will be the LINQPad architecture
	private static Processor _running;
	/// <summary>
	/// Both caches fill lazily without locking; a race only builds an equal record twice.
	/// </summary>
	private static Processor _machine;

	// This is used for special files/folders if a user has changed their LINQPad architecture
	public static string GetMatchedGuiLauncher(string folder)
	{
		if (!GlobalConstants.IsUnix)
		{
			// If next to this process (which is fairly typical on Windows), use that
			var p = Path.Combine(folder, $"{AppVersion.GuiNameBase}.exe");
			// FromExe returns null for unreadable headers, which also falls through to the
			// suffixed name, e.g. LINQPad9-arm64.exe.
			if (!File.Exists(p) || FromExe(p) != Running)
			{
				// If there's a multi-architecture thing happening, try to match the architecture
				p = Path.Combine(folder, $"{AppVersion.GuiNameBase}{Running.Suffix}.exe");
			}
			
			return p;
		}
		else
		{
			// Unix uses the bare name, with no extension or architecture suffix.
			return Path.Combine(folder, $"{AppVersion.GuiNameBase}");
		}
	}
	
	public static Processor Running => _running ??= new Processor(RuntimeInformation.ProcessArchitecture);
	public static Processor Machine => _machine ??= new Processor(GetMachineArchitecture());

	public static Processor FromExe(string path)
	{
		var data = new byte[4096];
		
		using (var s = File.OpenRead(path))
		{
			// Files shorter than 4096 bytes return null rather than being read short.
			if (s.Length < 4096) return null;
			s.Read(data, 0, 4096);

		}

		// Offset 0x3c of a PE file holds the offset of the PE signature; the 16-bit machine field
		// follows its 4 bytes.
		var peHeaderOffset = BitConverter.ToInt32(data, 0x3c);
		// The ushort at offset+4 needs offset+5 below 4096; the 4090 bound keeps that with margin.
		if (peHeaderOffset < 0 || peHeaderOffset + 4 > 4090) return null; // 4090 = leave room for archWord

		var archWord = BitConverter.ToUInt16(data, peHeaderOffset + 4);
		
		// Any machine value other than these three yields null.
		switch (archWord)
		{
			case 0x8664:		return Processor.X64;
			case 0xAA64:		return Processor.Arm64;
			case 0x014c:		return Processor.X86;
		}
		return null;
	}

	public static bool IsRunningNative => Running == Machine;

	private static Architecture GetMachineArchitecture()
	{
		// macOS always counts as Arm64, whatever the process architecture.
		if (GlobalConstants.IsMac) return Architecture.Arm64;

		// PROCESSOR_ARCHITECTURE is Windows' variable; other systems tell the machine's architecture.
		if (GlobalConstants.IsUnix) return RuntimeInformation.OSArchitecture;

		// A missing variable gives X64.
		var s = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")?.ToUpperInvariant();
		
		if (s == "ARM64") return Architecture.Arm64;
		if (s == "X86") return Architecture.X86;
		return Architecture.X64;
	}

	public readonly Architecture ProcessArchitecture;
	public readonly string ID, Suffix;

	//////

	public string RID => GlobalConstants.IsMac ? "osx" + Suffix : GlobalConstants.IsUnix ? "linux" + Suffix : "win" + Suffix;

	// x86 -> Win32, Arm64 -> arm64, x64 -> x64
	public string GetSuffixForCPlusPlus() => ProcessArchitecture == Architecture.X86 ? "Win32" : ID.ToString();

	//////

	public Processor(Architecture processArchitecture)
	{
		// Any other architecture folds into X64, so ID is always "x64", "x86" or "arm64" and
		// Suffix "-x64", "-x86" or "-arm64".
		if (processArchitecture == Architecture.X86 || processArchitecture == Architecture.Arm64)
			ProcessArchitecture = processArchitecture;
		else
			ProcessArchitecture = Architecture.X64;
	
		ID = ProcessArchitecture.ToString().ToLowerInvariant();
		Suffix = "-" + ID;
	}

	public bool IsX64 => ProcessArchitecture == Architecture.X64;
	public bool IsX86 => ProcessArchitecture == Architecture.X86;
	public bool IsArm64 => ProcessArchitecture == Architecture.Arm64;
	public bool Is32Bit => ProcessArchitecture == Architecture.X86;
	public bool Is64Bit => !Is32Bit;
	
	/// <summary>
	/// X86 runs on anything, X64 on X64 or Arm64, Arm64 only on Arm64.
	/// </summary>
	public bool IsUsableOn(Processor target) => this == target || target.IsArm64 || IsX86;
}
