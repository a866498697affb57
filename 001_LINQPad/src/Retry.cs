/*
 * Wraps file and directory operations in retries. Most paths run through Do, which makes
 * attempts-1 guarded tries with a sleep after each failure, then one final unguarded try whose
 * exception reaches the caller. LocalFileIO makes three attempts by default with growing, jittered
 * delays, and retries only on access-denied errors or IO errors that may be transient.
 */
namespace LINQPad;

internal class Retry
{
	[ThreadStatic] static Random _random;
	/// <summary>
	/// Random isn't thread-safe, so each thread lazily gets its own instance through the
	/// ThreadStatic field.
	/// </summary>
	static Random Random => _random ??= new Random();

	//////

	public static string CreateDirectoryIfNotExists(string path)
	{
		if (!Directory.Exists(path))
			CreateDirectory(path);
		return path;
	}

	public static string CreateDirectory(string path)
	{
		try
		{
			Directory.CreateDirectory(path);
		}
		catch
		{
			Thread.Sleep(100);
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
		}
		return path;
	}
	
	//////
	
	public static string ReadAllText(string path) => LocalFileIO(() => File.ReadAllText(path));
	public static string[] ReadAllLines(string path) => LocalFileIO(() => File.ReadAllLines(path));
	public static byte[] ReadAllBytes(string path) => LocalFileIO(() => File.ReadAllBytes(path));

	//////
	
	public static void WriteAllText(string path, string contents) => LocalFileIO(() => File.WriteAllText(path, contents));
	public static void WriteAllLines(string path, IEnumerable<string> contents) => LocalFileIO(() => File.WriteAllLines(path, contents));
	public static void WriteAllBytes(string path, byte[] bytes) => LocalFileIO(() => File.WriteAllBytes(path, bytes));

	//////

	public static async Task<bool> TryDeleteFileAsync(string path, int maxMilliseconds = 3000)
	{
		// One attempt per 100 ms plus one, e.g. 3000 ms gives 31 attempts; the first attempt runs
		// without a delay.
		var max = maxMilliseconds / 100 + 1;
		for (var i = 0; i < max; i++)
		{
			if (i > 0)
				await Task.Delay(100).CAF();

			try
			{
				if (File.Exists(path))
					File.Delete(path);
				return true;
			}
			catch (FileNotFoundException)
			{
				return true;
			}
			catch (UnauthorizedAccessException)
			{
			}
			catch (IOException)
			{
			}
		}
		
		return false;
	}
	
	public static void DeleteFile(string path, int maxMilliseconds = 3000)
	{
		Do(() =>
			{
				if (File.Exists(path))
					File.Delete(path);
			},
			maxMilliseconds / 100 + 1,
			_ => 100,
			ex => ex is UnauthorizedAccessException or IOException
		);
	}
	
	/// <summary>
	/// The delay before retry n is n*(125..174) ms; with the default three attempts that is about
	/// 125-174 ms, then 250-348 ms.
	/// </summary>
	public static TResult LocalFileIO<TResult>(Func<TResult> func, int attempts = 3) => Do(func, attempts, attempt => attempt * (125 + Random.Next(50)), IsRetryableLocalFileError);
	public static void LocalFileIO(Action action, int attempts = 3)                             => LocalFileIO<object>(action.ToFunc(), attempts);

	public static bool IsRetryableLocalFileError(Exception ex)
	{
		// Missing files, folders or drives, too-long paths and end-of-stream errors won't resolve
		// on their own, so they are thrown at once.
		return ex is UnauthorizedAccessException || (ex is IOException && ex is not (DriveNotFoundException or FileNotFoundException or DirectoryNotFoundException or EndOfStreamException or PathTooLongException));
	}

	public static void Do(Action action, int attempts, Func<int, int> delay, Func<Exception, bool> toCatch) => Do<object>(action.ToFunc(), attempts, delay, toCatch);

	public static TResult Do<TResult>(Func<TResult> func, int attempts, Func<int, int> delay, Func<Exception, bool> toCatch)
	{
		// With attempts of 1 or less the loop is skipped and only the final call runs.
		for (var i = 0; i < attempts - 1; i++)
		{
			try
			{
				return func();
			}
			catch (Exception ex) when (toCatch(ex))
			{
				Thread.Sleep(delay(i + 1));
			}
		}
		
		// final attempt
		return func();
	}
}
