/*
 * Non-generic checks over an untyped IEnumerable that stop enumerating at the first element found
 * or at the first element that Equals the item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.SyntaxVisualizer
{
	static class Untyped
	{
		public static bool Any(System.Collections.IEnumerable sequence)
		{
			foreach (object item in sequence)
			  return true;
			return false;
		}

		public static bool Contains(System.Collections.IEnumerable sequence, object item)
		{
			foreach (object sequenceItem in sequence)
			  if (object.Equals(sequenceItem, item))
				 return true;
			return false;
		}
	}
}
