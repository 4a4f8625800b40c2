// 示例的宿主：Debian 的 xsp4 在此 Mono 上无法启动，所以由它在本进程中做 ASP.NET 的那一部分：
// 为本目录建立 ASP.NET 应用程序域，处理一个请求，把响应写到控制台。
//   mono examples/OrderWeb/bin/OrderWeb.exe "QualityReport.ashx?type=1&id=YP"
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

public class Host : MarshalByRefObject
{
    static void Main(string[] args)
    {
        // The assembly sits in bin, so its directory's parent is the application root handed to
        // ASP.NET.
        string dir = Path.GetDirectoryName(Path.GetDirectoryName(typeof(Host).Assembly.Location));
        // CreateApplicationHost creates Host inside the new application domain and returns a proxy
        // to it; deriving from MarshalByRefObject is what makes that proxy possible.
        Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", dir);
        // "QualityReport.ashx?type=1&id=YP" splits into page "QualityReport.ashx" and query
        // "type=1&id=YP"; any text after a second "?" is dropped.
        string[] url = (args.Length > 0 ? args[0] : "QualityReport.ashx").Split('?');
        host.Process(url[0], url.Length > 1 ? url[1] : "");
    }

    public void Process(string page, string query)
    {
        // This runs in the ASP.NET domain; the response headers and body go to the console.
        HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, query, Console.Out));
    }
}
