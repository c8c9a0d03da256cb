/*
 * Defines the Linux player build program, which chooses where the player's data, plugins and
 * libraries go and registers the file copies a build needs. SetupPlayerBuild adds Linux-specific
 * copy steps after the base class's steps. Each step returns the output paths of copies set up
 * through CopyTool or FilesHelper, where the first argument is the target and the second the
 * source. For IL2CPP, SetupIl2Cpp adjusts the generated code's Linux linker settings.
 * SetupPostProcessingAndDeploymentOfIl2CppPrograms then copies the one built GameAssembly library,
 * and its separated debug file when symbol files are requested.
 */
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.GNU;
using Bee.Toolchain.Linux;
using NiceIO;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.BuildLogic.Linux;

public class LinuxPlayerBuildProgram : PlayerBuildProgramBase
{
    public LinuxPlayerBuildProgram(string[] args) : base(args)
    {
    }

    /// <summary>
    /// The Resources folder under the player data directory. The icon is copied into it, and
    /// SetupVariation reads the default resources file from it.
    /// </summary>
    private NPath PlayerResourcesDir
    {
        get { return PlayerDataDir.Combine("Resources"); }
    }

    protected override NPath PlayerDataDir
    {
        get
        {
            // Builds into the builds folder keep data in DataSource under the variation folder.
            // Otherwise the data sits beside the executable, so a destination of /out/Game.x86_64
            // gives /out/Game_Data.
            return PlayerBuildConfig.InstallIntoBuildsFolder
                ? BaseLibDir.Combine("DataSource")
                : DestinationPath.Parent.Combine($"{DestinationPath.FileNameWithoutExtension}_Data");
        }
    }

    protected override NPath PlayerLibDir
    {
        get { return DestinationPath.Parent; }
    }

    protected override NPath PlayerPluginsDir
    {
        get { return PlayerDataDir.Combine("Plugins"); }
    }

    protected override NPath GeneratedCodeLibraryExtension
    {
        get { return ".so"; }
    }

    protected override PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data)
    {
        return new LinuxBuildLogic(data);
    }

    protected override string Il2CppPlatformName
    {
        get { return "Linux"; }
    }

    protected override string LinkerArchitecture
    {
        get { return "x64"; }
    }

    /// <summary>
    /// Read from LinuxPlayerBuildConfig's VariationFolder on every access, so it follows whatever
    /// input data the context holds.
    /// </summary>
    protected override NPath BaseLibDir
    {
        get
        {
            return m_Context.InputData.Get<LinuxPlayerBuildConfig>().VariationFolder.ToNPath();
        }
    }

    protected override NPath BurstPluginSourcePath
    {
        get
        {
            return "Temp/StagingArea/Data/Plugins";
        }
    }

    /// <summary>
    /// The Setup methods run as Concat arguments in this order. SetupIcon is an iterator, though,
    /// so its body runs only when the combined sequence is enumerated.
    /// </summary>
    public override IEnumerable<NPath> SetupPlayerBuild()
    {
        return base.SetupPlayerBuild()
            .Concat(SetupAppInfo())
            .Concat(SetupResources())
            .Concat(SetupMono())
            .Concat(SetupIcon())
            .Concat(SetupVariation());
    }

    /// <summary>
    /// Copies each existing file in the variation's Data/Resources into the player data Resources
    /// folder.
    /// </summary>
    private IEnumerable<NPath> SetupResources()
    {
        return FilesHelper.SetupCopyOfExistingFilesInDirectory($"{PlayerDataDir}/Resources", $"{BaseLibDir}/Data/Resources");
    }

    private IEnumerable<NPath> SetupMono()
    {
        return FilesHelper.SetupCopyOfExistingFilesInDirectory($"{PlayerDataDir}/MonoBleedingEdge", $"{BaseLibDir}/Data/MonoBleedingEdge");
    }

    private IEnumerable<NPath> SetupIcon()
    {
        // Prefers an icon placed in the staging area and falls back to the editor's large icon
        // when that file does not exist.
        NPath iconFile = PlayerBuildConfig.StagingArea + "/UnityPlayer.png";
        if (!iconFile.FileExists())
            iconFile = EditorConfig.EditorContentsPath + "/Resources/LargeUnityIcon.png";

        yield return CopyTool.Instance().Setup($"{PlayerResourcesDir}/UnityPlayer.png", iconFile);
    }

    /// <summary>
    /// Copies in the opposite direction from SetupResources, from the built player back into the
    /// variation folder. When installing into the builds folder the player already lives there, so
    /// an empty list is returned.
    /// </summary>
    public IEnumerable<NPath> SetupVariation()
    {
        if (PlayerBuildConfig.InstallIntoBuildsFolder)
            return new List<NPath>();

        var linuxPlayerBuildConfig = m_Context.InputData.Get<LinuxPlayerBuildConfig>();
        var variationFolder = linuxPlayerBuildConfig.VariationFolder;

        // Copies that happen for every backend: the engine library, the executable renamed to
        // TargetPlayer, the two libdecor libraries and the default resources file.
        var result = new List<NPath>()
        {
            CopyTool.Instance().Setup($"{DestinationPath.Parent}/UnityPlayer.so", $"{variationFolder}/UnityPlayer.so"),
            CopyTool.Instance().Setup(DestinationPath, $"{variationFolder}/{linuxPlayerBuildConfig.TargetPlayer}"),
            CopyTool.Instance().Setup($"{DestinationPath.Parent}/libdecor-0.so.0", $"{variationFolder}/libdecor-0.so.0"),
            CopyTool.Instance().Setup($"{DestinationPath.Parent}/libdecor-cairo.so", $"{variationFolder}/libdecor-cairo.so"),
            CopyTool.Instance().Setup($"{PlayerResourcesDir}/unity default resources", $"{variationFolder}/Data/Resources/unity default resources"),
        };

        switch (PlayerBuildConfig.ScriptingBackend)
        {
            case ScriptingBackend.Mono:
                result.AddRange(
                    FilesHelper.SetupCopyOfExistingFilesInDirectory($"{PlayerDataDir}/MonoBleedingEdge", $"{variationFolder}/Data/MonoBleedingEdge"));

                // Under Mono, debug files are copied only with crash reporting enabled, and they
                // are taken from beside the executable.
                if (PlayerBuildConfig.Services.EnableCrashReporting)
                {
                    result.Add(CopyTool.Instance().Setup($"{DestinationPath.Parent}/UnityPlayer_s.debug", $"{variationFolder}/UnityPlayer_s.debug"));
                    result.Add(CopyTool.Instance().Setup($"{DestinationPath.Parent}/{DestinationPath.FileNameWithoutExtension}_s.debug",
                        $"{variationFolder}/{linuxPlayerBuildConfig.TargetPlayer}_s.debug"));
                }
                break;

            case ScriptingBackend.IL2CPP:
                // Under IL2CPP, debug files are copied unconditionally and come from
                // PlayerBackupDir rather than the destination folder.
                result.Add(CopyTool.Instance().Setup($"{PlayerBackupDir}/UnityPlayer_s.debug", $"{variationFolder}/UnityPlayer_s.debug"));
                result.Add(CopyTool.Instance().Setup($"{PlayerBackupDir}/{DestinationPath.FileNameWithoutExtension}_s.debug", $"{variationFolder}/{linuxPlayerBuildConfig.TargetPlayer}_s.debug"));
                break;
            case ScriptingBackend.CoreCLR:
                // CoreCLR copies its runtime folder from PlayerLibDir into CoreCLRSharedFolder
                // rather than into the variation folder.
                result.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory($"{PlayerLibDir}/CoreCLR", $"{CoreCLRSharedFolder}/CoreCLR"));
                break;
            default:
                // SetupVariation is not an iterator, so an unknown backend throws as soon as the
                // method is called.
                throw new System.NotSupportedException("Unknown scripting backend: " + PlayerBuildConfig.ScriptingBackend);
        }

        return result;
    }

    protected override IEnumerable<NPath> SetupPostProcessingAndDeploymentOfIl2CppPrograms(IReadOnlyDictionary<ToolChain, Bee.NativeProgramSupport.BuiltNativeProgram> builtNativePrograms, NPath deployDirectory)
    {
        // Exactly one toolchain's output is handled; an empty dictionary throws here too.
        if (builtNativePrograms.Count() != 1)
            throw new System.NotImplementedException("No support for multi-architecture builds on Linux.");

        var allBuildOutput = new List<NPath>();

        var gameAssemblyProgram = builtNativePrograms.Values.First();

        if (Il2CppConfig.CreateSymbolFiles)
        {
            allBuildOutput.Add(CopyTool.Instance().Setup(
                $"{PlayerBackupDir}/GameAssembly.debug",
                gameAssemblyProgram.Paths.First(p=>p.HasExtension("debug"))
                ));
        }

        allBuildOutput.Add(CopyTool.Instance().Setup($"{deployDirectory}/{GameAssemblyName}", gameAssemblyProgram.Path));

        return allBuildOutput;
    }

    protected override Il2CppSetup SetupIl2Cpp(NPath gameAssemblyOutput)
    {
        var baseSetup = base.SetupIl2Cpp(gameAssemblyOutput);

        if (Il2CppConfig.CreateSymbolFiles)
        {
            // Split-out stripped symbols placed next to the library produce the .debug file that
            // post-processing copies into PlayerBackupDir.
            baseSetup.ConversionResult.GeneratedCode.DynamicLinkerSettingsForLinux()
                .Add(
                    d => d
                        .WithSplitOutStrippedSymbols()
                        .WithPutDebugSymbolsNextToExecutable()
                );
        }

        // Applied whether or not symbol files are made, so static library symbols stay visible in
        // the built library.
        baseSetup.ConversionResult.GeneratedCode.DynamicLinkerSettingsForLinux().Add(
            d => d
                .WithAllStaticLibrarySymbolsHidden(false)
        );

        return baseSetup;
    }
}
