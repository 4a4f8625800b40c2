using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[Collection("SqlServer")]
public class DBHelperTests
{
    /// <summary>
    /// Builds an input parameter with size 0. The name is passed on as written, and the tests use
    /// it both with and without the leading @, as the first call below shows.
    /// </summary>
    internal static DBHelper.Parameter In(string name, DbType type, object value)
    {
        return new DBHelper.Parameter(name, type, 0, ParameterDirection.Input, value);
    }

    [Fact]
    public void ConnectionStringReadFromDataBaseDatUpToTheFirstCarriageReturn()
    {
        Assert.Equal("Password=Order#2026;User ID=sa;Initial Catalog=OrderDB;Data Source=127.0.0.1", DBHelper.connectionStr);
        byte[] file = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Script", "DataBase.dat"));
        // Bytes appended after the file's own content must not change the decrypted result, so
        // only the content up to the carriage return in the file counts.
        Assert.Equal(DBHelper.connectionStr, DBHelper.DecryptConnStr(file.Concat(Encoding.ASCII.GetBytes("trailing")).ToArray()));
    }

    [Fact]
    public void SqlTextRunsWithParametersAndAFailureRollsBack()
    {
        DBHelper.ExecuteNonQuery("INSERT INTO cstype (Rec, FullName) VALUES (@Rec, @FullName)", In("Rec", DbType.Int32, 90), In("@FullName", DbType.String, "测试厂"));
        Assert.Equal("测试厂", DBHelper.ExecuteScalar("SELECT FullName FROM cstype WHERE Rec = @Rec", In("Rec", DbType.Int32, 90)));
        DataTable table = DBHelper.ExecuteDataTable("SELECT Rec, FullName FROM cstype WHERE Rec = 90");
        Assert.Equal(typeof(int), table.Columns["Rec"].DataType);

        // The batch deletes row 90 and then fails on a missing table. The count check below
        // expects that delete to be undone, so the whole command must run as one unit.
        // Assert.Throws passes only for exactly Exception, not for a subclass such as
        // SqlException.
        Assert.Throws<Exception>(() => DBHelper.ExecuteNonQuery("DELETE FROM cstype WHERE Rec = @Rec; INSERT INTO nosuchtable VALUES (1)", In("Rec", DbType.Int32, 90)));
        Assert.Equal(1, Convert.ToInt32(DBHelper.ExecuteScalar("SELECT count(*) FROM cstype WHERE Rec = 90")));
        DBHelper.ExecuteNonQuery("DELETE FROM cstype WHERE Rec = 90");
    }

    [Fact]
    public void StoredProceduresCollectOutputsAndReturnValue()
    {
        // T_Find copies the matching product's name into @name, also returns that row as a result
        // set, and returns 3. The product codes used below come from the sample data.
        DBHelper.ExecuteNonQuery("CREATE PROCEDURE T_Find @code nvarchar(50), @name nvarchar(100) OUTPUT AS " +
            "SELECT @name = FullName FROM ptype WHERE UserCode = @code; SELECT Rec, FullName FROM ptype WHERE UserCode = @code; RETURN 3");
        DBHelper.ExecuteNonQuery("CREATE PROCEDURE T_All AS SELECT typeId FROM ptype");
        Func<string, DBHelper.Parameter[]> args = code => new[] {
            In("code", DbType.String, code),
            new DBHelper.Parameter("name", DbType.String, 100, ParameterDirection.Output, null),
            new DBHelper.Parameter("RETURN_VALUE", DbType.Int32, 4, ParameterDirection.ReturnValue, null) };

        DBHelper.OutputParameter outputs = new DBHelper.OutputParameter();
        // The expected results are 1 when the code matches a row and -1 for an unknown code. With
        // no match, @name comes back as DBNull rather than null.
        Assert.Equal(1, DBHelper.ExecuteStoredProcedureWithRecord("T_Find", ref outputs, args("YP001")));
        Assert.Equal("阿莫西林胶囊", outputs["name"]);
        Assert.Equal(3, outputs["RETURN_VALUE"]);

        outputs = new DBHelper.OutputParameter();
        Assert.Equal(-1, DBHelper.ExecuteStoredProcedureWithRecord("T_Find", ref outputs, args("none")));
        Assert.Equal(DBNull.Value, outputs["name"]);

        outputs = new DBHelper.OutputParameter();
        DataSet result = DBHelper.ExecuteStoredProcedureWithQuery("T_Find", ref outputs, args("YP002"));
        Assert.Equal("板蓝根颗粒", result.Tables[0].Rows[0]["FullName"]);
        DBHelper.ExecuteStoredProcedureNonQuery("T_Find", ref outputs, args("YP001"));
        // outputs is not renewed before the non-query call, so ParametersValue keeps growing. The
        // YP002 query adds its name and 3, then the YP001 call appends its own, giving four values
        // in call order.
        Assert.Equal(new object[] { "板蓝根颗粒", 3, "阿莫西林胶囊", 3 }, outputs.ParametersValue.ToArray());

        Assert.Equal(new object[] { "00001", "00002" }, DBHelper.ExecuteStoredProcedureWithDataTable("T_All").Rows.Cast<DataRow>().Select(r => r[0]));
    }
}
