// Stand-in for IIS's command-line tool %windir%\system32\inetsrv\appcmd.exe, which these
// machines do not have. It keeps sites (with bindings), applications (with their root virtual
// directory and physical path) and application pools in an applicationHost.config beside it, and
// carries out the verbs ncarpa's IISConfig uses: list, add, set and delete of site, app, vdir and
// apppool, answering list in appcmd's own output form.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

static class AppCmd
{
    static int Main(string[] args)
    {
        string file = Path.Combine(Path.GetDirectoryName(typeof(AppCmd).Assembly.Location.Replace('\\', '/')), "applicationHost.config");
        XDocument doc = File.Exists(file) ? XDocument.Load(file) : XDocument.Parse(
            "<configuration><system.applicationHost><applicationPools><add name='DefaultAppPool' managedRuntimeVersion='v2.0' /></applicationPools>" +
            "<sites><site name='Default Web Site' id='1'><application path='/' applicationPool='DefaultAppPool'>" +
            "<virtualDirectory path='/' physicalPath='%SystemDrive%\\inetpub\\wwwroot' /></application>" +
            "<bindings><binding protocol='http' bindingInformation='*:80:' /></bindings></site></sites></system.applicationHost></configuration>");
        XElement host = doc.Root.Element("system.applicationHost");
        string verb = args[0], type = args[1];
        string id = args.Skip(2).FirstOrDefault(a => !a.StartsWith("/"));
        Dictionary<string, string> attrs = args.Skip(2).Where(a => a.StartsWith("/"))
            .ToDictionary(a => a.Substring(1, a.IndexOf(':') - 1), a => a.Substring(a.IndexOf(':') + 1));

        // Every object with its appcmd identifier: a site root is "site/", an application
        // "site/path", a virtual directory its application's identifier plus its own path.
        var objects = new List<Tuple<string, string, XElement>>();
        foreach (XElement pool in host.Element("applicationPools").Elements())
            objects.Add(Tuple.Create("apppool", (string)pool.Attribute("name"), pool));
        foreach (XElement site in host.Element("sites").Elements())
        {
            objects.Add(Tuple.Create("site", (string)site.Attribute("name"), site));
            foreach (XElement app in site.Elements("application"))
            {
                string appPath = (string)app.Attribute("path");
                objects.Add(Tuple.Create("app", site.Attribute("name").Value + appPath, app));
                foreach (XElement vdir in app.Elements())
                    objects.Add(Tuple.Create("vdir", site.Attribute("name").Value + appPath.TrimEnd('/') + vdir.Attribute("path").Value, vdir));
            }
        }
        var found = objects.Where(o => o.Item1 == type && (id == null || Same(o.Item2, id))).ToList();

        if (verb == "list")
        {
            if (id != null && found.Count == 0)
                return Error("Cannot find " + type.ToUpper() + " object with identifier \"" + id + "\".");
            foreach (var o in found.Where(o => attrs.All(a => Same((string)o.Item3.Attribute(a.Key), a.Value))))
                Console.WriteLine(type.ToUpper() + " \"" + o.Item2 + "\" (" + Describe(o.Item3, type) + ")");
            return 0;
        }
        if (verb == "add")
        {
            string name = type == "app" ? attrs["site.name"] + attrs["path"] : attrs["name"];
            if (objects.Any(o => o.Item1 == type && Same(o.Item2, name)))
                return Error("Failed to add duplicate collection element \"" + name + "\".");
            if (type == "apppool")
            {
                host.Element("applicationPools").Add(new XElement("add", attrs.Select(a => new XAttribute(a.Key, a.Value))));
            }
            else if (type == "site")
            {
                host.Element("sites").Add(new XElement("site", new XAttribute("name", name),
                    new XAttribute("id", host.Element("sites").Elements().Select(s => (int)s.Attribute("id")).DefaultIfEmpty().Max() + 1),
                    new XElement("application", new XAttribute("path", "/"), new XAttribute("applicationPool", "DefaultAppPool"),
                        new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", attrs["physicalPath"]))),
                    new XElement("bindings", Bindings(attrs["bindings"]))));
            }
            else
            {
                var site = objects.FirstOrDefault(o => o.Item1 == "site" && Same(o.Item2, attrs["site.name"]));
                if (site == null)
                    return Error("Cannot find SITE object with identifier \"" + attrs["site.name"] + "\".");
                site.Item3.Element("bindings").AddBeforeSelf(new XElement("application", new XAttribute("path", attrs["path"]), new XAttribute("applicationPool", attrs["applicationPool"]),
                    new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", attrs["physicalPath"]))));
            }
            id = name;
        }
        else
        {
            if (found.Count == 0)
                return Error("Cannot find " + type.ToUpper() + " object with identifier \"" + id + "\".");
            XElement element = found[0].Item3;
            if (verb == "delete")
                element.Remove();
            else foreach (var a in attrs)
            {
                if (a.Key == "bindings")
                    element.Element("bindings").ReplaceNodes(Bindings(a.Value));
                else
                    element.SetAttributeValue(a.Key, a.Value);
            }
        }
        doc.Save(file);
        Console.WriteLine(type.ToUpper() + " object \"" + id + "\" " + (verb == "add" ? "added" : verb == "set" ? "changed" : "deleted"));
        return 0;
    }

    static bool Same(string a, string b)
    {
        return a != null && string.Equals(a.TrimEnd('/', '\\'), b.TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase);
    }

    // "http/*:80:host,https/*:443:" gives one binding element a protocol.
    static IEnumerable<XElement> Bindings(string value)
    {
        return value.Split(',').Select(b => new XElement("binding",
            new XAttribute("protocol", b.Substring(0, b.IndexOf('/'))), new XAttribute("bindingInformation", b.Substring(b.IndexOf('/') + 1))));
    }

    static string Describe(XElement e, string type)
    {
        switch (type)
        {
            case "site":
                // Every site lists as state:Started in this stub, whatever it holds, whereas
                // appcmd reports the site's actual runtime state, which can be Stopped.
                return "id:" + e.Attribute("id").Value + ",bindings:" + string.Join(",", e.Element("bindings").Elements()
                    .Select(b => b.Attribute("protocol").Value + "/" + b.Attribute("bindingInformation").Value)) + ",state:Started";
            case "app":
                return "applicationPool:" + e.Attribute("applicationPool").Value;
            case "vdir":
                return "physicalPath:" + e.Attribute("physicalPath").Value;
            default:
                // MgdMode here is always Integrated and the pool's managedPipelineMode attribute
                // is ignored, unlike appcmd, which reports that attribute, so a Classic pool still
                // lists as Integrated; state is likewise fixed at Started, not read from the
                // pool's real state.
                return "MgdVersion:" + e.Attribute("managedRuntimeVersion").Value + ",MgdMode:Integrated,state:Started";
        }
    }

    static int Error(string message)
    {
        Console.WriteLine("ERROR ( message:" + message + " )");
        return 1;
    }
}
