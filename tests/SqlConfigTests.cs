using System;
using System.Data.SqlClient;
using System.IO;
using ncarpa;
using Xunit;

[Collection("SqlServer")]
public class SqlConfigTests
{
    static readonly string Password = new SqlConnectionStringBuilder(DBHelper.connectionStr).Password;
    readonly SqlConfig config = new SqlConfig();

    [Fact]
    public void BackupRestoredUnderAnotherNameIntoAnotherFolder()
    {
        string dir = Folders.New("restored");
        // The backup and restore paths are built with backslashes, in the form the tool takes.
        Assert.True(config.BackupDB("sa", Password, "OrderDB", dir + @"\OrderDB.bak"));
        Assert.True(config.RestoreDB("sa", Password, "OrderCopy", dir + @"\OrderDB.bak", dir + @"\restored"));
        // The restored data file is named after the new database, not the original one.
        Assert.True(File.Exists(Path.Combine(dir, "restored", "OrderCopy.mdf")));
        using (SqlConnection copy = new SqlConnection(DBHelper.connectionStr.Replace("OrderDB", "OrderCopy")))
        {
            copy.Open();
            Assert.Equal("阿莫西林胶囊", new SqlCommand("SELECT FullName FROM ptype WHERE Rec = 1", copy).ExecuteScalar());
        }
    }

    [Fact]
    public void BackupWhoseLogIsNotNamedAfterItsDataFileRestored()
    {
        string dir = Folders.New("restored");
        using (SqlConnection master = new SqlConnection(DBHelper.connectionStr.Replace("OrderDB", "master")))
        {
            master.Open();
            // Creates a database on the master connection whose data and log files are named
            // neither after the database nor after each other.
            new SqlCommand(@"CREATE DATABASE Sales ON (NAME = Sales_dat, FILENAME = 'C:\data\saledat.mdf') LOG ON (NAME = Sales_log, FILENAME = 'C:\data\salelog.ldf')", master).ExecuteNonQuery();
        }
        Assert.True(config.BackupDB("sa", Password, "Sales", dir + @"\Sales.bak"));
        Assert.True(config.RestoreDB("sa", Password, "SalesCopy", dir + @"\Sales.bak", dir + @"\restored"));
        Assert.True(File.Exists(Path.Combine(dir, "restored", "SalesCopy.mdf")));
    }

    [Fact]
    public void RestoreFromAMissingFileFails()
    {
        string dir = Folders.New();
        // A missing backup file must surface as exactly Exception, carrying the tool's own
        // message.
        Exception e = Assert.Throws<Exception>(() => config.RestoreDB("sa", Password, "OrderMissing", dir + @"\missing.bak", dir));
        Assert.Equal("无法恢复数据库", e.Message);
    }

    [Fact]
    public void BackupWithAWrongPasswordThrowsSqlException()
    {
        // A login failure is expected as the SqlException itself, not wrapped in another
        // exception.
        Assert.Throws<SqlException>(() => config.BackupDB("sa", "wrong", "OrderDB", Folders.New() + @"\OrderDB.bak"));
    }

    [Fact]
    public void RetrieveVersionReadsTheVersionSetupRecorded()
    {
        // Expects the version value that setup stored in the sample database.
        Assert.Equal(10, config.RetrieveVersion());
    }
}
