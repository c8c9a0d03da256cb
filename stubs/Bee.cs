// Stand-in for Unity's Bee: actions run as they are set up, with no graph, and linking runs no compiler:
// it writes the library, and the split-out .debug file, each holding the linker settings it was made with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.NativeProgramSupport;
using Bee.Toolchain.GNU;
using NiceIO;

namespace Bee.Core
{
    public class CopyTool
    {
        public static CopyTool Instance() => new CopyTool();

        public NPath Setup(NPath destination, NPath source)
        {
            Directory.CreateDirectory(destination.Parent.ToString());
            File.Copy(source.ToString(), destination.ToString(), true);
            return destination;
        }
    }
}

namespace Bee.NativeProgramSupport
{
    public class NativeProgram
    {
        public readonly List<Func<GnuDynamicLinker, GnuDynamicLinker>> LinuxDynamicLinkerSettings = new();
    }

    public record BuiltNativeProgram(NPath Path, List<NPath> Paths);

    public class ToolChain
    {
        public BuiltNativeProgram Link(NativeProgram program, NPath output)
        {
            var linker = program.LinuxDynamicLinkerSettings.Aggregate(new GnuDynamicLinker(), (current, step) => step(current));
            var paths = new List<NPath> { output };
            if (linker.SplitOutStrippedSymbols)
                paths.Add(output.Parent.Combine(output.FileNameWithoutExtension + ".debug"));

            Directory.CreateDirectory(output.Parent.ToString());
            foreach (var path in paths)
                File.WriteAllText(path.ToString(), linker.ToString());
            return new BuiltNativeProgram(output, paths);
        }
    }
}

namespace Bee.Toolchain.GNU
{
    public record GnuDynamicLinker(bool SplitOutStrippedSymbols = false, bool PutDebugSymbolsNextToExecutable = false, bool AllStaticLibrarySymbolsHidden = true)
    {
        public GnuDynamicLinker WithSplitOutStrippedSymbols() => this with { SplitOutStrippedSymbols = true };

        public GnuDynamicLinker WithPutDebugSymbolsNextToExecutable() => this with { PutDebugSymbolsNextToExecutable = true };

        public GnuDynamicLinker WithAllStaticLibrarySymbolsHidden(bool hidden) => this with { AllStaticLibrarySymbolsHidden = hidden };
    }
}

namespace Bee.Toolchain.Linux
{
    public static class LinuxNativeProgramExtensions
    {
        public static List<Func<GnuDynamicLinker, GnuDynamicLinker>> DynamicLinkerSettingsForLinux(this NativeProgram program) => program.LinuxDynamicLinkerSettings;
    }
}
