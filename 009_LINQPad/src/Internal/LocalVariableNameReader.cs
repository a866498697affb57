using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics.SymbolStore;

namespace LINQPad.Internal
{
	/// <summary>
	/// Maps local variable slots of one method to their names, read from the module's debug
	/// symbols. Unknown slots give null.
	/// </summary>
	public class LocalVariableNameReader
	{
		#region IMetaXXX Definitions

		[ComImportAttribute()]
		[GuidAttribute("809c652e-7396-11d2-9771-00a0c9b4d50c")]
		[InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
		[ComVisible(true)]
		private interface IMetaDataDispenser
		{
			/// <summary>
			/// Keeps OpenScope in its vtable slot, so it must stay first and unused.
			/// </summary>
			void DefineScope_Placeholder();
			[PreserveSig]
			void OpenScope(
				[In, MarshalAs(UnmanagedType.LPWStr)]
            string szScope,
				[In]
            int dwOpenFlags,
				[In]
            ref Guid riid,
				[Out, MarshalAs(UnmanagedType.IUnknown)]
            out object punk);
		}

		[ComImportAttribute()]
		// [WARNING] The GUID must always be: 7DAC8207-D3AE-4c75-9B67-92801A497D44
		[Guid("7DAC8207-D3AE-4c75-9B67-92801A497D44")]
		[InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
		[ComVisible(true)]
		public interface IMetadataImport
		{
			// [name(0x00000000)] HRESULT placeholder()
			[PreserveSig]
			void Placeholder(/* Ignore this function, it is only here for vtable placement */);
		}
		#endregion

		Dictionary<int, string> _names = new Dictionary<int, string>();

		public string this[int index] => (_names.ContainsKey(index)) ? _names[index] : null;

		public LocalVariableNameReader(MethodBase m)
		{
			// Constructors get no names, so every lookup returns null.
			if (m is ConstructorInfo) return;

			ISymbolReader _reader = SymUtil.GetSymbolReaderForFile(m.DeclaringType.Assembly.Location, null);
			// The method's metadata token doubles as its symbol token.
			ISymbolMethod _method = _reader.GetMethod(new SymbolToken(m.MetadataToken));
			VisitLocals(_method.RootScope);
		}

		/// <summary>
		/// Walks nested scopes depth-first. A slot reused in a later scope overwrites the earlier
		/// name.
		/// </summary>
		void VisitLocals(ISymbolScope iSymbolScope)
		{
			foreach (var local in iSymbolScope.GetLocals())
				_names[local.AddressField1] = local.Name;

			foreach (var child in iSymbolScope.GetChildren())
				VisitLocals(child);
		}

		public static class SymUtil
		{
			/// <summary>
			/// Loads the symbols for the specified module.
			/// </summary>
			/// <param name="pathModule">The path to the module (dll).</param>
			/// <param name="searchPath">The search path for the symbols.</param>
			/// <returns>An <see cref="ISymbolReader"/> instance.</returns>
			public static ISymbolReader GetSymbolReaderForFile(string pathModule, string searchPath)
			{
				return GetSymbolReaderForFile(new SymBinder(), pathModule, searchPath);
			}

			/// <summary>
			/// Loads the symbols for the specified module.
			/// </summary>
			/// <param name="binder">The <see cref="SymBinder"/> to use, use an instance of <see cref="SymBinder"/>.</param>
			/// <param name="pathModule">The path to the module (dll).</param>
			/// <param name="searchPath">The search path for the symbols.</param>
			/// <returns>An <see cref="ISymbolReader"/> instance.</returns>
			public static ISymbolReader GetSymbolReaderForFile(SymBinder binder, string pathModule, string searchPath)
			{
				Guid CLSID_CorMetaDataDispenser = new Guid(0xe5cb7a31, 0x7512, 0x11d2, 0x89, 0xce, 0x00, 0x80, 0xc7, 0x92, 0xe5, 0xd8);
				// These GUIDs must match the Guid attributes on the interfaces above.
				Guid IID_IMetaDataDispenser = new Guid(0x809c652e, 0x7396, 0x11d2, 0x97, 0x71, 0x00, 0xa0, 0xc9, 0xb4, 0xd5, 0x0c);
				Guid IID_IMetaDataImport = new Guid(0x7DAC8207, 0xD3AE, 0x4c75, 0x9B, 0x67, 0x92, 0x80, 0x1A, 0x49, 0x7D, 0x44);

				object objImport;
				IMetaDataDispenser dispenser;

				// Context 1 is CLSCTX_INPROC_SERVER, so the dispenser is loaded in-process.
				NativeMethods.CoCreateInstance(ref CLSID_CorMetaDataDispenser, null, 1, ref IID_IMetaDataDispenser, out var ppv);

				dispenser = (IMetaDataDispenser)ppv;
				dispenser.OpenScope(pathModule, 0, ref IID_IMetaDataImport, out objImport);

				IntPtr importPtr = IntPtr.Zero;
				ISymbolReader reader;

				try
				{
					// GetComInterfaceForObject adds a reference, which the finally block releases
					// whether or not GetReader throws.
					importPtr = Marshal.GetComInterfaceForObject(objImport, typeof(IMetadataImport));
					reader = binder.GetReader(importPtr, pathModule, searchPath);
				}
				finally
				{
					if (importPtr != IntPtr.Zero)
						Marshal.Release(importPtr);
				}

				return reader;
			}

			/// <summary>
			/// Class contains the Windows platform invokes.
			/// </summary>
			private static class NativeMethods
			{
				[DllImport("ole32.dll")]
				public static extern int CoCreateInstance(
						[In]ref Guid rclsid,
						[In][MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter,
						[In]UInt32 dwClsContext,
						[In]ref Guid riid,
						[Out][MarshalAs(UnmanagedType.Interface)] out object ppv);
			}
		}
	}
}
