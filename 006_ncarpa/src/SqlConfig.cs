using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace ncarpa
{
    public class SqlConfig
    {
        public int RetrieveVersion()
        {
            try
            {
                // A missing key or a value that doesn't parse ends in the catch and yields 0. A
                // value of "10.50.1600.1" gives 10.
                string sqlver = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Microsoft\\MSSQLServer\\MSSQLServer\\CurrentVersion", "CurrentVersion", "");
                string[] segments = sqlver.Split('.');
                return int.Parse(segments[0]);
            }
            catch
            {
                return 0;
            }
        }

        public bool RestoreDB(string dbuser, string dbpassword, string dbname, string RestoreFromFile, string RestoreToDir)
        {
            SqlHelper sh = new SqlHelper();
            sh.DbUser = dbuser;
            sh.DbPassword = dbpassword;
            sh.OpenDB();

            try
            {
                string logicalName = this.RetrieveLogicalName(sh, RestoreFromFile, "D");
                string logName = this.RetrieveLogicalName(sh, RestoreFromFile, "L");
                // The connection from the first OpenDB is still held, so this call only re-runs
                // the building of the connection string.
                sh.OpenDB();
                string sql = @"RESTORE DATABASE @DBName  FROM DISK = @SrcFileName
                        WITH MOVE @LogicalName TO @DataFile,
                        MOVE @LogName TO @LogFile";

                // Data and log files move into RestoreToDir and are named after dbname. For
                // example, "sales" with "D:\data" gives D:\data\sales.mdf and
                // D:\data\sales_log.ldf. Both logical names are read from the backup.
                sh.Exec(sql,
                    new SqlParameter("@DBName", dbname),
                    new SqlParameter("@SrcFileName", RestoreFromFile),
                    new SqlParameter("@LogicalName", logicalName),
                    new SqlParameter("@DataFile", RestoreToDir + @"\" + dbname + ".mdf"),
                    new SqlParameter("@LogName", logName),
                    new SqlParameter("@LogFile", RestoreToDir + @"\" + dbname + "_log.ldf"));
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a SqlException, is replaced by a plain Exception that
                // keeps the underlying error as its InnerException.
                throw new Exception("无法恢复数据库", ex);
            }
            finally
            {
                sh.CloseDB();
            }
        }


        private string RetrieveLogicalName(SqlHelper sh, string backupfilename, string type)
        {

            string sql = @"RESTORE FILELISTONLY FROM DISK = @backupfilename";
            try
            {
                // The reader is disposed before RestoreDB runs its next command on the same
                // connection, which cannot execute while a reader is open.
                using (SqlDataReader sdr = sh.Query(sql, new SqlParameter("@backupfilename", backupfilename)))
                {
                    // The first file of the type asked for is used: D for data, L for the log.
                    while (sdr.Read())
                    {
                        if ((string)sdr["Type"] == type)
                            return (string)sdr["LogicalName"];
                    }
                    throw new Exception("无法恢复数据库逻辑名称");
                }
            }
            catch (SqlException ex)
            {
                // The file list could not be read, for example from a missing backup file.
                throw new Exception("无法恢复数据库逻辑名称", ex);
            }
        }


        public bool BackupDB(string dbuser, string dbpassword, string dbname, string BackupToFile)
        {
            SqlHelper sh = new SqlHelper();
            sh.DbUser = dbuser;
            sh.DbPassword = dbpassword;
            // The connection opens outside the try, so a failed connection propagates as
            // SqlException. Statement errors also propagate, and finally still closes the
            // connection.
            sh.OpenDB();
            string sql = " BACKUP DATABASE @DBName" +
                          " TO DISK = @BackupToFile";
            try
            {
                sh.Exec(sql,
                    new SqlParameter("@DBName", dbname),
                    new SqlParameter("@BackupToFile", BackupToFile));
                return true;
            }
            finally
            {
                sh.CloseDB();
            }

        }
    }



    /// <summary>
    /// By default it connects to master on localhost with SQL Server authentication.
    /// </summary>
    class SqlHelper
    {
        public string DbName
        {
            get { return _dbname; }
            set { _dbname = value; }
        }
        public string DbHost
        {
            get { return _dbhost; }
            set { _dbhost = value; }
        }
        public string DbUser
        {
            get { return _dbuser; }
            set { _dbuser = value; }
        }
        public string DbPassword
        {
            get { return _dbpassword; }
            set { _dbpassword = value; }
        }

        string _dbname = "master";
        string _dbhost = "localhost";
        string _dbuser = "";
        string _dbpassword = "";
        SqlConnection _conn = null;
        string connstr = "Data Source=${dbhost};Database=${dbname}";
        public void OpenDB()
        {
            // The placeholders are replaced only once, because after the first call the string no
            // longer contains them. The user and password go through SqlConnectionStringBuilder,
            // which quotes a value holding ; or =.
            connstr = connstr.Replace("${dbhost}", _dbhost);
            connstr = connstr.Replace("${dbname}", _dbname);
            connstr = new SqlConnectionStringBuilder(connstr) { UserID = _dbuser, Password = _dbpassword }.ConnectionString;
            // The connection opens only the first time. CloseDB keeps _conn set, so a later OpenDB
            // does not reopen it.
            if (_conn == null)
            {
                _conn = new SqlConnection(connstr);
                _conn.Open();
            }
        }

        public int Exec(string sql, params SqlParameter[] parameters)
        {
            // OpenDB must be called first, because _conn is null until then.
            SqlCommand comm = _conn.CreateCommand();
            comm.CommandType = CommandType.Text;
            comm.CommandText = sql;
            comm.Parameters.AddRange(parameters);
            return comm.ExecuteNonQuery();
        }

        public SqlDataReader Query(string sql, params SqlParameter[] parameters)
        {
            SqlCommand comm = _conn.CreateCommand();
            comm.CommandType = CommandType.Text;
            comm.CommandText = sql;
            comm.Parameters.AddRange(parameters);
            return comm.ExecuteReader();
        }

        public void CloseDB()
        {
            if (_conn != null)
            {
                _conn.Close();
            }
        }
    }

}
