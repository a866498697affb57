/*
 * Shows the JIT-compiled machine code of a managed method as HTML table rows, using ClrMD attached
 * to the current process. Disassemble first forces compilation, then tries several lookups to find
 * the method's hot code region. It decodes that region with Iced and formats each instruction with
 * a tooltip for its mnemonic. Rows are tagged with their IL offset by walking the method's
 * IL-to-native map in step with the instructions. Errors become a styled " ?" marker carrying the
 * message, so the method returns text instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Hyperlinq;
using LINQPad;
using Microsoft.Diagnostics.Runtime;
using Iced.Intel;

namespace LINQPad.Reflection
{
	class NativeDisassembler : IDisposable, INativeDisassembler
	{
		DataTarget _target;

		ClrRuntime _runtime;
		
		public NativeDisassembler()
		{
			// Attaches to this very process without suspending it, so the code being disassembled
			// is live.
			using (var process = Process.GetCurrentProcess())
				_target = DataTarget.AttachToProcess(process.Id, false);

			// Uses the first CLR runtime found in the process.
			_runtime = _target.ClrVersions[0].CreateRuntime ();
		}
		
		static readonly FormatterOptions FormatterOptions = new FormatterOptions ()
		{
			HexPrefix = "0x", HexSuffix = null, UppercaseHex = false, SpaceAfterOperandSeparator = true
		};
		
		public string Disassemble(MethodBase method, ILStyler styler)
		{
			var writer = new StringWriter();

			// Appends a " ?" marker whose tooltip is the error, then returns everything written so
			// far.
			string dg (string error)
			{
				writer.WriteLine (styler.StyleWithToolTip (styler.EscapeText (" ?", true), error));
				return writer.ToString ();
			}

			try {
				var handle = method.MethodHandle;

				try
				{
					// Forces JIT compilation so there is native code to find; open generic methods
					// throw ArgumentException.
					RuntimeHelpers.PrepareMethod (handle);
				}
				catch (ArgumentException)
				{
					return dg ("Unable to find suitable type parameters");
				}

				var clrMethod = _runtime.GetMethodByHandle ((ulong) handle.Value.ToInt64 ());
				var info = GetHotColdInfo (clrMethod);

				// The all-ones value for the pointer size is treated as an invalid hot start.
				var address = IntPtr.Size == 4 ? 0xffffffff : ulong.MaxValue;

				// As a second try, ClrMD's cached data is flushed, because it can be stale for
				// code jitted after attaching.
				if (clrMethod == null || !info.HasValue || info.Value.HotStart == address) {
					_runtime.FlushCachedData ();
					clrMethod = _runtime.GetMethodByHandle ((ulong) handle.Value.ToInt64 ());
					info = GetHotColdInfo (clrMethod);
				}

				// As a third try, the method is resolved from its native entry point instead of
				// its handle.
				if (clrMethod == null || !info.HasValue || info.Value.HotStart == address) {
					ulong pAddress = (ulong) handle.GetFunctionPointer ().ToInt64 ();
					clrMethod = _runtime.GetMethodByInstructionPointer (pAddress);
					info = GetHotColdInfo (clrMethod);
				}

				// If every lookup failed, the checks below find which step failed and report a
				// specific error.
				if (!info.HasValue || info.Value.HotStart == address)
				{
					if (clrMethod == null)
						clrMethod = _runtime.GetMethodByHandle ((ulong) handle.Value.ToInt64 ()); // try one more

					if (clrMethod == null)
						return dg ("No CLR method");

					info = clrMethod.HotColdInfo;

					if (!info.HasValue)
						return dg ("No hot/cold regions");

					if (info.Value.HotStart == address)
						return dg ("Invalid hot/cold regions - " + method.ToString ());
				}

				var ulStart = info.Value.HotStart;
				var uiLength = info.Value.HotSize;

				// Lengths above 100000 bytes are rejected as implausible.
				if (uiLength < 0 || uiLength > 100000)
				{
					return dg ("Invalid method length");
				}

				var hasEndProlog = uiLength == 0;
				if (hasEndProlog)
					return dg (method.IsGenericMethod ? "Generic methods are not supported with ClrMD" : "Zero method length");

				var pStart = (IntPtr.Size == 4) ? new IntPtr((int)ulStart) : new IntPtr((long)ulStart);

				var reader = new NativeCodeReader(pStart, uiLength);
				// The decoder's bitness follows the process pointer size.
				var decoder = Decoder.Create(IntPtr.Size == 4 ? 32 : 64, reader);

				var instructions = new InstructionList();
				
				// Setting IP to the real address makes branch targets and instruction IPs
				// absolute.
				decoder.IP = ulStart;

				while (decoder.IP < ulStart + uiLength)
				{
					decoder.Decode (out instructions.AllocUninitializedElement());

					// Search for the end of the method, ignoring trailing or intermediate garbage
					if (hasEndProlog && instructions[instructions.Count-1].Mnemonic == Mnemonic.Int3)
					{
						break;
					}
				}

				var resolver = new AsmSymbolResolver(_runtime, ulStart, uiLength);
				var formatter = new IntelFormatter(FormatterOptions, resolver);
				
				var i = clrMethod.ILOffsetMap.GetEnumerator();
				var hasNext = i.MoveNext();

				ILToNativeMap? current = null;
				
				foreach (var inst in instructions)
				{
					// This skips map entries that start before the instruction, which assumes the
					// map is ordered by start address.
					while (hasNext && i.Current.StartAddress < inst.IP)
					{
						hasNext = i.MoveNext();
					}

					int? il = null;

					if (hasNext && inst.IP == i.Current.StartAddress)
					{
						il = i.Current.ILOffset;
					}
					else if (current != null && inst.IP <= current.Value.EndAddress)
					{
						il = current.Value.ILOffset;
					}
					
					var ilAttr = il == null ? "" : $"data-kind='asm' data-metatoken='{method.MetadataToken}' data-il='{il}'";

					if (hasNext && inst.IP == i.Current.StartAddress) current = i.Current;
					
					writer.Write ($"<tr class='ilElement' {ilAttr}>");
					writer.Write ("<td>L");
					// The offset is relative to the method start in four hex digits; for example,
					// an IP of ulStart + 0x1a gives "L001a".
					writer.Write ((inst.IP - ulStart).ToString ("x4"));
					writer.Write ("</td>");
					
					var output = new StringOutput ();
					
					formatter.FormatMnemonic (in inst, output);
					
					var mnem = output.ToStringAndReset ().Trim ();

					X64Lookup.Codes.TryGetValue (mnem?.ToUpperInvariant () ?? "", out var comment);
					
					// AVX forms are looked up again without their V prefix; for example, "vmovaps"
					// falls back to "MOVAPS".
					if (!string.IsNullOrEmpty (mnem) && comment == null && mnem.StartsWithOrdinal ("V", true))
						X64Lookup.Codes.TryGetValue (mnem.Substring (1).ToUpperInvariant (), out comment);

					writer.Write ("<td><span class='opcode' title=\"");

					if (!string.IsNullOrEmpty (comment))
						writer.Write (styler.EscapeText (comment));
					
					writer.Write ("\">");
					writer.Write (styler.EscapeText (mnem));
					
					// On a dev machine, mnemonics with no description are flagged in red.
					if (Log.DevMachine && string.IsNullOrEmpty (comment))
						writer.Write ("<span style='background-color:red'><br />NOT FOUND</span>");
					
					writer.Write ("</span></td><td>");
					formatter.FormatAllOperands(in inst, output);
					writer.Write (styler.EscapeText (output.ToStringAndReset (), true));
					writer.WriteLine ("</td></tr>");
				}

				return writer.ToString ().Trim ();
			}
			catch (Exception ex)
			{
				Log.Write (ex);
				return dg (ex.Message);
			}
		}

		HotColdRegions? GetHotColdInfo (ClrMethod method)
		{
			if (method == null) return null;
			
			// When the method itself has no hot code, a method of the same type with the same
			// token and signature that does have code is used instead.
			if (method.HotColdInfo.HotSize != 0) return method.HotColdInfo;
			
			if (method.Type == null) return null;

			var signature = method.Signature;

			foreach (var m2 in method.Type.Methods)
			{
				if (m2.MetadataToken == method.MetadataToken && m2.Signature == signature && m2.HotColdInfo.HotSize != 0)
				{
					return m2.HotColdInfo;
				}
			}

			return null;
		}

		/// <summary>
		/// Setting both fields to null makes a repeated Dispose a no-op.
		/// </summary>
		public void Dispose()
		{
			_runtime?.Dispose();
			_target?.Dispose();
			_runtime = null;
			_target = null;
		}
	}
	
	/// <summary>
	/// Wraps a native code address and byte length as an Iced CodeReader so the decoder can read
	/// jitted code straight from memory.
	/// </summary>
	public class NativeCodeReader : CodeReader
	{
		readonly IntPtr _startPointer;
		readonly uint _length;
		uint _offset;

		public NativeCodeReader (IntPtr startPointer, uint length) => (_startPointer, _length) = (startPointer, length);
	}
}
