namespace LINQPad.GUI.Tests;

/// <summary>Points SpecialFolders at a temporary folder, so it runs alone, after the tests that run in parallel.</summary>
[CollectionDefinition (nameof (MruTests), DisableParallelization = true)]
[Collection (nameof (MruTests))]
public class MruTests
{
	[Fact]
	public void Recently_used_names_persist_newest_first_and_read_back ()
	{
		var saved = SpecialFolders.UserDataLINQPad;
		SpecialFolders.UserDataLINQPad = Directory.CreateTempSubdirectory ("lp-mru").FullName;
		try
		{
			var mru = new MRU ("Test", 3);
			foreach (var name in new[] { "a.linq", "b.linq", "c.linq", "d.linq", "B.LINQ" })
				mru.RegisterUse (name);
			// A name used again moves to the top (without regard to case); the oldest drop off past the limit.
			Assert.Equal (["B.LINQ", "d.linq", "c.linq"], new MRU ("Test", 3).GetNames ());

			mru.Unregister ("d.linq");
			Assert.Equal (["B.LINQ", "c.linq"], new MRU ("Test", 3).GetNames ());

			// With NoMRUs set, the list is kept in memory only.
			UserOptions.Instance.NoMRUs = true;
			mru.RegisterUse ("e.linq");
			Assert.Equal ("e.linq", mru.GetNames ()[0]);
			UserOptions.Instance.NoMRUs = false;
			Assert.Equal (["B.LINQ", "c.linq"], new MRU ("Test", 3).GetNames ());
		}
		finally
		{
			UserOptions.Instance.NoMRUs = false;
			Directory.Delete (SpecialFolders.UserDataLINQPad, true);
			SpecialFolders.UserDataLINQPad = saved;
		}
	}
}
