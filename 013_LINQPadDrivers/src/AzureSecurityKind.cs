/*
 * Lists the sign-in options for Azure SQL connections.
 */
namespace LINQPad.Drivers
{
	internal enum AzureSecurityKind
	{
		ActiveDirectoryIntegrated,
		ActiveDirectoryPassword,
		Universal,
		SQL,
		ActiveDirectory,
		None
	}
}
