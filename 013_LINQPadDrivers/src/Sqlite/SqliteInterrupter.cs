/*
 * Caps how long a statement may run by installing a SQLite progress handler on the connection's
 * native handle through reflection on SQLitePCL.raw. TryCreate binds sqlite3_progress_handler, and
 * the constructor builds the callback delegate once. BeginTimeout restarts a stopwatch and
 * installs the handler, after which SQLite calls OnProgress every ProgressOpInterval
 * virtual-machine instructions. OnProgress asks for an interrupt once the budget is spent.
 * Disposing the returned scope detaches the handler, and TimedOut then tells the caller whether an
 * interrupt was requested.
 */
#nullable enable
using System;
using System.Data.Common;
using System.Diagnostics;
using System.Reflection;

namespace LINQPad.Drivers.Sqlite;

/// <summary>
/// Bounds a statement's wall-clock time, including native work inside a single sqlite3_step.
///
/// Uses SQLite's sqlite3_progress_handler (bound via reflection on SQLitePCL.raw): the callback
/// returns 0 to continue or non-zero to ask SQLite to interrupt the current operation. Reuses the
/// connection's live handle from SqliteConnection.Handle, same as SqliteColumnMetadata does.
/// </summary>
internal sealed class SqliteInterrupter
{
    /// <summary>
    /// Instruction count passed to sqlite3_progress_handler; a larger value means fewer callbacks
    /// but a coarser check of the budget.
    /// </summary>
    private const int ProgressOpInterval = 20000;

    private readonly object _db;                  // SQLitePCL.sqlite3 handle
    private readonly MethodInfo _setProgressHandler;
    /// <summary>
    /// Created once from OnProgress, bound to this instance, and passed on every arm, so this
    /// instance keeps a reference to the delegate handed to native code.
    /// </summary>
    private readonly Delegate _callback;
    private long _budgetMs;
    private bool _armed;
    public bool TimedOut { get; private set; }   // set when the last armed scope hit the wall
    public bool IsArmed => _armed;

    private readonly Stopwatch _stopwatch = new();

    private SqliteInterrupter(object db, MethodInfo setProgressHandler, Type progressDelegateType)
    {
        _db = db;
        _setProgressHandler = setProgressHandler;

        var cb = typeof(SqliteInterrupter).GetMethod(nameof(OnProgress), BindingFlags.Instance | BindingFlags.NonPublic)!;
        _callback = Delegate.CreateDelegate(progressDelegateType, this, cb);
    }

    public static SqliteInterrupter? TryCreate(DbConnection cx)
    {
        try
        {
            var handle = cx.GetType().GetProperty("Handle", BindingFlags.Public | BindingFlags.Instance)?.GetValue(cx);
            if (handle is null) return Unavailable("connection exposes no SQLitePCL 'Handle'", null);

            var asm        = handle.GetType().Assembly;
            var raw        = asm.GetType("SQLitePCL.raw");
            var sqlite3    = asm.GetType("SQLitePCL.sqlite3");
            var progressT  = asm.GetType("SQLitePCL.delegate_progress");
            if (raw is null || sqlite3 is null || progressT is null)
                return Unavailable("SQLitePCL types not found on " + asm.GetName().Name, null);

            if (!sqlite3.IsInstanceOfType(handle))
                return Unavailable("handle type identity mismatch (wrong load context?)", null);

            var setProgressHandler = raw.GetMethod("sqlite3_progress_handler",
                BindingFlags.Public | BindingFlags.Static, null,
                new[] { sqlite3, typeof(int), progressT, typeof(object) }, null);
            if (setProgressHandler is null)
                return Unavailable("SQLitePCL.raw.sqlite3_progress_handler not found", null);

            return new SqliteInterrupter(handle, setProgressHandler, progressT);
        }
        catch (Exception ex)
        {
            return Unavailable("exception building native interrupter", ex);
        }
    }

    private static SqliteInterrupter? Unavailable(string reason, Exception? ex)
    {
        const string durable = "SqliteInterrupter unavailable - view schema fetch will not be time-bounded: ";
        var msg = durable + reason;
        if (ex is not null) LINQPad.Log.Write(ex, msg, null);
        else LogCore.Write(msg, null);
        LogCore.BreakIfDev(msg);
        return null;
    }

    /// <summary>Arm a wall-clock budget for subsequent native steps; disposing the scope disarms it.</summary>
    public IDisposable BeginTimeout(TimeSpan budget)
    {
        // A budget of 1.5 seconds gives 1500, and fractional milliseconds are truncated. TimedOut
        // is cleared and the clock restarted before the handler is installed, so the first
        // callback measures from this point.
        _budgetMs = (long)budget.TotalMilliseconds;
        TimedOut = false;
        _stopwatch.Restart();
        _setProgressHandler.Invoke(null, new object?[] { _db, ProgressOpInterval, _callback, null });
        _armed = true;
        return new Scope(this);
    }

    private int OnProgress(object userData)
    {
        // With a 2000 ms budget, the interrupt is requested at the first callback after 2000 ms,
        // which can come up to 20000 instructions after the budget runs out.
        if (!_armed) return 0;
        if (_stopwatch.ElapsedMilliseconds < _budgetMs) return 0;
        TimedOut = true;
        return 1;   // non-zero == interrupt
    }

    private void Disarm()
    {
        _armed = false;
        _stopwatch.Stop();
        // A zero interval and a null callback remove the handler, so later statements on this
        // connection run unbounded; TimedOut keeps its value until the next BeginTimeout.
        _setProgressHandler.Invoke(null, new object?[] { _db, 0, null, null }); // detach handler
    }

    private sealed class Scope : IDisposable
    {
        private SqliteInterrupter? _owner;
        public Scope(SqliteInterrupter owner) => _owner = owner;

        /// <summary>
        /// The owner reference is cleared before Disarm is called, so a second Dispose returns
        /// without detaching again.
        /// </summary>
        public void Dispose()
        {
            var owner = _owner;
            if (owner is null) return;
            _owner = null;
            owner.Disarm();
        }
    }
}
