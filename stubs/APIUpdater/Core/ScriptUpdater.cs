// Replacement for a missing library: the API updater's script updater contract.
using System.Collections.Generic;

namespace APIUpdater.Framework.Core
{
    public interface IScriptUpdater
    {
        /// <summary>
        /// Applies the updater's rules to the files and returns only the files it changed.
        /// </summary>
        IEnumerable<SourceFile> Update(IEnumerable<SourceFile> files, UpdaterParameters parameters);
    }

    public class SourceFile
    {
        public string FileName { get; set; }

        public string Contents { get; set; }
    }

    public class AssemblyReference
    {
        private AssemblyReference(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public static AssemblyReference FromPath(string path) => new AssemblyReference(path);
    }

    public class UpdaterParameters
    {
        /// <param name="languageVersion">The C# version to parse with; null for the latest.</param>
        public UpdaterParameters(string assemblyName, string[] defines, IEnumerable<AssemblyReference> references, string languageVersion)
        {
            AssemblyName = assemblyName;
            Defines = defines;
            References = references;
            LanguageVersion = languageVersion;
        }

        public string AssemblyName { get; }

        public string[] Defines { get; }

        public IEnumerable<AssemblyReference> References { get; }

        public string LanguageVersion { get; }
    }
}
