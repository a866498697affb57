using System.Xml.Linq;
using Xunit;

namespace LINQPad.Runtime.Tests;

/// <summary>Points SpecialFolders at a temporary folder, so it runs alone, after the tests that run in parallel.</summary>
[CollectionDefinition (nameof (SettingsTests), DisableParallelization = true)]
[Collection (nameof (SettingsTests))]
public class SettingsTests
{
	[Fact]
	public void Options_persist_in_the_chosen_settings_folder_and_read_back()
	{
		var root = Directory.CreateTempSubdirectory ("lp-settings").FullName;
		var saved = (SpecialFolders.UserDataLINQPad, SpecialFolders.LocalUserDataLINQPad, SpecialFolders.MyDocuments);
		SpecialFolders.UserDataLINQPad = Path.Combine (root, "data");
		SpecialFolders.LocalUserDataLINQPad = Path.Combine (root, "local");
		SpecialFolders.MyDocuments = Path.Combine (root, "docs");
		try
		{
			// As the options dialog's Folders page does: choose a settings folder, save, then reload every store.
			var settings = Path.Combine (root, "settings");
			LocalUserOptions.Instance.SettingsFolder = settings;
			LocalUserOptions.Instance.SaveAndOverwrite ();
			Assert.Equal (settings, (string) XElement.Load (Path.Combine (root, "local", "LocalUserOptions.xml")).Element ("SettingsFolder"));

			var uo = UserOptions.Instance;
			uo.ViEnabled = true;
			uo.TabSize = 2;
			uo.MemberOrderMode = UserOptions.MemberOrderModes.Alphabetical;
			uo.DateTimeFormatString = "yyyy-MM-dd HH:mm:ss";
			uo.MaxColumnWidthInLists = 300;
			uo.SaveAndOverwrite ();
			// Only the named setting is saved; the unsaved change is lost on reload.
			uo.AlwaysShelveOnExit = uo.NeverShelveOnExit = true;
			uo.SaveSelectedFields (nameof (UserOptions.AlwaysShelveOnExit));
			uo.ViEnabled = false;
			uo.TabSize = null;
			UserOptions.Refresh ();
			Assert.True (File.Exists (Path.Combine (settings, "RoamingUserOptions.xml")));
			Assert.True (uo.ViEnabled && uo.AlwaysShelveOnExit && !uo.NeverShelveOnExit && uo.IsDateTimeUsingYMD);
			Assert.Equal ((2, UserOptions.MemberOrderModes.Alphabetical, (uint?) 300), (uo.TabSizeActual, uo.MemberOrderMode, uo.MaxColumnWidthInLists));

			// The dialog's check boxes reach the settings by field name.
			typeof (UserOptions).GetField (nameof (SerializableOptions.MARS)).SetValue (uo, true);
			uo.SaveAndOverwrite ();
			uo.MARS = false;
			UserOptions.Refresh ();
			Assert.True (uo.MARS);

			var ai = AIOptions.Instance;
			ai.Provider = "Azure";
			ai.AzureResource = "res";
			var xml = ai.ToXElement ().ToString ();
			ai.SaveAndOverwrite ();
			ai.Provider = null;
			AIOptions.Refresh ();
			Assert.True (ai.IsAzure);
			Assert.Equal (xml, ai.ToXElement ().ToString ());

			// Live options save as they change.
			UserOptionsLive.Instance.LastReasoningEffort = 0.25;
			UserOptionsLive.Instance.SqlUseSSLDefault = true;
			var live = XElement.Load (Path.Combine (settings, "UserOptionsLive.xml"));
			Assert.Equal ((0.25, true, true), ((double) live.Element ("LastReasoningEffort"), (bool) live.Element ("SqlUseSSLDefault"), (bool) live.Element ("HasSqlSSLDefaults")));
		}
		finally
		{
			LocalUserOptions.Instance.SettingsFolder = null;
			(SpecialFolders.UserDataLINQPad, SpecialFolders.LocalUserDataLINQPad, SpecialFolders.MyDocuments) = saved;
			Directory.Delete (root, true);
		}
	}
}
