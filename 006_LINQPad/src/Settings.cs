namespace LINQPad
{
	static class Settings
	{
		public const string VersionString = "7.7.15";
		/// <summary>
		/// Must equal the first number of VersionString above.
		/// </summary>
		public const int MajorVersion = 7;
	}
}
