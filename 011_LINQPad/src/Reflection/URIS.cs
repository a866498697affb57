/*
 * Disassembles the JIT-compiled native code of a managed method in the running process into HTML
 * table rows. NativeDisassembler attaches ClrMD to its own process, forces compilation, finds the
 * method's hot code region through a chain of fallback lookups, decodes the bytes with Iced
 * through NativeCodeReader and writes one row per instruction, tagged with its IL offset and an
 * opcode description. Failures are written as a styled " ?" row whose tooltip carries the message.
 */
namespace LINQPad.Reflection {
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Reflection;
	using System.Reflection.Emit;
	using System.Runtime;
	using System.Runtime.CompilerServices;
	using System.Runtime.ExceptionServices;
	using System.Security;
	using System.Text;
	using Iced.Intel;
	using Microsoft.Diagnostics.Runtime;

	class NativeDisassembler : IDisposable {
		DataTarget _target;
		ClrRuntime _runtime;

		/// <summary>
		/// Attaches to the current process without suspending it, and builds the runtime from the
		/// first CLR version found.
		/// </summary>
		public NativeDisassembler() {
			using (var proc = Process.GetCurrentProcess())
				_target = DataTarget.AttachToProcess(proc.Id, false);

			_runtime = _target.ClrVersions[0].CreateRuntime();
		}

		static readonly FormatterOptions FormatterOptions = new FormatterOptions {
			HexPrefix = "0x",
			HexSuffix = null,
			UppercaseHex = false,
			SpaceAfterOperandSeparator = true,
		};

		/// <returns>Table rows</returns>
		public string Disassemble(MethodBase method, ILStyler styler) {
			var writer = new StringWriter();

			// Appends the error row to whatever rows were already written and returns the whole
			// text, so an exception partway through the loop still returns the earlier rows.
			string bmn(string error) {
				writer.WriteLine(styler.StyleWithToolTip(styler.EscapeText(" ?", true), error));
				return writer.ToString();
			}

			try {
				var handle = method.MethodHandle;

				try {
					// Forces the JIT to compile the method so that native code exists before ClrMD
					// looks for it.
					RuntimeHelpers.PrepareMethod(handle);
				} catch (ArgumentException) { // Can't prepare generic methods without providing generic parameters.
					return bmn("Unable to find suitable type parameters");
				}

				var clrMethod = _runtime.GetMethodByHandle((ulong) handle.Value.ToInt64());
				var hotColdInfo = GetHotColdInfo(clrMethod);

				// All bits set for the pointer width, for example 0xffffffff in a 32-bit process,
				// marks a missing code address.
				ulong NullPointer = IntPtr.Size == 4 ? 0xffff_ffff : unchecked((ulong) -1);

				// Flushing ClrMD's cached data makes the second lookup re-read the runtime state.
				if (clrMethod == null || hotColdInfo == null || hotColdInfo.Value.HotStart == NullPointer) {
					_runtime.FlushCachedData();

					clrMethod = _runtime.GetMethodByHandle((ulong) handle.Value.ToInt64());
					hotColdInfo = GetHotColdInfo(clrMethod);
				}

				// Falls back to resolving the method from its entry point as an instruction
				// pointer.
				if (clrMethod == null || hotColdInfo == null || hotColdInfo.Value.HotStart == NullPointer) {
					ulong pointer = (ulong) handle.GetFunctionPointer().ToInt64();

					clrMethod = _runtime.GetMethodByInstructionPointer(pointer);
					hotColdInfo = GetHotColdInfo(clrMethod);
				}

				// The last resort reads HotColdInfo directly, without the sibling search, so each
				// failure can be reported with its own message.
				if (hotColdInfo == null || hotColdInfo.Value.HotStart == NullPointer) {
					if (clrMethod == null) {
						clrMethod = _runtime.GetMethodByHandle((ulong) handle.Value.ToInt64());

						if (clrMethod == null)
							return bmn("No CLR method");
					}

					hotColdInfo = clrMethod.HotColdInfo;

					if (hotColdInfo == null)
						return bmn("No hot/cold regions");

					if (hotColdInfo.Value.HotStart == NullPointer)
						return bmn("Invalid hot/cold regions - " + method);
				}

				ulong address = hotColdInfo.Value.HotStart;
				uint size = hotColdInfo.Value.HotSize;

				if (size > 100000)
					return bmn("Invalid method length");

				bool singleRet = size == 0;

				if (singleRet)
					return bmn(method.IsGenericMethod ? "Generic methods are not supported with ClrMD" : "Zero method length");

				// Generic methods are decoded only up to their first ret.
				if (method.IsGenericMethod)
					singleRet = true;

				nint startPointer = IntPtr.Size == 4 ? new IntPtr((int) address) : new IntPtr((long) address);
				var codeReader = new NativeCodeReader(startPointer, size);
				var decoder = Iced.Intel.Decoder.Create(IntPtr.Size == 4 ? 32 : 64, codeReader, DecoderOptions.None);
				var instructions = new InstructionList();

				decoder.IP = address;

				// Stops at the end of the hot region, or at the first ret when singleRet is set.
				while (decoder.IP < address + size) {
					decoder.Decode(out instructions.AllocUninitializedElement());

					if (singleRet && instructions[instructions.Count - 1].Mnemonic == Mnemonic.Ret)
						break;
				}

				var symbolResolver = new AsmSymbolResolver(_runtime, address, size);
				var formatter = new IntelFormatter(FormatterOptions, symbolResolver);
					
				var maps = clrMethod.ILOffsetMap;
				var mapsE = maps.GetEnumerator();
				bool mapsA = mapsE.MoveNext();
				ILToNativeMap? mapsI = null;

				// The IL map is walked in step with the instructions, skipping entries that start
				// below the current IP. With an entry {Start 0x10, End 0x1f, IL 3}, an instruction
				// at 0x10 gets IL 3 and remembers the entry, one at 0x18 inherits 3, and one at
				// 0x20 gets no IL offset.
				foreach (var instruction in instructions) {
					while (mapsA && mapsE.Current.StartAddress < instruction.IP)
						mapsA = mapsE.MoveNext();

					int? il =
						mapsA && instruction.IP == mapsE.Current.StartAddress ? mapsE.Current.ILOffset :
						mapsI == null || instruction.IP > mapsI.Value.EndAddress ? (int?) null :
						mapsI.Value.ILOffset;

					string mapAttrs = il != null ? $"data-kind='asm' data-metatoken='{method.MetadataToken}' data-il='{il}'" : "";

					if (mapsA && instruction.IP == mapsE.Current.StartAddress)
						mapsI = mapsE.Current;

					writer.Write("<tr class='ilElement' ");
					writer.Write(mapAttrs);
					writer.Write(">");

					writer.Write("<td>L");
					// Labels are offsets from the method start, so an instruction 0x1a bytes in is
					// written as L001a.
					writer.Write((instruction.IP - address).ToString("x4"));
					writer.Write("</td>");

					var output = new StringOutput();

					formatter.FormatMnemonic(instruction, output);

					var mne = output.ToStringAndReset().Trim();
					X64Lookup.Codes.TryGetValue(mne?.ToUpperInvariant() ?? "", out var desc);

					// For VEX forms such as vaddps, the description of the name without the
					// leading V (ADDPS) is used when the full name has none.
					if (!string.IsNullOrEmpty(mne) && desc == null && mne.StartsWithOrdinal("V", true))
						X64Lookup.Codes.TryGetValue(mne.Substring(1).ToUpperInvariant(), out desc);

					writer.Write("<td><span class='opcode' title=\"");

					if (!string.IsNullOrEmpty(desc))
						writer.Write(styler.EscapeText(desc));

					writer.Write("\">");

					writer.Write(styler.EscapeText(mne));

					if (Log.DevMachine && string.IsNullOrEmpty(desc))
						writer.Write("<span style='background-color:red'><br />NOT FOUND</span>");

					writer.Write("</span></td><td>");

					formatter.FormatAllOperands(instruction, output);
					writer.Write(styler.EscapeText(output.ToStringAndReset(), true));

					writer.WriteLine("</td></tr>");
				}

				return writer.ToString().Trim();
			} catch (Exception ex) {
				Log.Write(ex);

				return bmn(ex.Message);
			}
		}

		/// <summary>
		/// Returns the method's own region when its hot size is non-zero; otherwise searches the
		/// declaring type for a method with the same metadata token and signature whose hot size is
		/// non-zero, and returns null if none is found.
		/// </summary>
		HotColdRegions? GetHotColdInfo(ClrMethod method) {
			if (method == null)
				return null;

			if (method.HotColdInfo.HotSize != 0)
				return method.HotColdInfo;

			if (method.Type == null)
				return null;

			string sig = method.Signature;

			foreach (var m in method.Type.Methods) {
				if (m.MetadataToken != method.MetadataToken || m.Signature != sig)
					continue;

				if (m.HotColdInfo.HotSize != 0)
					return m.HotColdInfo;
			}

			return null;
		}

		public void Dispose() {
			_runtime?.Dispose();
			_target?.Dispose();

			_runtime = null;
			_target = null;
		}
	}


	/// <summary>
	/// Reads code bytes straight from this process's memory, one per call, and returns -1 once the
	/// given length is used up, which ends decoding. The offset only moves forward, so each reader
	/// serves a single pass.
	/// </summary>
	public class NativeCodeReader : CodeReader {
		readonly IntPtr _startPointer;
		readonly uint _length;
		uint _offset;

		public NativeCodeReader(IntPtr startPointer, uint length) =>
			(_startPointer, _length) = (startPointer, length);

		public override unsafe int ReadByte() {
			if (_offset >= _length)
				return -1;

			byte value = Unsafe.Read<byte>((_startPointer + (int) _offset).ToPointer());

			_offset++;

			return value;
		}
	}
}
