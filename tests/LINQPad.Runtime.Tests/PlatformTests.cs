using LINQPad.Diagnostics;
using Xunit;

namespace LINQPad.Runtime.Tests;

[Collection ("SpecialFolders")]
public class PlatformTests
{
	[Fact]
	public void TPA_splits_the_trusted_platform_list_and_finds_the_shared_framework()
	{
		Assert.True(TPA.All.Count > 100);
		Assert.True(File.Exists(TPA.All["System.Runtime"]));
		Assert.Contains("/dotnet/shared/", TPA.Fx["System.Private.CoreLib"]);
		Assert.False(TPA.Fx.ContainsKey("xunit.core"));
	}

	[Fact]
	public void Special_folders_and_processor_follow_the_Linux_conventions()
	{
		var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		Assert.True(GlobalConstants.IsUnix);
		Assert.Equal(Path.Combine(home, ".local", "share", "LINQPad"), SpecialFolders.LocalUserDataLINQPad);
		Assert.Equal(Path.Combine(home, ".config", "LINQPad"), SpecialFolders.UserDataLINQPad);
		Assert.Equal(Path.Combine(SpecialFolders.LocalUserDataLINQPad, AppVersion.VersionString), SpecialFolders.LocalUserVersioned);
		Assert.Equal("linux" + Processor.Running.Suffix, Processor.Running.RID);
		Assert.Equal(System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(), Processor.Running.ID);
		Assert.Equal(System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(), Processor.Machine.ID);
		// An ELF file is no PE file.
		Assert.Null(Processor.FromExe(Environment.ProcessPath!));
	}

	[Fact]
	public void Retry_retries_only_retryable_errors_and_lets_the_last_attempt_throw()
	{
		int calls = 0;
		Assert.Equal(3, Retry.Do(() => ++calls < 3 ? throw new IOException() : calls, 3, _ => 0, Retry.IsRetryableLocalFileError));

		calls = 0;
		Assert.Throws<FileNotFoundException>(() => Retry.LocalFileIO(() => { calls++; throw new FileNotFoundException(); }));
		Assert.Equal(1, calls);

		calls = 0;
		Assert.Throws<IOException>(() => Retry.Do(() => { calls++; throw new IOException(); }, 2, _ => 0, _ => true));
		Assert.Equal(2, calls);
	}

	[Fact]
	public void Try_helpers_map_failures_to_fallbacks()
	{
		int calls = 0;
		Assert.Equal(2, UtilCore.Try(() => ++calls < 2 ? throw new Exception() : calls, -1, attempts: 3));
		Assert.Equal(-1, UtilCore.Try<int>(() => throw new Exception(), -1, attempts: 2));
		Assert.IsType<InvalidOperationException>(UtilCore.Try(() => throw new InvalidOperationException()));
		Assert.Equal("x", Util.Try<string>(() => throw new Exception("x"), ex => ex.Message));
		Assert.Null(Util.Try(() => { }));
	}

	[Fact]
	public void LogCore_appends_to_the_log_file_and_perf_logger_writes_there_when_enabled()
	{
		var marker = Guid.NewGuid().ToString();
		LogCore.Write("test " + marker);
		PerformanceLogger.Enabled = true;
		new PerformanceLogger("perf").Log("step " + marker);
		var text = File.ReadAllText(LogCore.LogFile);
		Assert.Contains("test " + marker, text);
		Assert.Contains("perf: step " + marker, text);
	}
}
