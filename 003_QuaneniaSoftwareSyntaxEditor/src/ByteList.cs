/*
 * Keeps a growable byte buffer in which only the first size slots belong to the list. AddRange,
 * Insert and InsertRange grow the array through EnsureCapacity when needed, then shift the tail
 * right to open a gap. RemoveRange shifts the tail left and zeroes the vacated slots. The indexer
 * reads and writes the backing array directly.
 */
using System;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a list of <see cref="Byte"/> values.
	/// </summary>
	internal class ByteList {

		private byte[] byteArray;
		private int size;

		internal ByteList(int capacity) {
			if (capacity < 0)
				throw new ArgumentOutOfRangeException("The capacity must be at least zero.");
			
			byteArray = new byte[capacity];
			}

		internal void AddRange(byte[] values) {
			InsertRange(size, values);
			}

		internal int Count {
			get { return size; }
			}

		private void EnsureCapacity(int min) {
			if (byteArray.Length < min) {
				byte[] oldItems = byteArray;
				// Doubles the current length, or starts at 4 for an empty array, but never goes
				// below min; for example, length 10 asked for 25 gives 25, and asked for 12 gives
				// 20.
				int newCapacity = Math.Max(min, (byteArray.Length != 0 ? byteArray.Length * 2 : 4));
				byteArray = new byte[newCapacity];
				Array.Copy(oldItems, byteArray, size);
				}
			}

		internal void Insert(int index, byte value) {
			if (size == byteArray.Length)
				EnsureCapacity(size + 1);
			
			if (index < size)
				Array.Copy(byteArray, index, byteArray, index + 1, size - index);
			
			byteArray[index] = value;
			size++;
			}

		internal void InsertRange(int index, byte[] values) {
			if (values.Length == 0)
				return;

			// Room is reserved before the shift so that both the tail move and the copy fit in the
			// array.
			EnsureCapacity(size + values.Length);
		
			if (index < size)
				Array.Copy(byteArray, index, byteArray, index + values.Length, size - index);
		
			values.CopyTo(byteArray, index);
			size += values.Length;
			}

		internal void RemoveRange(int index, int count) {
			if (count == 0)
				return;

			int oldSize = size;

			size -= count;
			if (index < size)
				Array.Copy(byteArray, index + count, byteArray, index, size - index);
			
			// Clears the slots between the new and old size so no stale bytes remain beyond Count.
			while (oldSize > size)
				byteArray[--oldSize] = 0;
			}

		internal byte this[int index] {
			get { return byteArray[index]; }
			set { byteArray[index] = value; }
			}

		}
	}
