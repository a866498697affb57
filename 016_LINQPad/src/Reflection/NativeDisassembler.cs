/*
 * Disassembles the JIT-compiled native code of a method in the current process and renders it as
 * HTML table rows. Disassemble prepares the method, takes a new ClrMD snapshot of its own process,
 * finds the method's hot code region through several fallback lookups, and decodes the bytes with
 * Iced. It then writes one row per instruction, holding the offset, mnemonic, tooltip and
 * operands. A row is linked back to IL through data attributes when an IL-to-native map entry
 * covers it. The snapshot and runtime stay in fields between calls, are replaced on each call and
 * are released by Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Iced.Intel;

using Microsoft.Diagnostics.Runtime;

namespace LINQPad.Reflection
{
	internal class NativeDisassembler : IDisposable, INativeDisassembler
	{
		/// <summary>
		/// Snapshot of the current process; it is replaced on every Disassemble call and disposed
		/// together with _runtime.
		/// </summary>
		private DataTarget _target;
		private ClrRuntime _runtime;
		/// <summary>
		/// Shared by every formatter Disassemble creates: lowercase hex with a 0x prefix and a
		/// space after each operand separator.
		/// </summary>
		private static readonly FormatterOptions FormatterOptions = new FormatterOptions
		{
			HexPrefix = "0x",
			HexSuffix = null,
			UppercaseHex = false,
			SpaceAfterOperandSeparator = true,
		};

		public NativeDisassembler()
		{
		}

		/// <summary>
		/// Disposing a snapshot frees the runtime's DAC, which ClrMD loads into this process. On Linux
		/// and macOS the DAC's PAL leaves a thread-exit handler on each thread that called it, so that
		/// thread would crash as it ends; loading the DAC once more here keeps it loaded.
		/// </summary>
		static NativeDisassembler()
			=> NativeLibrary.TryLoad (Path.Combine (RuntimeEnvironment.GetRuntimeDirectory(), OperatingSystem.IsWindows() ? "mscordaccore.dll"
				: OperatingSystem.IsMacOS() ? "libmscordaccore.dylib" : "libmscordaccore.so"), out _);

		/// <summary>
		/// Returns HTML rows on success. On any failure it returns an escaped " ?" marker whose
		/// tooltip carries the error text, so the caller always gets a displayable string.
		/// </summary>
		public string Disassemble (MethodBase method, ILStyler styler)
		{
			var writer = new StringWriter();

			// Appends the failure marker after any rows already written and returns the whole
			// buffer.
			string Fail (string error)
			{
				writer.WriteLine (styler.StyleWithToolTip (styler.EscapeText (" ?", irgnoreTextStyle: true), error));
				return writer.ToString();
			}

			try
			{
				RuntimeMethodHandle methodHandle = method.MethodHandle;

				// It's necessary to prepare the method when using generics to get the
				// JIT to fully insert the dictionary entries for the method.
				try
				{
					RuntimeHelpers.PrepareMethod (methodHandle);
				}
				catch (ArgumentException)
				{
					return Fail ("Unable to find suitable type parameters");
				}

				// Close the old process if it exists
				_runtime?.Dispose();
				_target?.Dispose();

				// The snapshot is taken after PrepareMethod, so the code jitted by that call is in
				// it.
				using (var ps = Process.GetCurrentProcess())
					_target = DataTarget.CreateSnapshotAndAttach (ps.Id);

				_runtime = _target.ClrVersions[0].CreateRuntime();

				ClrMethod clrMethod = _runtime.GetMethodByHandle ((ulong) methodHandle.Value.ToInt64());

				HotColdRegions? hotCold = GetHotColdInfo (clrMethod);

				ulong methodStart = IntPtr.Size == 4 ? uint.MaxValue : ulong.MaxValue; // invalid address marker
				if (clrMethod == null || hotCold == null || hotCold.Value.HotStart == methodStart)
				{
					// Flush the DataTarget caches if we can't find the method, or if
					// its location is the invalid address marker.
					_runtime.FlushCachedData();
					clrMethod = _runtime.GetMethodByHandle ((ulong) methodHandle.Value.ToInt64());
					hotCold = GetHotColdInfo (clrMethod);
				}

				if (clrMethod == null || hotCold == null || hotCold.Value.HotStart == methodStart)
				{
					// Second fallback: resolve the method from the address its function pointer
					// refers to.
					ulong ptr = (ulong) methodHandle.GetFunctionPointer().ToInt64();
					clrMethod = _runtime.GetMethodByInstructionPointer (ptr);
					hotCold = GetHotColdInfo (clrMethod);
				}

				// Last resort: read HotColdInfo directly, without the signature search in
				// GetHotColdInfo, and report which step failed.
				if (hotCold == null || hotCold.Value.HotStart == methodStart)
				{
					if (clrMethod == null)
					{
						clrMethod = _runtime.GetMethodByHandle ((ulong) methodHandle.Value.ToInt64());
						if (clrMethod == null)
							return Fail ("No CLR method");
					}

					hotCold = clrMethod.HotColdInfo;
					if (hotCold == null)
						return Fail ("No hot/cold regions");

					if (hotCold.Value.HotStart == methodStart)
						return Fail ("Invalid hot/cold regions - " + method);
				}

				// Only the hot region is disassembled; no cold region is shown.
				ulong startAddress = hotCold.Value.HotStart;
				uint length = hotCold.Value.HotSize;

				if (length < 0 || length > 100000)
					return Fail ("Invalid method length");

				var functionLength = length;
				var isLengthZero = functionLength == 0;

				if (isLengthZero)
					return Fail (method.IsGenericMethod ? "Generic methods are not supported with ClrMD" : "Zero method length");

				IntPtr startPointer;

				if (IntPtr.Size == 4)
					startPointer = new IntPtr ((int) startAddress);
				else
					startPointer = new IntPtr ((long) startAddress);

				// Decode x86
				var codeReader = new NativeCodeReader (startPointer, length);

				Decoder decoder;

				if (IntPtr.Size == 4)
					decoder = Decoder.Create (32, codeReader);
				else
					decoder = Decoder.Create (64, codeReader);

				var instructions = new InstructionList();
				// IP starts at the real address, so instruction IPs are absolute. Decoding stops
				// once IP reaches start + length; for example, start 0x1000 with length 0x20
				// decodes until IP is at least 0x1020.
				decoder.IP = startAddress;

				while (decoder.IP < startAddress + length)
				{
					decoder.Decode (out instructions.AllocUninitializedElement());
					if (isLengthZero && instructions[instructions.Count - 1].Mnemonic == Mnemonic.Int3)
						break;
				}

				// Formatters
				AsmSymbolResolver symResolver = new AsmSymbolResolver (_runtime, startAddress, length);

				Formatter formatterIntel = new IntelFormatter (FormatterOptions, symResolver);

				// Yield to the iterator to grab the next IL mapping
				var nativeCodes = clrMethod.ILOffsetMap.GetEnumerator();
				// The map is merged with the instructions in a single forward pass, so it needs
				// entries in ascending StartAddress order. Once the map is exhausted, hasNext
				// stays false.
				bool hasNext = nativeCodes.MoveNext();
				ILToNativeMap? lastHotColdRegion = null;

				// An instruction at an entry's start takes that entry's IL offset. Otherwise it
				// reuses the IL offset of the entry remembered from the previous instruction, and
				// gets no mapping if it lies past that entry's EndAddress.
				foreach (ref var ins in instructions)
				{
					while (hasNext && (nativeCodes.Current.StartAddress < ins.IP))
						hasNext = nativeCodes.MoveNext();

					int? ilMapping;

					if (hasNext && (ins.IP == nativeCodes.Current.StartAddress))
						ilMapping = nativeCodes.Current.ILOffset;
					else if (lastHotColdRegion == null || ins.IP > lastHotColdRegion.Value.EndAddress)
						ilMapping = null;
					else
						ilMapping = lastHotColdRegion.Value.ILOffset;

					// Rows without an IL mapping get no data attributes and cannot be linked to
					// IL.
					string attr = ilMapping == null ? "" : "data-kind='asm' data-metatoken='" + method.MetadataToken + "' data-il='" + ilMapping + "'";

					if (hasNext && (ins.IP == nativeCodes.Current.StartAddress))
						lastHotColdRegion = nativeCodes.Current;

					writer.Write ("<tr class='ilElement' " + attr + ">");

					writer.Write ("<td>L");
					// The offset is relative to the method start, as four hex digits: IP
					// 0x7ff81234 with start 0x7ff81200 prints L0034.
					writer.Write ((ins.IP - startAddress).ToString ("x4"));
					writer.Write ("</td>");

					var output = new StringOutput();

					formatterIntel.FormatMnemonic (ref ins, output);
					string opcode = output.ToStringAndReset().Trim();
					X64Lookup.Codes.TryGetValue (opcode?.ToUpperInvariant() ?? "", out string opcodeTooltip);

					// A miss for a mnemonic starting with v is retried without that letter, e.g.
					// VMOVDQU is looked up as MOVDQU.
					if (!string.IsNullOrEmpty (opcode) && opcodeTooltip == null && opcode.StartsWithOrdinal ("V", true)) // support for vmovdqa, vmovdqu, etc
						X64Lookup.Codes.TryGetValue (opcode[1..].ToUpperInvariant(), out opcodeTooltip);

					writer.Write ("<td><span class='opcode' title=\"");
					if (!string.IsNullOrEmpty (opcodeTooltip))
						writer.Write (styler.EscapeText (opcodeTooltip));
					writer.Write ("\">");
					writer.Write (styler.EscapeText (opcode));

					if (LogCore.DevMachine && string.IsNullOrEmpty (opcodeTooltip))
						writer.Write ("<span style='background-color:red'><br />NOT FOUND</span>");

					writer.Write ("</span></td>");

					writer.Write ("<td>");

					formatterIntel.FormatAllOperands (ref ins, output);
					writer.Write (styler.EscapeText (output.ToStringAndReset(), irgnoreTextStyle: true));
					writer.WriteLine ("</td></tr>");
				}

				return writer.ToString().Trim();
			}
			catch (Exception ex)
			{
				// Any exception is logged and turned into the error marker instead of propagating.
				Log.Write (ex);
				return Fail (ex.Message);
			}
		}

		/// <summary>
		/// Returns the method's own info when its hot size is non-zero. Otherwise it searches the
		/// declaring type for a method with the same token and signature that has code. It returns
		/// null if none is found or if the method or its type is null.
		/// </summary>
		HotColdRegions? GetHotColdInfo (ClrMethod method)
		{
			if (method == null)
				return null;

			// I dunno, but CLRMD is going to take forever to enumerate all the
			// methods in the type. This shortcut works. 99% of the time.

			if (method.HotColdInfo.HotSize != 0)
				return method.HotColdInfo;

			// Slow case

			if (method.Type == null)
				return null;

			string signature = method.Signature;

			foreach (var m in method.Type.Methods)
			{
				if (m.MetadataToken == method.MetadataToken && m.Signature == signature && m.HotColdInfo.HotSize != 0)
					return m.HotColdInfo;
			}

			return null;
		}

		/// <summary>
		/// A later Disassemble call creates a new snapshot.
		/// </summary>
		public void Dispose()
		{
			_runtime?.Dispose();
			_target?.Dispose();

			_runtime = null;
			_target = null;
		}
	}
}
