<%@ WebHandler Language="C#" Class="QualityReportHandler" %>
// 检验报告查询：按请求参数查询报告，再下载每份报告的图片，列出结果
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;

public class QualityReportHandler : IHttpHandler
{
    public void ProcessRequest(HttpContext context)
    {
        context.Response.ContentType = "text/plain";
        Order.BLL.QualityReport bll = new Order.BLL.QualityReport();
        DataTable dt = bll.Query(context.Request["id"], context.Request["type"], context.Request["patchCode"], context.Request["qualityCode"]);
        foreach (DataRow dr in dt.Rows)
        {
            context.Response.Write(dr["qualityCode"] + " " + dr["cpfullname"] + " " + dr["Jobnumber"] + " " + dr["csName"] + "\n");
            List<string> images = bll.DownLoad(Convert.ToInt32(dr["ID"]));
            if (images == null)
            {
                context.Response.Write("  无图片\n");
                continue;
            }
            foreach (string image in images)
            {
                context.Response.Write("  " + image + "\n");
            }
        }
    }

    public bool IsReusable
    {
        get { return false; }
    }
}
