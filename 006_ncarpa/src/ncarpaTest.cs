/*
 * Manual checks that back up a local database as sa and restore it under a new name, printing a
 * message instead of throwing on failure.
 */
using System;
using System.Data.SqlClient;

namespace ncarpa
{
    class ncarpatest
    {
        public void TestBackup()
        {
            SqlConfig sqlconfig = new SqlConfig();
            try
            {
                sqlconfig.BackupDB("sa", "", "blackwater", "c:\\abc");
            }
            catch (SqlException)
            {
                Console.WriteLine("数据库访问失败，可能是用户无效，或者数据库不存在");
            }
        }

        public void TestRestore()
        {
            SqlConfig sqlconfig = new SqlConfig();
            try
            {
                // A failed connection arrives as SqlException, because RestoreDB opens it before
                // its wrapping try; later failures come as a plain Exception.
                sqlconfig.RestoreDB("sa", "", "blackwaterRestore", "c:\\abc", "c:");
            }
            catch (SqlException)
            {
                Console.WriteLine("数据库访问失败，可能是用户无效，或者数据库不存在");
            }
            catch (Exception)
            {
                Console.WriteLine("无法恢复数据库");
            }
        }


    }
}
