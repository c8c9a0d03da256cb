/*
 * Each test builds a player end to end. It copies the stub editor tree into its own temporary
 * folder and edits BuildData.json there. It then runs BuildProgram.dll with dotnet in that folder
 * and checks the exit code, the captured standard output and the files that were written. Run
 * writes its changes into the copied data file before each start, so the edits build up across
 * several Runs within one test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using Xunit;

public class JobTests : IDisposable
{
    static readonly string s_Bin = AppContext.BaseDirectory;
    /// <summary>
    /// The stub editor tree is found by cutting the test binary path at its last "/tests/bin/" and
    /// appending "/stubs/editor".
    /// </summary>
    static readonly string s_Editor = s_Bin.Substring(0, s_Bin.LastIndexOf("/tests/bin/")) + "/stubs/editor";
    /// <summary>
    /// This follows the backup folder pattern in PlayerBuildProgramBase: DestinationPath
    /// "Build/Game" has parent "Build" and file name "Game", which gives
    /// Build/Game_BackUpThisFolder_ButDontShipItWithYourGame.
    /// </summary>
    const string k_Backup = "Build/Game_BackUpThisFolder_ButDontShipItWithYourGame/";

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder and no outputs
    /// are shared.
    /// </summary>
    readonly string m_Dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Holds the standard output of the latest Run. FailedBuildIsReported checks it after each of
    /// its two runs.
    /// </summary>
    string m_Output;

    public JobTests()
    {
        foreach (var file in Directory.GetFiles(s_Editor, "*", SearchOption.AllDirectories))
        {
            var copy = m_Dir + file.Substring(s_Editor.Length);
            // Anything under Build/ is skipped so that each test starts with no earlier output;
            // InstallIntoBuildsFolder relies on this when it asserts that Build is absent.
            if (copy.StartsWith(m_Dir + "/Build/"))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
    }

    public void Dispose()
    {
        Directory.Delete(m_Dir, true);
    }

    int Run(Action<JsonNode> change, bool withLibraries = true)
    {
        var data = JsonNode.Parse(File.ReadAllText(m_Dir + "/BuildData.json"));
        // A null change leaves the data as copied. The file is still rewritten, and edits made by
        // earlier Runs in the same test stay in place.
        change?.Invoke(data);
        File.WriteAllText(m_Dir + "/BuildData.json", data.ToJsonString());

        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = m_Dir, RedirectStandardOutput = true };
        // The program path reuses the rest of the test binary path, swapping only the tests/bin
        // segment.
        start.ArgumentList.Add(s_Bin.Replace("/tests/bin/", "/src/Programs/BuildProgram/bin/") + "BuildProgram.dll");
        // With false, both the stubs folder and the data file name are left out, so the program
        // cannot load the stub libraries.
        if (withLibraries)
        {
            start.ArgumentList.Add(s_Bin.Replace("/tests/bin/", "/stubs/bin/"));
            start.ArgumentList.Add("BuildData.json");
        }
        using var process = Process.Start(start);
        // Standard output is read to the end before WaitForExit, so a full pipe cannot stall the
        // child process.
        m_Output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    void AssertFiles(params string[] files)
    {
        foreach (var file in files)
            Assert.True(File.Exists($"{m_Dir}/{file}"), file);
    }

    [Fact]
    public void MonoPlayer()
    {
        Assert.Equal(0, Run(null));
        AssertFiles("Build/Game", "Build/UnityPlayer.so", "Build/libdecor-0.so.0", "Build/libdecor-cairo.so", "Build/UnityPlayer_s.debug", "Build/Game_s.debug",
            "Build/Game_Data/Resources/unity default resources", "Build/Game_Data/Resources/UnityPlayer.png",
            "Build/Game_Data/MonoBleedingEdge/etc/mono/config", "Build/Game_Data/Plugins/lib_burst_generated.so");
        // SetupAppInfo writes CompanyName, a newline, then ProductName.
        Assert.Equal("DefaultCompany\nGame", File.ReadAllText(m_Dir + "/Build/Game_Data/app.info"));
    }

    [Fact]
    public void MonoPlayerTakesStagingAreaIconAndNoDebugFilesWithoutCrashReporting()
    {
        File.WriteAllText(m_Dir + "/Temp/StagingArea/UnityPlayer.png", "staging");
        Assert.Equal(0, Run(d => d["PlayerBuildConfig"]["Services"]["EnableCrashReporting"] = false));
        Assert.Equal("staging", File.ReadAllText(m_Dir + "/Build/Game_Data/Resources/UnityPlayer.png"));
        Assert.False(File.Exists(m_Dir + "/Build/UnityPlayer_s.debug") || File.Exists(m_Dir + "/Build/Game_s.debug"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Il2CppPlayer(bool symbolFiles)
    {
        Assert.Equal(0, Run(d =>
        {
            d["PlayerBuildConfig"]["ScriptingBackend"] = "IL2CPP";
            d["Il2CppConfig"] = new JsonObject { ["CreateSymbolFiles"] = symbolFiles };
        }));
        // The stub Link writes the linker record's ToString into the library. Interpolating the
        // bool gives True or False, which matches the record's text. False for
        // AllStaticLibrarySymbolsHidden, whose default is true, shows that the setting was turned
        // off.
        Assert.Contains($"SplitOutStrippedSymbols = {symbolFiles}, PutDebugSymbolsNextToExecutable = {symbolFiles}, AllStaticLibrarySymbolsHidden = False",
            File.ReadAllText(m_Dir + "/Build/GameAssembly.so"));
        AssertFiles(k_Backup + "UnityPlayer_s.debug", k_Backup + "Game_s.debug");
        // The split-out .debug file is expected in the backup folder only when symbol files are
        // requested.
        Assert.Equal(symbolFiles, File.Exists(m_Dir + "/" + k_Backup + "GameAssembly.debug"));
    }

    [Fact]
    public void CoreClrPlayer()
    {
        Directory.CreateDirectory(m_Dir + "/Shared/CoreCLR");
        File.WriteAllText(m_Dir + "/Shared/CoreCLR/libcoreclr.so", "");
        Assert.Equal(0, Run(d =>
        {
            d["PlayerBuildConfig"]["ScriptingBackend"] = "CoreCLR";
            d["PlayerBuildConfig"]["CoreCLRSharedFolder"] = "Shared";
        }));
        AssertFiles("Build/CoreCLR/libcoreclr.so");
    }

    [Fact]
    public void InstallIntoBuildsFolder()
    {
        Assert.Equal(0, Run(d => d["PlayerBuildConfig"]["InstallIntoBuildsFolder"] = true));
        AssertFiles("Variations/linux64_player_mono/DataSource/app.info");
        Assert.False(Directory.Exists(m_Dir + "/Build"));
    }

    [Fact]
    public void FailedBuildIsReported()
    {
        // A number is written where a backend name belongs, and the build must exit with 1 and
        // name the value.
        Assert.Equal(1, Run(d => d["PlayerBuildConfig"]["ScriptingBackend"] = 7));
        Assert.Contains("Unknown scripting backend: 7", m_Output);
        // The data file still holds backend 7 from the first run, but this run fails earlier, when
        // the stub libraries cannot be loaded.
        Assert.Equal(1, Run(null, false));
        Assert.Contains("Could not load file or assembly 'Stubs", m_Output);
    }
}
