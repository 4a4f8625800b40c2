using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Starts the SQL Server stand-in on port 1433 with the Order schema and the example's sample
/// data, as sa with the password of the tests' Script\DataBase.dat.
/// </summary>
public class SqlServerFixture : IDisposable
{
    readonly Process server;

    public SqlServerFixture()
    {
        string password = new SqlConnectionStringBuilder(DBHelper.connectionStr).Password;
        server = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" --data \"{1}\" --password \"{2}\" -i \"{3}\" -i \"{4}\"",
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe"), Folders.New(), password,
            Path.Combine(Folders.Root, "003_OrderDAL", "Script", "Order.sql"), Path.Combine(Folders.Root, "examples", "OrderWeb", "Script", "SampleData.sql")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        for (string line = ""; !line.Contains("listening"); line = server.StandardOutput.ReadLine())
        {
            Assert.NotNull(line);
            Assert.False(line.StartsWith("Msg "), line);
        }
    }

    public void Dispose()
    {
        server.Kill();
    }
}

[CollectionDefinition("SqlServer")]
public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
{
}
