/*
 * Reads the resources embedded in the built Setup.exe and compares each, byte for byte, with the
 * built launcher and the source files. It then parses the embedded Setup.xaml and checks that
 * every element name Setup.cs asks for exists with the requested element type. Those names come
 * from a regex over Setup.cs plus the step and page names built by loops.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

public class SetupTests
{
    [Fact]
    public void CarriesItsResourcesAndAWindowWithEveryElementItLooksUp()
    {
        // A collectible load context lets the assembly be loaded only to read its manifest
        // resources.
        Assembly setup = new AssemblyLoadContext("setup", true).LoadFromAssemblyPath(Repo.Built("Setup", "Setup.exe"));
        byte[] Resource(string name)
        {
            using (Stream s = setup.GetManifestResourceStream(name))
            using (MemoryStream ms = new MemoryStream())
            {
                // Asserting before CopyTo reports which resource is missing instead of failing on
                // a null stream.
                Assert.True(s != null, name + " is not embedded");
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
        Assert.Equal(File.ReadAllBytes(Repo.Built("Lorsatia", "Lorsatia.exe")), Resource("app.exe"));
        Assert.Equal(File.ReadAllBytes(Repo.File("Lorsatia", "src", "app.ico")), Resource("app.ico"));
        Assert.Equal(File.ReadAllBytes(Repo.File("Setup", "src", "logo.png")), Resource("logo.png"));
        Assert.Equal(File.ReadAllBytes(Repo.File("Setup", "src", "setup-bg.jpg")), Resource("setup-bg.jpg"));

        XDocument xaml = XDocument.Load(new MemoryStream(Resource("Setup.xaml")));
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        // XamlReader.Load refuses a window with a code-behind class.
        Assert.Null(xaml.Root.Attribute(x + "Class"));
        // ToDictionary throws on a repeated x:Name, so a duplicate name also fails the test.
        Dictionary<string, string> named = xaml.Descendants().Where(e => e.Attribute(x + "Name") != null)
            .ToDictionary(e => e.Attribute(x + "Name").Value, e => e.Name.LocalName);

        // Setup.cs's Get<T>("name"), and the names that SetStep and Show put together.
        List<(string Type, string Name)> lookups = Regex.Matches(File.ReadAllText(Repo.File("Setup", "src", "Setup.cs")), @"Get<(\w+)>\(""(\w+)""\)")
            .Select(m => (m.Groups[1].Value, m.Groups[2].Value)).ToList();
        // For i = 1..4 this adds dot1 to dot4, num1 to num4 and lbl1 to lbl4, but only line1 to
        // line3, one line between each pair of steps.
        for (int i = 1; i <= 4; i++)
        {
            lookups.Add(("Border", "dot" + i)); lookups.Add(("TextBlock", "num" + i)); lookups.Add(("TextBlock", "lbl" + i));
            if (i < 4) lookups.Add(("Border", "line" + i));
        }
        // Pages are only required to exist, so they are asked for as UIElement.
        foreach (string page in new[] { "pageWelcome", "pageOptions", "pageProgress", "pageDone", "pageUninstall" })
            lookups.Add(("UIElement", page));

        foreach ((string type, string name) in lookups)
        {
            Assert.True(named.ContainsKey(name), name + " is missing from Setup.xaml");
            // Any element is a UIElement; the others must be of the very type asked for.
            if (type != "UIElement") Assert.True(type == named[name], name + " is a " + named[name] + ", not a " + type);
        }
    }
}
