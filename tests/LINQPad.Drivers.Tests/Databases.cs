using System.Data.Common;
using LINQPad.Drivers.EFCore;
using LINQPad.Extensibility.DataContext;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Npgsql;

namespace LINQPad.Drivers.Tests;

/// <summary>
/// Throw-away databases for the tests. PostgreSQL and MariaDB/MySQL are reached through LP_PG_CX and
/// LP_MYSQL_CX (server-level connection strings; defaults on 127.0.0.1); each test database is made
/// fresh with its own name.
/// </summary>
static class Databases
{
	public static string PgServerCx => Environment.GetEnvironmentVariable ("LP_PG_CX") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
	public static string MySqlServerCx => Environment.GetEnvironmentVariable ("LP_MYSQL_CX") ?? "Server=127.0.0.1;Port=3306;User ID=lp;Password=lp";

	public const string ShopDdlSqlite = """
		create table customer (id integer primary key, name text not null, email varchar(100));
		create table product (product_id integer primary key, title text not null, price decimal(10,2));
		create table purchase (id integer primary key, customer_id integer not null references customer(id), product_id integer references product(product_id), qty int not null default 1);
		create table customer_profile (customer_id integer primary key references customer(id), bio text);
		create view customer_totals as select c.name, count(p.id) as purchases from customer c left join purchase p on p.customer_id = c.id group by c.name;
		insert into customer values (1, 'Ann', 'ann@example.com'), (2, 'Bob', null);
		insert into product values (10, 'Pen', 1.5), (11, 'Ink', 3.25);
		insert into purchase values (100, 1, 10, 2), (101, 1, 11, 1), (102, 2, 10, 5);
		insert into customer_profile values (1, 'Writes a lot');
		""";

	/// <summary>A new SQLite database file holding the shop schema and data.</summary>
	public static string CreateSqliteShop ()
	{
		var path = Path.Combine (Path.GetTempPath (), "lp_shop_" + Guid.NewGuid ().ToString ("N") + ".db");
		using var cx = new SqliteConnection ("Data Source=" + path);
		cx.Open ();
		Execute (cx, ShopDdlSqlite);
		return path;
	}

	/// <summary>A new PostgreSQL database (named lp_test_…) with an enum type, two schemas' worth of tables and a view.</summary>
	public static string CreatePostgresShop ()
	{
		var name = "lp_test_" + Guid.NewGuid ().ToString ("N").Substring (0, 12);
		using (var cx = new NpgsqlConnection (PgServerCx))
		{
			cx.Open ();
			Execute (cx, $"create database {name}");
		}
		using (var cx = new NpgsqlConnection (PgServerCx + ";Database=" + name))
		{
			cx.Open ();
			Execute (cx, """
				create type mood as enum ('happy', 'sad', 'ok');
				create table customer (id serial primary key, full_name text not null, mood mood, created_at timestamptz default now());
				create table product (product_id int primary key, title varchar(50) not null, price numeric(10,2), tags text[]);
				create table purchase (id serial primary key, customer_id int not null references customer(id), product_id int references product(product_id), qty int not null default 1);
				create view big_buyers as select c.full_name, sum(p.qty) as total from customer c join purchase p on p.customer_id = c.id group by c.full_name;
				insert into customer (full_name, mood) values ('Ann', 'happy'), ('Bob', 'sad');
				insert into product values (10, 'Pen', 1.5, '{blue}'), (11, 'Ink', 3.25, null);
				insert into purchase (customer_id, product_id, qty) values (1, 10, 2), (1, 11, 1), (2, 10, 5);
				""");
		}
		return name;
	}

	/// <summary>A new MariaDB/MySQL database (named lp_test_…).</summary>
	public static string CreateMySqlShop ()
	{
		var name = "lp_test_" + Guid.NewGuid ().ToString ("N").Substring (0, 12);
		using var cx = new MySqlConnection (MySqlServerCx);
		cx.Open ();
		Execute (cx, $"""
			create database {name};
			use {name};
			create table customer (id int auto_increment primary key, full_name varchar(80) not null, vip tinyint(1) not null default 0, visits int unsigned);
			create table purchase (id int auto_increment primary key, customer_id int not null, qty int not null, foreign key (customer_id) references customer(id));
			create view vip_customers as select id, full_name from customer where vip = 1;
			insert into customer (full_name, vip, visits) values ('Ann', 1, 3), ('Bob', 0, null);
			insert into purchase (customer_id, qty) values (1, 2), (2, 5);
			""");
		return name;
	}

	public static void Execute (DbConnection cx, string sql)
	{
		using var cmd = cx.CreateCommand ();
		cmd.CommandText = sql;
		cmd.ExecuteNonQuery ();
	}

	/// <summary>A connection of the dynamic EF Core driver to the given provider (latest listed version).</summary>
	public static Repository DynamicConnection (string efProviderID)
	{
		var r = new Repository (new DynamicDriver ());
		r.EFDynamicProps ().EFProvider = efProviderID;
		return r;
	}

	public static Repository SqliteConnection (string path)
	{
		var r = DynamicConnection ("Microsoft.EntityFrameworkCore.Sqlite");
		r.DatabaseInfo.AttachFileName = path;
		return r;
	}

	public static Repository PostgresConnection (string database, string password = null)
	{
		var b = new NpgsqlConnectionStringBuilder (PgServerCx);
		var r = DynamicConnection ("Npgsql.EntityFrameworkCore.PostgreSQL");
		r.DatabaseInfo.Server = b.Host;
		r.DatabaseInfo.Database = database;
		r.DatabaseInfo.UserName = b.Username;
		r.DatabaseInfo.Password = password ?? b.Password;
		r.EFDynamicProps ().Port = (ushort)b.Port;
		return r;
	}

	public static Repository MySqlConnection (string database, string password = null)
	{
		var b = new MySqlConnectionStringBuilder (MySqlServerCx);
		var r = DynamicConnection ("Pomelo.EntityFrameworkCore.MySql");
		r.DatabaseInfo.Server = b.Server;
		r.DatabaseInfo.Database = database;
		r.DatabaseInfo.UserName = b.UserID;
		r.DatabaseInfo.Password = password ?? b.Password;
		r.EFDynamicProps ().Port = (ushort)b.Port;
		return r;
	}
}
