/*
 * Passes an exception and optional extra text to LINQPad's shared driver log, filed under this
 * driver's own log file name.
 */
using System;
using LINQPad.Drivers.EFCore;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.Drivers.EFCore;

internal class EFCoreLog
{
    public static void Write(Exception ex, string additionalInfo = "")
        => DataContextDriver.WriteToLog(ex, "LINQPad.Drivers.EFCore.txt", additionalInfo);
}
