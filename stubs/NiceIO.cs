// Stand-in for Unity's NiceIO: a file path, with only the members that the build program calls.
using System.IO;

namespace NiceIO
{
    public class NPath
    {
        string m_Path;

        public static implicit operator NPath(string path) => new NPath { m_Path = path };

        public NPath Parent => Path.GetDirectoryName(m_Path);

        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(m_Path);

        public NPath Combine(string path) => Path.Combine(m_Path, path);

        public bool FileExists() => File.Exists(m_Path);

        public bool HasExtension(string extension) => Path.GetExtension(m_Path) == "." + extension;

        public override string ToString() => m_Path;
    }

    public static class NPathExtensions
    {
        public static NPath ToNPath(this string path) => path;
    }
}
