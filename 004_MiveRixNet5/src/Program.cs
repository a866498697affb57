/*
 * Passes the command-line arguments to RuntimeLoader.Start and returns its result as the exit
 * code, or prints a missing-file message and returns 1.
 */
using System;

namespace MiveRixNet5
{
	class Program
	{
		[STAThread]
		static int Main (string[] args) 
		{
			// Only FileNotFoundException is caught; any other exception leaves Main unhandled.
			try
			{
				return Go (args);	
			}
			catch (System.IO.FileNotFoundException ex)
			{
				Console.WriteLine (ex.Message.Trim ());
				return 1;
			}
		}
		
		static int Go (string[] args) { return LINQPad.RuntimeLoader.Start (args); }
	}
}
