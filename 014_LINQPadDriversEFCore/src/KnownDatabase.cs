/*
 * Names six database kinds; SQLServer is the zero default.
 */
namespace LINQPad.Drivers.EFCore
{
	enum KnownDatabase { SQLServer, MySQL, SQLite, Oracle, Postgres, Firebird }
}
