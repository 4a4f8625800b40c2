// Stand-in for SQL Server, which these machines do not have: a console program speaking TDS 7.4
// (the protocol SqlConnection uses) on 127.0.0.1 and [::1], handing the SQL to SQLite through
// Mono.Data.Sqlite, one SQLite file per database and a master catalog of them. It carries out
// only what the project's SQL and calls use (see Session.cs), and records its version in the
// registry where SQL Server's setup does.
//   mono SqlServer.exe --data <folder> --password <sa password> [--port 1433] [-i script.sql ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Mono.Data.Sqlite;

static class Server
{
    public static string Data, Password;

    static int Main(string[] args)
    {
        int port = 1433;
        List<string> scripts = new List<string>();
        for (int i = 0; i < args.Length; i += 2)
        {
            string value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--data": Data = Path.GetFullPath(value); break;
                case "--password": Password = value; break;
                case "--port": port = int.Parse(value); break;
                case "-i": scripts.Add(value); break;
                default: Password = null; break;
            }
        }
        if (Data == null || Password == null)
        {
            Console.Error.WriteLine("usage: mono SqlServer.exe --data <folder> --password <sa password> [--port 1433] [-i script.sql ...]");
            return 2;
        }
        Directory.CreateDirectory(Data);
        // Where SQL Server's setup records its version.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\MSSQLServer\MSSQLServer\CurrentVersion"))
            key.SetValue("CurrentVersion", "10.50.1600.1");
        using (SqliteConnection master = Open(Path.Combine(Data, "master.db")))
        using (SqliteCommand create = new SqliteCommand("CREATE TABLE IF NOT EXISTS sysdatabases (name TEXT PRIMARY KEY COLLATE NOCASE, filename TEXT)", master))
            create.ExecuteNonQuery();

        foreach (string script in scripts)
            using (Session session = new Session(null))
                foreach (string batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    session.Script(batch);

        foreach (IPAddress address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
        {
            TcpListener listener = new TcpListener(address, port);
            try
            {
                listener.Start();
            }
            catch (SocketException) when (address.Equals(IPAddress.IPv6Loopback))
            {
                continue;
            }
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    new Thread(new Session(client.GetStream()).Run) { IsBackground = true }.Start();
                }
            }).Start();
        }
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1 and [::1], port " + port + ", data in " + Data);
        return 0;
    }

    public static SqliteConnection Open(string file)
    {
        SqliteConnection connection = new SqliteConnection("Data Source=" + file + ";Default Timeout=30");
        connection.Open();
        return connection;
    }

    /// <summary>The SQLite file of a database in the master catalog, or null.</summary>
    public static string FileOf(string name)
    {
        string master = Path.Combine(Data, "master.db");
        if (name.Equals("master", StringComparison.OrdinalIgnoreCase))
            return master;
        using (SqliteConnection connection = Open(master))
        using (SqliteCommand find = new SqliteCommand("SELECT filename FROM sysdatabases WHERE name = @name", connection))
        {
            find.Parameters.Add(new SqliteParameter("@name", name));
            return find.ExecuteScalar() as string;
        }
    }

    public static void Register(string name, string file)
    {
        using (SqliteConnection connection = Open(Path.Combine(Data, "master.db")))
        using (SqliteCommand add = new SqliteCommand("INSERT OR REPLACE INTO sysdatabases (name, filename) VALUES (@name, @file)", connection))
        {
            add.Parameters.Add(new SqliteParameter("@name", name));
            add.Parameters.Add(new SqliteParameter("@file", file));
            add.ExecuteNonQuery();
        }
    }
}

/// <summary>An error that reaches the client as SQL Server's ERROR token.</summary>
class SqlError : Exception
{
    public readonly int Number, Class;

    public SqlError(int number, int @class, string message) : base(message)
    {
        Number = number;
        Class = @class;
    }
}
