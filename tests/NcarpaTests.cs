using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Win32;
using Mono.Unix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class NcarpaTests
{
    static readonly string Windir = Path.Combine(Folders.Root, "stubs", "Windows");
    static readonly string Config = Path.Combine(Windir, "system32", "inetsrv", "applicationHost.config");

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with windir set and no
    /// config file. File.Delete does nothing when the file is absent.
    /// </summary>
    public NcarpaTests()
    {
        Environment.SetEnvironmentVariable("windir", Windir);
        File.Delete(Config);
    }

    /// <summary>Runs ncarpa's Main as the program does and returns what it printed.</summary>
    static string Run(int exitCode, params string[] args)
    {
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try
        {
            // In these tests exit code 1 marks the success path and 0 the failing one. The entry
            // point's boxed int result is compared as an object.
            Assert.Equal(exitCode, typeof(ncarpa.ConfigArgs).Assembly.EntryPoint.Invoke(null, new object[] { args }));
        }
        finally
        {
            // Restoring the console in finally stops a failed assertion from leaving Console.Out
            // captured for later tests.
            Console.SetOut(console);
        }
        return output.ToString();
    }

    static XElement Host
    {
        // The file is reloaded on each access, so every read sees what the last Run wrote.
        get { return XDocument.Load(Config).Root.Element("system.applicationHost"); }
    }

    static string Pool(string name)
    {
        // Single fails the test unless exactly one pool has the name, so repeated runs must update
        // the pool rather than add a second one.
        return Host.Element("applicationPools").Elements().Single(p => (string)p.Attribute("name") == name).Attribute("managedRuntimeVersion").Value;
    }

    static string Binding(string site)
    {
        return Host.Descendants("site").Single(s => (string)s.Attribute("name") == site).Descendants("binding").Single().Attribute("bindingInformation").Value;
    }

    static bool Writable(string dir)
    {
        return new UnixDirectoryInfo(dir).FileAccessPermissions.HasFlag(FileAccessPermissions.OtherWrite);
    }

    [Fact]
    public void HelpWithoutArgumentsOrWithHelpSwitch()
    {
        foreach (string[] args in new[] { new string[0], new[] { "-help" }, new[] { "/?" } })
            Assert.Contains("-sr 目录名", Run(1, args));
    }

    [Fact]
    public void VirtualDirectoryCreatedThenUpdatedWithVersion()
    {
        string dir = Folders.New("data");
        // Without -version the pool is created with v2.0.
        Run(1, "erp", dir);
        Assert.Equal("v2.0", Pool("erp"));
        // A second run with the same name and folder updates the directory. The version
        // "v4.0.30319" is stored shortened to "v4.0".
        Assert.Contains("更新虚拟目录", Run(1, "erp", dir, "-version", "v4.0.30319"));
        XElement app = Host.Descendants("application").Single(a => (string)a.Attribute("path") == "/erp");
        Assert.Equal("erp", app.Attribute("applicationPool").Value);
        Assert.Equal(dir, app.Element("virtualDirectory").Attribute("physicalPath").Value);
        Assert.Equal("v4.0", Pool("erp"));
        // The subfolder made beforehand must be writable too, so the grant reaches below the
        // virtual directory's own folder.
        Assert.True(Writable(Path.Combine(dir, "data")));
    }

    [Fact]
    public void WebSiteOnPortOrOnHostHeader()
    {
        Run(1, "-h", "www.example.test", "-d", Folders.New(), "-p", "8080");
        Run(1, "-h", "shop.example.test", "-d", Folders.New());
        // With -p the binding uses that port and an empty host header. Without it, port 80 is used
        // with the host name as the header.
        Assert.Equal("*:8080:", Binding("www.example.test"));
        Assert.Equal("*:80:shop.example.test", Binding("shop.example.test"));
        Assert.Equal("v2.0", Pool("shop.example.test"));
    }

    [Fact]
    public void UpdateAndRemoveEverySiteAndDirectoryBoundToTheFolder()
    {
        string dir = Folders.New();
        Run(1, "erp", dir, "-version", "v4.0.30319");
        Run(1, "-h", "www.example.test", "-d", dir, "-version", "v4.0.30319");
        // -u resets every site and directory bound to the folder, here one of each, back to v2.0.
        Run(1, "-u", dir);
        Assert.Equal("v2.0", Pool("erp"));
        Assert.Equal("v2.0", Pool("www.example.test"));

        Run(1, "-r", dir);
        Assert.DoesNotContain(Host.Descendants("virtualDirectory"), v => (string)v.Attribute("physicalPath") == dir);
        // Once nothing is bound to the folder, both -r and -u report that and return 0.
        Assert.Contains("找不到目录绑定的虚拟目录或网站", Run(0, "-r", dir));
        Assert.Contains("找不到目录绑定的虚拟目录或网站", Run(0, "-u", dir));
    }

    [Fact]
    public void SetWritableGrantsTheUserOfTheIisVersion()
    {
        string dir = Folders.New();
        // The IIS major version in the registry decides the user that gets write access: 6 gives
        // NETWORK SERVICE and 5 gives ASPNET.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\InetStp"))
        {
            key.SetValue("MajorVersion", 6);
            Assert.Contains("NETWORK SERVICE", Run(1, "-sr", dir));
            key.SetValue("MajorVersion", 5);
            Assert.Contains("ASPNET", Run(1, "-sr", dir));
        }
        Assert.True(Writable(dir));
        // A folder that does not exist makes -sr report the failure and return 0.
        Assert.Contains("设置目录可写失败", Run(0, "-sr", Path.Combine(dir, "missing")));
    }

    [Fact]
    public void DllVersionPrintedAndPutOnClipboard()
    {
        string dll = typeof(Assert).Assembly.Location;
        string line = Path.GetFileName(dll) + " 版本 " + AssemblyName.GetAssemblyName(dll).Version;
        Assert.Equal(line, Run(1, "-v", dll).Trim());
        // The same line is expected on the Windows Forms clipboard.
        Assert.Equal(line, System.Windows.Forms.Clipboard.GetText());
    }

    [Fact]
    public void ReleaseWebConfigDropsDebugAndAssemblyLines()
    {
        string dir = Folders.New();
        File.WriteAllLines(Path.Combine(dir, "in.config"), new[] {
            "<configuration>", "<compilation enableDebugJs=\"true\" debug=\"false\">", "<add assembly=\"A\" />",
            "<add assembly=\"B\" />", "</compilation>", "<add key=\"defaultUserName\" value=\"admin\" />", "</configuration>" });
        // From the expected output, the enableDebugJs attribute is removed from compilation. The
        // assembly lines and the defaultUserName line are dropped, and the other lines keep their
        // order.
        Run(1, "-modifywebconfig", Path.Combine(dir, "in.config"), Path.Combine(dir, "out.config"));
        Assert.Equal(new[] { "<configuration>", "<compilation debug=\"false\">", "</compilation>", "</configuration>" },
            File.ReadAllLines(Path.Combine(dir, "out.config")));
    }

    [Theory]
    [InlineData("错误的参数！", "-x")]
    [InlineData("错误的参数！", "-")]
    [InlineData("错误的参数！", "-r")]
    [InlineData("错误的参数！", "-modifywebconfig", "in.config")]
    [InlineData("错误的命令格式！", "-h", "a", "-r", "b")]
    [InlineData("错误的命令格式！", "-repair")]
    [InlineData("错误的参数！", "-repair", "erp", "dir")]
    [InlineData("错误的参数！", "erp", "dir", "-version")]
    [InlineData("错误的参数！", "erp", "dir", "-p", "80")]
    [InlineData("目录不存在：", "-r", "/no/such/dir")]
    public void BadArgumentsPrintTheirMessageAndFail(string message, params string[] args)
    {
        // StartsWith lets messages such as the missing-folder one be followed by the path. A
        // missing value after a switch is a parameter error, while mixed or incomplete commands
        // are format errors.
        Assert.StartsWith(message, Run(0, args));
    }
}
