// Stand-in for Unity's PlayerBuildProgramLibrary: reads the editor's build data file (JSON, one object for each
// config type under the type's name) and sets up what every player build shares.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;

namespace PlayerBuildProgramLibrary.Data
{
    [JsonConverter(typeof(JsonStringEnumConverter<ScriptingBackend>))]
    public enum ScriptingBackend
    {
        Mono,
        IL2CPP,
        CoreCLR
    }

    public class Services
    {
        public bool EnableCrashReporting;
    }

    public class PlayerBuildConfig
    {
        public string DestinationPath;
        public string StagingArea;
        public string CompanyName;
        public string ProductName;
        public string CoreCLRSharedFolder;
        public bool InstallIntoBuildsFolder;
        public ScriptingBackend ScriptingBackend;
        public Services Services;
    }

    public class LinuxPlayerBuildConfig
    {
        public string VariationFolder;
        public string TargetPlayer;
    }

    public class EditorConfig
    {
        public string EditorContentsPath;
    }

    public class Il2CppConfig
    {
        public bool CreateSymbolFiles;
    }
}

namespace PlayerBuildProgramLibrary
{
    public class InputData
    {
        static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions { IncludeFields = true };
        readonly JsonElement m_Root;

        public InputData(string json)
        {
            m_Root = JsonDocument.Parse(json).RootElement;
        }

        public T Get<T>() => m_Root.GetProperty(typeof(T).Name).Deserialize<T>(s_Options);
    }

    public record BuildContext(InputData InputData);

    public static class FilesHelper
    {
        public static IEnumerable<NPath> SetupCopyOfExistingFilesInDirectory(NPath destination, NPath source)
        {
            if (!Directory.Exists(source.ToString()))
                return new List<NPath>();

            return Directory.GetFiles(source.ToString(), "*", SearchOption.AllDirectories)
                .Select(file => CopyTool.Instance().Setup(destination.Combine(Path.GetRelativePath(source.ToString(), file)), file))
                .ToList();
        }
    }

    public abstract class PlayerBuildProgramBase : IDisposable
    {
        protected readonly BuildContext m_Context;

        protected PlayerBuildProgramBase(string[] args)
        {
            m_Context = new BuildContext(new InputData(File.ReadAllText(args[1])));
        }

        protected PlayerBuildConfig PlayerBuildConfig => m_Context.InputData.Get<PlayerBuildConfig>();

        protected EditorConfig EditorConfig => m_Context.InputData.Get<EditorConfig>();

        protected Il2CppConfig Il2CppConfig => m_Context.InputData.Get<Il2CppConfig>();

        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;

        protected string CoreCLRSharedFolder => PlayerBuildConfig.CoreCLRSharedFolder;

        protected NPath PlayerBackupDir => DestinationPath.Parent.Combine($"{DestinationPath.FileNameWithoutExtension}_BackUpThisFolder_ButDontShipItWithYourGame");

        protected string GameAssemblyName => "GameAssembly" + GeneratedCodeLibraryExtension;

        protected abstract NPath PlayerDataDir { get; }
        protected abstract NPath PlayerLibDir { get; }
        protected abstract NPath PlayerPluginsDir { get; }
        protected abstract NPath GeneratedCodeLibraryExtension { get; }
        protected abstract string Il2CppPlatformName { get; }
        protected abstract string LinkerArchitecture { get; }
        protected abstract NPath BaseLibDir { get; }
        protected abstract NPath BurstPluginSourcePath { get; }

        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);

        protected abstract IEnumerable<NPath> SetupPostProcessingAndDeploymentOfIl2CppPrograms(IReadOnlyDictionary<ToolChain, BuiltNativeProgram> builtNativePrograms, NPath deployDirectory);

        protected virtual Il2CppSetup SetupIl2Cpp(NPath gameAssemblyOutput) => new Il2CppSetup();

        protected IEnumerable<NPath> SetupAppInfo()
        {
            NPath appInfo = PlayerDataDir.Combine("app.info");
            Directory.CreateDirectory(PlayerDataDir.ToString());
            File.WriteAllText(appInfo.ToString(), $"{PlayerBuildConfig.CompanyName}\n{PlayerBuildConfig.ProductName}");
            return new List<NPath> { appInfo };
        }

        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            var result = FilesHelper.SetupCopyOfExistingFilesInDirectory(PlayerPluginsDir, BurstPluginSourcePath);
            if (PlayerBuildConfig.ScriptingBackend != ScriptingBackend.IL2CPP)
                return result;

            NPath gameAssemblyOutput = $"Library/Bee/artifacts/{Il2CppPlatformName}/{LinkerArchitecture}/{GameAssemblyName}";
            var toolChain = MakePlatformBuildLogic(new EnvironmentData()).ToolChain;
            var gameAssembly = toolChain.Link(SetupIl2Cpp(gameAssemblyOutput).ConversionResult.GeneratedCode, gameAssemblyOutput);
            var builtNativePrograms = new Dictionary<ToolChain, BuiltNativeProgram> { { toolChain, gameAssembly } };
            return result.Concat(SetupPostProcessingAndDeploymentOfIl2CppPrograms(builtNativePrograms, PlayerLibDir));
        }

        public void RunBuildProgram()
        {
            foreach (var output in SetupPlayerBuild())
                Console.WriteLine(output);
        }

        public void Dispose()
        {
        }
    }
}
