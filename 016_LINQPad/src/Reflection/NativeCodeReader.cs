/*
 * Feeds Iced's decoder bytes read straight from process memory at a pointer, and returns -1 once
 * the given length is used up, so decoding stops at the region end.
 */
using System;
using System.Runtime.CompilerServices;
using Iced.Intel;

namespace LINQPad.Reflection
{
	public class NativeCodeReader : CodeReader
	{
		private readonly IntPtr _startPointer;
		private readonly uint _length;
		private uint _offset;

		public NativeCodeReader (IntPtr startPointer, uint length)
		{
			_startPointer = startPointer;
			_length = length;
		}

		public override unsafe int ReadByte()
		{
			if (_offset >= _length)
				return -1;

			int value = Unsafe.Read<byte> ((_startPointer + (int) _offset).ToPointer());
			_offset++;
			return value;
		}
	}
}
