namespace LINQPad;

static class EntryPoint
{
	static int Main(string[] args)
	{
		System.Console.WriteLine(string.Join("|", args));
		return 40 + args.Length;
	}
}
