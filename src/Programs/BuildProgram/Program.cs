/*
 * Entry point that runs the Linux player build program. An optional first argument gives a
 * path-separator list of directories used to resolve assemblies that fail to load. The process
 * returns 0 on success, or 1 after printing the exception.
 */
using PlayerBuildProgramLibrary;
using System;
using System.IO;
using System.Reflection;
using System.Linq;




public static class PlayerBuildProgramTypeWrapper
{
    public static void Run(string[] args)
    {
        using (var buildProgram = new LinuxPlayerBuildProgram(args))
        {
            buildProgram.RunBuildProgram();
        }
    }
}


public class Program
{
    static string[] s_AssemblySearchDirs;

    /// <summary>
    /// First reuses an already loaded assembly whose full name matches exactly. Otherwise it tries
    /// each search directory in order, the .dll before the .exe, and returns null when nothing is
    /// found.
    /// </summary>
    static Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
    {
        Assembly loadedAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);
        if (null != loadedAssembly)
            return loadedAssembly;

        foreach (string dir in s_AssemblySearchDirs)
        {
            string path = dir + "/" + args.Name.Split(',')[0];
            string dllpath = path + ".dll";
            if (File.Exists(dllpath))
                return Assembly.LoadFrom(dllpath);
            string exepath = path + ".exe";
            if (File.Exists(exepath))
                return Assembly.LoadFrom(exepath);
        }
        return null;
    }

    static int Main (string[] args)
    {
        try
        {
            if (args.Length != 0)
            {
                // The handler is registered only when arguments exist, and the full argument
                // array, including this first entry, is still passed on to Run.
                s_AssemblySearchDirs = args[0].Split(Path.PathSeparator);
                AppDomain.CurrentDomain.AssemblyResolve += MyResolveEventHandler;
            }

            PlayerBuildProgramTypeWrapper.Run(args);
        }
        catch (Exception e)
        {
            return HandleException(e);
        }

        return 0;
    }

    static int HandleException(Exception e)
    {
        // Reflection wraps errors in TargetInvocationException, so these are unwrapped recursively
        // and the inner error is the one printed.
        var tie = e as TargetInvocationException;
        if (tie != null)
            return HandleException(tie.InnerException);

        System.Console.WriteLine(e.ToString());

        return 1;
    }
}
