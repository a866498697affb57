/*
 * Holds a fixed text table of package versions as one string constant-like field. The first line
 * is a timestamp and each following line is a whitespace-separated row naming a package, then two
 * version numbers, sometimes followed by a further column of dependency pins. Nothing here parses
 * the text, so any reader must split it into lines and fields itself.
 */
namespace LINQPad.Drivers.EFCore;
/// <summary>
/// Carries only the table below, with no parsing or lookup logic of its own.
/// </summary>
internal class EFCoreProviderVersionText
{
	/// <summary>
	/// Because the literal is verbatim, its line breaks are whatever newlines the source file uses,
	/// so split on both \r\n and \n. Rows are grouped by package and mostly run newest first, but
	/// the Pomelo preview row sits at the end of its group, so position does not guarantee order.
	/// The two version columns can differ, as in the Oracle rows. Only three SqlServer 7.0.x rows
	/// carry a fourth field: semicolon-separated package,version pairs such as
	/// Microsoft.Data.SqlClient,5.1.4.
	/// </summary>
	public static string Text = @"2025-03-07T07:59:21
Pomelo.EntityFrameworkCore.MySql 8.0.3 8.0.13
Pomelo.EntityFrameworkCore.MySql 8.0.2 8.0.2
Pomelo.EntityFrameworkCore.MySql 8.0.1 8.0.1
Pomelo.EntityFrameworkCore.MySql 7.0.0 7.0.2
Pomelo.EntityFrameworkCore.MySql 6.0.3 6.0.28
Pomelo.EntityFrameworkCore.MySql 6.0.2 6.0.7
Pomelo.EntityFrameworkCore.MySql 6.0.1 6.0.1
Pomelo.EntityFrameworkCore.MySql 5.0.4 5.0.10
Pomelo.EntityFrameworkCore.MySql 5.0.3 5.0.10
Pomelo.EntityFrameworkCore.MySql 5.0.2 5.0.10
Pomelo.EntityFrameworkCore.MySql 3.2.7 3.1.19
Pomelo.EntityFrameworkCore.MySql 3.2.6 3.1.15
Pomelo.EntityFrameworkCore.MySql 3.2.5 3.1.14
Pomelo.EntityFrameworkCore.MySql 9.0.0-preview.3.efcore.9.0.0 9.0.0
Oracle.EntityFrameworkCore 9.23.60 9.0.0
Oracle.EntityFrameworkCore 8.23.70 8.0.11
Oracle.EntityFrameworkCore 8.23.60 8.0.3
Oracle.EntityFrameworkCore 8.23.50 8.0.3
Oracle.EntityFrameworkCore 7.21.13 7.0.3
Oracle.EntityFrameworkCore 7.21.12 7.0.3
Oracle.EntityFrameworkCore 7.21.11 7.0.3
Oracle.EntityFrameworkCore 6.21.170 6.0.36
Oracle.EntityFrameworkCore 6.21.160 6.0.14
Oracle.EntityFrameworkCore 6.21.150 6.0.14
Oracle.EntityFrameworkCore 5.21.90 5.0.17
Oracle.EntityFrameworkCore 5.21.61 5.0.15
Oracle.EntityFrameworkCore 5.21.5 5.0.12
Oracle.EntityFrameworkCore 3.21.90 3.1.26
Oracle.EntityFrameworkCore 3.21.61 3.1.23
Oracle.EntityFrameworkCore 3.21.5 3.1.21
Npgsql.EntityFrameworkCore.PostgreSQL 9.0.4 9.0.1
Npgsql.EntityFrameworkCore.PostgreSQL 9.0.3 9.0.1
Npgsql.EntityFrameworkCore.PostgreSQL 9.0.2 9.0.0
Npgsql.EntityFrameworkCore.PostgreSQL 8.0.11 8.0.11
Npgsql.EntityFrameworkCore.PostgreSQL 8.0.10 8.0.10
Npgsql.EntityFrameworkCore.PostgreSQL 8.0.8 8.0.8
Npgsql.EntityFrameworkCore.PostgreSQL 7.0.18 7.0.18
Npgsql.EntityFrameworkCore.PostgreSQL 7.0.11 7.0.11
Npgsql.EntityFrameworkCore.PostgreSQL 7.0.4 7.0.5
Npgsql.EntityFrameworkCore.PostgreSQL 6.0.29 6.0.29
Npgsql.EntityFrameworkCore.PostgreSQL 6.0.22 6.0.22
Npgsql.EntityFrameworkCore.PostgreSQL 6.0.8 6.0.12
Npgsql.EntityFrameworkCore.PostgreSQL 5.0.10 5.0.10
Npgsql.EntityFrameworkCore.PostgreSQL 5.0.7 5.0.7
Npgsql.EntityFrameworkCore.PostgreSQL 5.0.6 5.0.6
Npgsql.EntityFrameworkCore.PostgreSQL 3.1.18 3.1.18
Npgsql.EntityFrameworkCore.PostgreSQL 3.1.11 3.1.11
Npgsql.EntityFrameworkCore.PostgreSQL 3.1.4 3.1.4
Microsoft.EntityFrameworkCore.SqlServer 9.0.2 9.0.2
Microsoft.EntityFrameworkCore.SqlServer 9.0.1 9.0.1
Microsoft.EntityFrameworkCore.SqlServer 9.0.0 9.0.0
Microsoft.EntityFrameworkCore.SqlServer 8.0.13 8.0.13
Microsoft.EntityFrameworkCore.SqlServer 8.0.12 8.0.12
Microsoft.EntityFrameworkCore.SqlServer 8.0.11 8.0.11
Microsoft.EntityFrameworkCore.SqlServer 7.0.20 7.0.20 Microsoft.Data.SqlClient,5.1.4;Microsoft.IdentityModel.Protocols.OpenIdConnect,7.2.0;Azure.Identity,1.11.4
Microsoft.EntityFrameworkCore.SqlServer 7.0.19 7.0.19 Microsoft.Data.SqlClient,5.1.4;Microsoft.IdentityModel.Protocols.OpenIdConnect,7.2.0;Azure.Identity,1.11.4
Microsoft.EntityFrameworkCore.SqlServer 7.0.18 7.0.18 Microsoft.Data.SqlClient,5.1.4;Microsoft.IdentityModel.Protocols.OpenIdConnect,7.2.0;Azure.Identity,1.11.4
Microsoft.EntityFrameworkCore.SqlServer 6.0.36 6.0.36
Microsoft.EntityFrameworkCore.SqlServer 6.0.35 6.0.35
Microsoft.EntityFrameworkCore.SqlServer 6.0.33 6.0.33
Microsoft.EntityFrameworkCore.SqlServer 5.0.17 5.0.17
Microsoft.EntityFrameworkCore.SqlServer 5.0.16 5.0.16
Microsoft.EntityFrameworkCore.SqlServer 5.0.15 5.0.15
Microsoft.EntityFrameworkCore.SqlServer 3.1.32 3.1.32
Microsoft.EntityFrameworkCore.SqlServer 3.1.31 3.1.31
Microsoft.EntityFrameworkCore.SqlServer 3.1.30 3.1.30
Microsoft.EntityFrameworkCore.Sqlite 9.0.2 9.0.2
Microsoft.EntityFrameworkCore.Sqlite 9.0.1 9.0.1
Microsoft.EntityFrameworkCore.Sqlite 9.0.0 9.0.0
Microsoft.EntityFrameworkCore.Sqlite 8.0.13 8.0.13
Microsoft.EntityFrameworkCore.Sqlite 8.0.12 8.0.12
Microsoft.EntityFrameworkCore.Sqlite 8.0.11 8.0.11
Microsoft.EntityFrameworkCore.Sqlite 7.0.20 7.0.20
Microsoft.EntityFrameworkCore.Sqlite 7.0.19 7.0.19
Microsoft.EntityFrameworkCore.Sqlite 7.0.18 7.0.18
Microsoft.EntityFrameworkCore.Sqlite 6.0.36 6.0.36
Microsoft.EntityFrameworkCore.Sqlite 6.0.35 6.0.35
Microsoft.EntityFrameworkCore.Sqlite 6.0.33 6.0.33
Microsoft.EntityFrameworkCore.Sqlite 5.0.17 5.0.17
Microsoft.EntityFrameworkCore.Sqlite 5.0.16 5.0.16
Microsoft.EntityFrameworkCore.Sqlite 5.0.15 5.0.15
Microsoft.EntityFrameworkCore.Sqlite 3.1.32 3.1.32
Microsoft.EntityFrameworkCore.Sqlite 3.1.31 3.1.31
Microsoft.EntityFrameworkCore.Sqlite 3.1.30 3.1.30";

}
