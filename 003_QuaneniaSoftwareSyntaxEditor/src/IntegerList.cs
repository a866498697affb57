/*
 * Stores ints in a short array while every value fits in 16 bits. It switches to an int array once
 * a value outside that range is added, inserted or set, or is produced by Increment. Each
 * operation first checks which backing array is live, and nothing ever switches back. BinarySearch
 * works on ordered contents.
 */
using System;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a list of <see cref="Int32"/> values.
	/// </summary>
	internal class IntegerList {

		private int[] intArray;
		private short[] shortArray;
		private int size;

		internal IntegerList(int capacity) {
			if (capacity < 0)
				throw new ArgumentOutOfRangeException("The capacity must be at least zero.");
			
			// Requests below 50 are raised to 50, and anything above Int16.MaxValue starts
			// directly as an int array.
			capacity = Math.Max(50, capacity);
			
			if ((capacity <= Int16.MaxValue) && (capacity >= Int16.MinValue))
				shortArray = new short[capacity];
			else
				intArray = new int[capacity];
			}

		internal int Add(int value) {
			if (shortArray != null) {
				if ((value <= Int16.MaxValue) && (value >= Int16.MinValue)) {
					if (size == shortArray.Length)
						EnsureShortCapacity(size + 1);
					
					shortArray[size++] = (short)value;
					// Returns the new count, which is the added value's index plus one.
					return size;
					}
				else
					ChangeToIntArray();
				}

			// Reached when an int array is already in use or right after widening, for example
			// when adding 40000 to a short list.
			if (size == intArray.Length)
				EnsureIntCapacity(size + 1);
			
			intArray[size++] = value;

			return size;
			}

		internal int BinarySearch(int value) {
			if (shortArray != null) {
				// Every stored short lies within the 16-bit range, so a larger value would belong
				// after all of them (~size) and a smaller one before all of them (-1, which is
				// ~0).
				if ((value <= Int16.MaxValue) && (value >= Int16.MinValue))
					return Array.BinarySearch(shortArray, 0, size, (short)value);
				else if (value > Int16.MaxValue)
					return ~size;
				else
					return -1;
				}
			else
				return Array.BinarySearch(intArray, 0, size, value);
			
			}

		private void ChangeToIntArray() {
			// Keeps the same capacity and copies the whole array, unused slots included. A null
			// shortArray is the flag every method tests.
			intArray = new int[shortArray.Length];
			Array.Copy(shortArray, intArray, shortArray.Length);
			shortArray = null;
			}

		internal int Count {
			get { return size; }
			}

		private void EnsureIntCapacity(int min) {
			if (intArray.Length < min) {
				int[] oldItems = intArray;
				int newCapacity = Math.Max(min, (intArray.Length != 0 ? intArray.Length * 2 : 4));
				intArray = new int[newCapacity];
				Array.Copy(oldItems, intArray, size);
				}
			}

		private void EnsureShortCapacity(int min) {
			if ((shortArray != null) && (shortArray.Length < min)) {
				short[] oldItems = shortArray;
				int newCapacity = Math.Max(min, (shortArray.Length != 0 ? shortArray.Length * 2 : 4));
				shortArray = new short[newCapacity];
				Array.Copy(oldItems, shortArray, size);
				}
			}

		internal void Increment(int index, int delta) {
			if ((size == 0) || (delta == 0))
				return;

			if (shortArray != null) {
				// With ascending values, a positive delta pushes the last element highest and a
				// negative delta pushes the element at index lowest, so these two checks decide
				// whether the shifted values stay within short range. Otherwise storage widens
				// first; for example, a last value of 32760 plus 10 exceeds 32767.
				if (shortArray[size - 1] + delta <= Int16.MaxValue) {
					if ((index >= size) || (shortArray[index] + delta >= Int16.MinValue)) {
						while (index < size) {
							shortArray[index] = (short)(shortArray[index] + delta);
							index++;
							}

						return;
						}
					}

				ChangeToIntArray();
				}

			while (index < size) {
				intArray[index] = intArray[index] + delta;
				index++;
				}
			}

		internal void Insert(int index, int value) {
			if (shortArray != null) {
				if ((value <= Int16.MaxValue) && (value >= Int16.MinValue)) {
					if (size == shortArray.Length)
						EnsureShortCapacity(size + 1);
					
					if (index < size)
						Array.Copy(shortArray, index, shortArray, index + 1, size - index);
					
					shortArray[index] = (short)value;
					size++;
					return;
					}
				else
					ChangeToIntArray();
				}

			if (size == intArray.Length)
				EnsureIntCapacity(size + 1);
			
			if (index < size)
				Array.Copy(intArray, index, intArray, index + 1, size - index);
			
			intArray[index] = value;
			size++;
			}

		internal void RemoveAt(int index) {
			// Later elements move left by one, and the freed last slot is reset to zero.
			size--;
	
			if (shortArray != null) {
				if (index < size)
					Array.Copy(shortArray, index + 1, shortArray, index, size - index);
				
				shortArray[size] = 0;
				}
			else {
				if (index < size)
					Array.Copy(intArray, index + 1, intArray, index, size - index);
				
				intArray[size] = 0;
				}
			}

		internal void RemoveRange(int index, int count) {
			if (count == 0)
				return;

			int oldSize = size;
	
			size -= count;
			
			if (shortArray != null) {
				if (index < size)
					Array.Copy(shortArray, index + count, shortArray, index, size - index);
				
				while (oldSize > size)
					shortArray[--oldSize] = 0;
				}
			else {
				if (index < size)
					Array.Copy(intArray, index + count, intArray, index, size - index);
				
				while (oldSize > size)
					intArray[--oldSize] = 0;
				}
			}

		internal int this[int index] {
			get {
				if (shortArray != null)
					return shortArray[index];
				else
					return intArray[index];
				}
			set {
				if (shortArray != null) {
					// An out-of-range value widens storage before the write.
					if ((value <= Int16.MaxValue) && (value >= Int16.MinValue)) {
						shortArray[index] = (short)value;
						return;
						}
					else
						ChangeToIntArray();
					}

				intArray[index] = value;
				}
			}

		internal int[] ToArray() {
			int[] results = new int[size];

			// Each short is widened to int as it is copied.
			if (shortArray != null)
				Array.Copy(shortArray, results, size);
			else
				Array.Copy(intArray, results, size);
		
			return results;
			}

		}
	}
