/*
 * Flags that can be combined; All (0b111) sets Parameterless, DbOptions and String.
 */
using System;
using System.Data.Common;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.Drivers.EFCore
{
	[Flags]
	enum InstantiationOptions
	{
		None =          0b000,
		Parameterless = 0b001,
		DbOptions =     0b010,
		String =        0b100,
		All =           0b111
	}
}
