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
	#region SourceDiagnostic

	public class SourceDiagnostic
	{
		public readonly int Line;
		public readonly int Column;
		public readonly int? Length;
		public readonly bool IsWarning;
		public readonly string ID;
		public readonly bool IsBindingError, IsUnusedSymbol;

		public readonly string InvariantMessage, LocalizedMessage, CmdLineMessage;

		public bool IsError => ! IsWarning;

		/// <summary>
		/// A location-free diagnostic: line, column and length are all 0.
		/// </summary>
		public SourceDiagnostic (bool isWarning, string invariantMessage) : 
			this (0, 0, 0, isWarning, null, false, false, () => invariantMessage) {}
		
		public SourceDiagnostic (SourceDiagnostic other, string newInvariantMessage) : 
			this (other.Line, other.Column, other.Length, other.IsWarning, other.ID, other.IsBindingError, other.IsUnusedSymbol, () => newInvariantMessage) {}
		
		public SourceDiagnostic (int line, int column, int? length, bool isWarning, string id, bool isBindingError, bool isUnusedSymbol, 
			Func <string> invariantMessage, Func <string> localizedMessage = null, Func <string> cmdLineMessage = null)
		{
			Line = line;
			Column = column;
			Length = length;
			IsWarning = isWarning;
			ID = id;
			IsBindingError = isBindingError;
			IsUnusedSymbol = isUnusedSymbol;
			// The message delegates are evaluated immediately in the constructor, not on first
			// access.
			InvariantMessage = invariantMessage();
			// A missing localized message falls back to the invariant one. A missing command-line
			// message falls back to the localized one, so ToString always has text.
			LocalizedMessage = localizedMessage == null ? InvariantMessage : localizedMessage();
			CmdLineMessage = cmdLineMessage == null ? LocalizedMessage : cmdLineMessage();
		}
		
		public override string ToString()
		{
			return CmdLineMessage;
		}
	}
	 
	#endregion
	
}
