// Stand-in for IL2CPP's build logic: no conversion is done; the generated code is an empty native program
// that the platform's toolchain links.
using Bee.NativeProgramSupport;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Api
{
    public class EnvironmentData
    {
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public class PlatformBuildLogic
    {
        public ToolChain ToolChain { get; } = new ToolChain();
    }

    public class Il2CppConversionResult
    {
        public NativeProgram GeneratedCode { get; } = new NativeProgram();
    }

    public class Il2CppSetup
    {
        public Il2CppConversionResult ConversionResult { get; } = new Il2CppConversionResult();
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic.Linux
{
    public class LinuxBuildLogic : PlatformBuildLogic
    {
        public LinuxBuildLogic(EnvironmentData data)
        {
        }
    }
}
