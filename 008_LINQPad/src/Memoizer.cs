using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Hyperlinq;
using LINQPad.Diagnostics;
using LINQPad.Drawing;

namespace LINQPad 
{
	#region Memoizer

	public class Memoizer
	{
		public static Func <TKey, TValue> Memoize <TKey, TValue> (Func <TKey, TValue> getValueFunc)
		{
			var cache = new Dictionary <TKey, TValue>();

			return key => {
				// The value is computed while the lock is held, so concurrent callers never
				// compute the same key twice. A slow getValueFunc blocks every other key
				// meanwhile. If getValueFunc throws, nothing is cached and the next call retries.
				lock (cache)
				{
					if (cache.TryGetValue (key, out TValue existingValue)) return existingValue;

					cache [key] = existingValue = getValueFunc (key);
					return existingValue;
				}
			};
		}
	}

	#endregion

}
