// Stands in for the ClrDebug interop library (the runtime's ICorDebug interfaces and enums), with the names the
// program's debugger uses: the value interfaces it tests a raw value against, the element types, thread states and
// handle kinds. No debugging engine is rebuilt, so no object ever implements these interfaces here.
namespace ClrDebug
{
	public interface ICorDebugValue { }
	public interface ICorDebugReferenceValue : ICorDebugValue { }
	public interface ICorDebugHeapValue : ICorDebugValue { }
	public interface ICorDebugHeapValue2 { }
	public interface ICorDebugHandleValue : ICorDebugReferenceValue { }
	public interface ICorDebugObjectValue : ICorDebugValue { }

	/// <summary>The element type of a value's type signature (ECMA-335 II.23.1.16).</summary>
	public enum CorElementType
	{
		End = 0x00, Void = 0x01, Boolean = 0x02, Char = 0x03, I1 = 0x04, U1 = 0x05, I2 = 0x06, U2 = 0x07, I4 = 0x08,
		U4 = 0x09, I8 = 0x0a, U8 = 0x0b, R4 = 0x0c, R8 = 0x0d, String = 0x0e, Ptr = 0x0f, ByRef = 0x10,
		ValueType = 0x11, Class = 0x12, Var = 0x13, Array = 0x14, GenericInst = 0x15, TypedByRef = 0x16,
		I = 0x18, U = 0x19, FnPtr = 0x1b, Object = 0x1c, SZArray = 0x1d, MVar = 0x1e,
		ELEMENT_TYPE_MODIFIER = 0x40,
	}

	public enum CorDebugThreadState { THREAD_RUN = 0, THREAD_SUSPEND = 1 }

	public enum CorDebugHandleType { HANDLE_STRONG = 1, HANDLE_WEAK_TRACK_RESURRECTION = 2 }
}
