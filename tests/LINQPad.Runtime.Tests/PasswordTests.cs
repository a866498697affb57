using Xunit;

namespace LINQPad.Runtime.Tests;

/// <summary>The password store, in a local data folder of the test's own.</summary>
[Collection ("SpecialFolders")]
public class PasswordTests
{
	[Fact]
	public void A_password_is_set_read_back_and_deleted ()
	{
		var oldFolder = SpecialFolders.LocalUserDataLINQPad;
		SpecialFolders.LocalUserDataLINQPad = Path.Combine (Path.GetTempPath(), "lp-password-tests", Guid.NewGuid().ToString ("N"));
		try
		{
			// As the password dialog saves one, and a query reads it.
			PasswordManager.Instance.SetPassword ("Mail Server", "s3cret <&>");
			Assert.True (PasswordManager.Instance.HasPassword ("mail server"));
			Assert.Equal ("s3cret <&>", Util.GetPassword ("Mail Server"));
			if (!OperatingSystem.IsWindows())
				Assert.Equal (UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode (PasswordManager.FilePath));

			// A connection's stored login, cleared as the connection dialog clears it.
			var repo = new Repository();
			Assert.Null (repo.GetServiceIDForPassword());
			repo.DatabaseInfo.Server = " DbHost ";
			repo.DatabaseInfo.UserName = "Bob";
			Util.SetPassword (repo.GetServiceIDForPassword(), "pw");
			Util.SetPassword (repo.GetServiceIDForPassword(), null);
			Assert.False (PasswordManager.Instance.HasPassword (".database:sqlserver.dbhost bob"));
			Assert.Equal ("s3cret <&>", Util.GetPassword ("Mail Server"));

			Util.SetPassword ("Mail Server", null);
			Assert.Null (Util.GetPassword ("Mail Server"));
		}
		finally
		{
			try { Directory.Delete (SpecialFolders.LocalUserDataLINQPad, true); } catch { }
			SpecialFolders.LocalUserDataLINQPad = oldFolder;
		}
	}
}
