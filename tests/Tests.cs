using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using HostMgd.ApplicationServices;
using TalvoTec;
using Xunit;

// The plug-in's tests share the host's one active document and the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProcessTests
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from its own empty registry
    /// folder.
    /// </summary>
    readonly string _registry = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    /// <summary>
    /// Runs a program from the bin folder with Mono's registry redirected to _registry; a logMask
    /// turns on Mono's debug log for that mask. A non-zero exit fails the test, with the combined
    /// output as the message.
    /// </summary>
    string Run(string program, string arguments, string input = "", string logMask = null)
    {
        var start = new ProcessStartInfo(Path.Combine(Bin, program), arguments)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = _registry;
        if (logMask != null)
        {
            start.EnvironmentVariables["MONO_LOG_LEVEL"] = "debug";
            start.EnvironmentVariables["MONO_LOG_MASK"] = logMask;
        }
        using (var process = Process.Start(start))
        {
            // Stderr is drained asynchronously while stdout is read to the end, so neither pipe
            // can fill and stall the child. Closing stdin ends the host's ReadLine loop, which
            // lets it call Terminate and exit.
            var error = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            // Stderr is appended after all of stdout, not interleaved with it.
            var output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, output);
            return output;
        }
    }

    string Host(string commands, string logMask = null) =>
        Run("CadHost.exe", "TalvoTec.dll sample-drawing.txt", commands, logMask);

    /// <summary>
    /// The later assertions rely on this script creating Applications keys for versions v23 and v24
    /// in the test's registry.
    /// </summary>
    string MakeRegistry() => Run("/bin/bash", "make-registry.sh \"" + Bin + "\"");

    /// <summary>
    /// The path segments are in lower case, as the registry folders are spelled here, even though
    /// RegUtil opens mixed-case key names.
    /// </summary>
    string Applications(string version) => Path.Combine(_registry, "LocalMachine/software/bricsys/objectdrx", version, "applications");

    [Fact]
    public void HostLoadsThePlugInAndRunsItsCommandsByName()
    {
        var output = Host("NoSuchCommand\n");
        Assert.Contains("Initialized TalvoTec.PluginLoader", output);
        Assert.Contains("Commands: EvvoliaDownloadBundle, EvvoliaExportForCloud, EvvoliaExportToBundle", output);
        Assert.Contains("Unknown command: NoSuchCommand", output);
    }

    [Fact]
    public void DownloadBundleOpensTheDownloadPage()
    {
        // With Mono's io-layer-process debug log on, the output must contain the download URL that
        // the command starts.
        Assert.Contains("https://www.cae-solver.example/", Host("evvoliadownloadbundle\n", "io-layer-process"));
    }

    [Fact]
    public void ExportToBundleStartsThePreprocessorWithTheExportedModel()
    {
        MakeRegistry();
        var output = Host("EvvoliaExportToBundle\n");
        Assert.Matches(@"evvolial -nojournal -model \S+\.sat\n  Solid3d cube 0 0 0\n  Region plate 10 0 0\n  Body shell 0 5 0\n  Solid3d bolt 101 2 3\n", output);
    }

    [Fact]
    public void RegUtilRegistersThePlugInUnderEveryVersionWithApplications()
    {
        MakeRegistry();
        // v22 has no Applications key, so RegUtil must skip it rather than create one, which the
        // last assertion checks.
        Directory.CreateDirectory(Path.Combine(_registry, "LocalMachine/software/bricsys/objectdrx/v22"));
        Run("RegUtil.exe", "-i");
        foreach (var version in new[] { "v23", "v24" })
        {
            var values = File.ReadAllText(Path.Combine(Applications(version), "evvolia/values.xml"));
            // Each expected fragment spans a name attribute, a line break and the type attribute,
            // as values.xml stores them. Loader must hold the DLL path in the bin folder.
            foreach (var value in new[] { "\"Description\"", "\"LoadCtrls\"\ntype=\"int\">2<", "\"Managed\"\ntype=\"int\">1<", "\"Loader\"\ntype=\"string\">" + Path.Combine(Bin, "TalvoTec.dll") + "<" })
                Assert.Contains(value, values);
        }
        Assert.False(Directory.Exists(Applications("v22")));
    }

    [Fact]
    public void RegUtilRemovesTheRegistration()
    {
        MakeRegistry();
        Run("RegUtil.exe", "-i");
        Run("RegUtil.exe", "-r");
        Assert.False(Directory.Exists(Path.Combine(Applications("v23"), "evvolia")));
        Assert.False(Directory.Exists(Path.Combine(Applications("v24"), "evvolia")));
    }
}

public class InProcessTests
{
    /// <summary>
    /// Swaps Console.Out for a StringWriter and restores it in finally, so a failing assertion
    /// inside the action cannot leave output redirected.
    /// </summary>
    static string Console(Action action)
    {
        var output = new StringWriter();
        var standard = System.Console.Out;
        System.Console.SetOut(output);
        try { action(); } finally { System.Console.SetOut(standard); }
        return output.ToString();
    }

    /// <summary>
    /// Writes the drawing text to a new temporary file that DocumentManager.Open can read.
    /// </summary>
    static string Drawing(string text)
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, text);
        return file;
    }

    [Fact]
    public void ExportForCloudWritesSolidsRegionsBodiesAndMovedBlockContents()
    {
        Application.DocumentManager.Open("sample-drawing.txt");
        var file = Path.GetTempFileName();
        Assert.True(Tools.ExportToAcis(file));
        Assert.Equal(new[] { "Solid3d cube 0 0 0", "Region plate 10 0 0", "Body shell 0 5 0", "Solid3d bolt 101 2 3" }, File.ReadAllLines(file).Skip(1));
    }

    [Fact]
    public void ExportFailsWithItsMessageWhenNothingIsExportableOrTheFileCannotBeWritten()
    {
        var nothing = "\n" + Tools.GetResourceString("common/nothingtoexport") + "\n";
        // One drawing is empty, so the stub's SelectAll returns Error. The other holds only Lines,
        // one of them inside a referenced block. Each must print the message wrapped in newlines
        // and return false.
        foreach (var drawing in new[] { "", "Line edge 0 0 0\nblock b\nLine axis 0 0 0\nend\nBlockReference b 1 1 1\n" })
        {
            Application.DocumentManager.Open(Drawing(drawing));
            Assert.Equal(nothing, Console(() => Assert.False(Tools.ExportToAcis(Path.GetTempFileName()))));
        }
        Application.DocumentManager.Open("sample-drawing.txt");
        // An unwritable path gives the error message with a leading newline only.
        Assert.Equal("\n" + Tools.GetResourceString("common/exportingerror"), Console(() => Assert.False(Tools.ExportToAcis("/no/such/folder/model.sat"))));
    }

    [Fact]
    public void TheNewestMatchingEvvoliaKeyGivesThePreprocessor()
    {
        var registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // Set in this process because Tools reads the registry in-process; with no keys yet the
        // path is null.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        Assert.Null(Tools.GetEvvoliaPreprocessorPath());
        // Expecting 10.1 over 10.0 and 2.9 means versions compare numerically ("2.9" sorts after
        // "10.1" as text), and the "evvolia-tools" key is passed over despite its higher number.
        foreach (var key in new[] { "cae-evvolia-2.9", "cae-evvolia-10.1", "cae-evvolia-10.0", "evvolia-tools-50.0" })
        {
            var folder = Directory.CreateDirectory(Path.Combine(registry, "LocalMachine/software/evvolia", key)).FullName;
            File.WriteAllText(Path.Combine(folder, "values.xml"), "<values><value name=\"Preprocessor\" type=\"string\">" + key + "</value></values>");
        }
        Assert.Equal("cae-evvolia-10.1", Tools.GetEvvoliaPreprocessorPath());
    }

    [Fact]
    public void TextDictionaryTakesTheLocaleAndNestsGroupIds()
    {
        var dictionary = new TextDictionary();
        dictionary.loadFromXml(new MemoryStream(Encoding.UTF8.GetBytes(
            "<t id=\"top\"><group id=\"g\"><string id=\"s\"><str lang=\"en_US\">E</str><str lang=\"ru_RU\">R</str></string></group></t>")));
        // 25 is the neutral Russian LCID, 1033 is en-US and 1049 is ru-RU; both 25 and 1049 must
        // select the ru_RU string.
        dictionary.setLocale(25);
        Assert.Equal("R", dictionary.getString("top/g/s"));
        dictionary.setLocale(1033);
        Assert.Equal("E", dictionary.getString("top/g/s"));
        dictionary.setLocale(1049);
        Assert.Equal("R", dictionary.getString("top/g/s"));
        // Ids nest through each group, so skipping "g" is an error, and an unknown element such as
        // text fails at load time with an XmlException.
        Assert.Throws<Exception>(() => dictionary.getString("top/s"));
        Assert.Throws<XmlException>(() => new TextDictionary().loadFromXml(new MemoryStream(Encoding.UTF8.GetBytes("<t id=\"top\"><text/></t>"))));
    }
}
