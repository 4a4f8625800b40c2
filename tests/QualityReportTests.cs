using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[Collection("SqlServer")]
public class QualityReportTests
{
    readonly Order.BLL.QualityReport bll = new Order.BLL.QualityReport();

    /// <summary>
    /// Returns the column's values in row order, so the assertions also check ordering.
    /// </summary>
    static object[] Column(DataTable table, string name)
    {
        return table.Rows.Cast<DataRow>().Select(r => r[name]).ToArray();
    }

    [Fact]
    public void QueryByCodeNameBatchOrReportNumber()
    {
        // The second argument says how the first is matched: "1" by product code, where "YP00"
        // finds both reports, and "2" by name. The third argument is a batch number and the fourth
        // a report number, which narrows the result to one row.
        Assert.Equal(new object[] { "BG001", "BG002" }, Column(bll.Query("YP00", "1", null, null), "qualityCode"));
        Assert.Equal(new object[] { "BG001" }, Column(bll.Query("阿莫西林", "2", null, null), "qualityCode"));
        Assert.Equal(new object[] { "板蓝根颗粒" }, Column(bll.Query(null, null, "PH2402", null), "cpfullname"));
        Assert.Equal(new object[] { "广州白云制药厂" }, Column(bll.Query("YP", "1", null, "BG001"), "csName"));
    }

    [Fact]
    public void QueryByAllConditionByProductCodeOrName()
    {
        Assert.Equal(new object[] { "00001" }, Column(bll.QueryByAllCondition("X2024001", "1", "00001", "BG001"), "ptypeid"));
        // With "2" the third argument is matched against the product's full name instead of its
        // id.
        Assert.Equal(new object[] { "YP001" }, Column(bll.QueryByAllCondition("X2024001", "2", "阿莫西林胶囊", "001"), "UserCode"));
    }

    [Fact]
    public void QueryByBillCodeForDeliverySalesAllOrNeither()
    {
        // An empty bill code returns every batch. A bill code with no rows returns null rather
        // than an empty table.
        Assert.Equal(new object[] { "PH240202" }, Column(bll.QueryByBillCode("P2024001", null, null, null, "1"), "Jobnumber"));
        Assert.Equal(new object[] { "阿莫西林胶囊" }, Column(bll.QueryByBillCode("X2024001", "KH001", "YP001", "PH24", "1"), "cpfullname"));
        DataTable all = bll.QueryByBillCode("", null, null, null, "1");
        Assert.Equal(new object[] { "PH240101", "PH240202" }, Column(all, "Jobnumber").OrderBy(j => j));
        Assert.Null(bll.QueryByBillCode("Z2024001", null, null, null, "1"));
    }

    [Fact]
    public void CompanyNameByUnitCodeOrByBill()
    {
        Assert.Equal("仁和医院", bll.QueryCompanyName("KH001"));
        Assert.Equal("仁和医院", bll.QueryCNameByBill("P2024001"));
    }

    [Fact]
    public void QueryBllKeepsTheUnitsBillsOfType11()
    {
        // Of the unit's bills, only the one of type 11 is expected.
        Assert.Equal(new object[] { "X2024001" }, bll.QueryBll("00001").Select(r => r["BillCode"]));
    }

    [Fact]
    public void QueryPTypeGivesTheProductsDetails()
    {
        Order.Model.Ptype ptype = bll.QueryPType("00002");
        Assert.Equal(new[] { "袋", "10g*20袋", "颗粒剂", "6901234567891" }, new[] { ptype.Unit1, ptype.Standard, ptype.Type, ptype.BarCode });
    }

    [Fact]
    public void QueryImageGivesImagesElseGuids()
    {
        int flag;
        // Type 1 returns the stored image bytes with flag 0. Type 2 returns a Guid column with
        // flag 1.
        DataTable images = bll.QueryImage(1, out flag);
        Assert.Equal(0, flag);
        Assert.Equal(2, images.Rows.Count);
        Assert.IsType<byte[]>(images.Rows[0][0]);
        DataTable guids = bll.QueryImage(2, out flag);
        Assert.Equal(1, flag);
        Assert.Equal(new object[] { new Guid("8B3D42F1-5C2E-4D7F-8E2B-3C4D5E6F7081") }, Column(guids, "Guid"));
    }

    [Theory]
    [InlineData("ZENDELIX 8.2.0", true)]
    [InlineData("ZENDELIX 8.1.4", false)]
    [InlineData("ZENDELIX 8.1.5", true)]
    public void CopyRightComparesTheRegisteredVersionWith815(string registered, bool expected)
    {
        DBHelper.ExecuteNonQuery("UPDATE sysdata SET SubValue = @SubValue WHERE SubName = 'copyright'", DBHelperTests.In("SubValue", DbType.String, registered));
        Assert.Equal(expected, bll.CopyRight());
    }

    [Fact]
    public void QueryQrIDListsEveryReport()
    {
        // Report ids are joined with commas, and an empty table gives an empty string.
        Assert.Equal("1,2", bll.QueryQrID());
        DBHelper.ExecuteNonQuery("DELETE FROM GSP_N_QualityReport");
        try
        {
            Assert.Equal("", bll.QueryQrID());
        }
        finally
        {
            // Restores the deleted reports by re-running the sample data script's INSERT lines for
            // that table, so other tests see both reports again even when the assertion fails.
            foreach (string insert in File.ReadLines(Path.Combine(Folders.Root, "examples", "OrderWeb", "Script", "SampleData.sql")).Where(l => l.StartsWith("INSERT INTO GSP_N_QualityReport")))
                DBHelper.ExecuteNonQuery(insert);
        }
    }

    [Fact]
    public void ExampleDownloadsEachReportsImagesInsideAnAspNetRequest()
    {
        string web = Path.Combine(Folders.Root, "examples", "OrderWeb"), images = Path.Combine(web, "images");
        // Removes images left by earlier runs, so the file checks below see only files this run
        // wrote.
        foreach (string file in Directory.GetFiles(images, "*.jpg"))
            File.Delete(file);
        Func<string, string> request = query =>
        {
            // Passes the handler path and query as one quoted argument to the example's
            // executable.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(web, "bin", "OrderWeb.exe") + "\" \"QualityReport.ashx?" + query + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // A UTF-8 locale keeps the Chinese product names and file names intact in the output.
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            Process example = Process.Start(start);
            string text = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            return text;
        };
        string output = request("type=1&id=YP");

        // Each report prints its number, product, batch and maker, then one indented line per
        // saved image, or the no-image line.
        Assert.Contains("BG001 阿莫西林胶囊 PH240101 广州白云制药厂\n  " + Path.Combine(images, "图片1_0.jpg") + "\n  " + Path.Combine(images, "图片1_1.jpg"), output);
        Assert.Contains("BG002 板蓝根颗粒 PH240202 广州白云制药厂\n  无图片", output);
        // The second saved image holds exactly the bytes of the xw_image row with ord 2.
        Assert.Equal(DBHelper.ExecuteScalar("SELECT Photo FROM xw_image WHERE ord = 2"), File.ReadAllBytes(Path.Combine(images, "图片1_1.jpg")));

        // A later request for another report gets that report's image, not a file already there.
        byte[] photo = { 0xFF, 0xD8, 0xFF, 0xE0, 0x03, 0xFF, 0xD9 };
        DBHelper.ExecuteNonQuery("INSERT INTO xw_image VALUES (@Photo, 3)", DBHelperTests.In("Photo", DbType.Binary, photo));
        try
        {
            output = request("type=1&id=YP&qualityCode=BG002");
        }
        finally
        {
            // The extra row is removed even if the request fails, so the other tests keep the
            // sample image rows.
            DBHelper.ExecuteNonQuery("DELETE FROM xw_image WHERE ord = 3");
        }
        // The second output line is the path of the image saved for this report, and its content
        // must be the photo just inserted.
        Assert.Equal(photo, File.ReadAllBytes(output.Split('\n')[1].Trim()));
    }
}
