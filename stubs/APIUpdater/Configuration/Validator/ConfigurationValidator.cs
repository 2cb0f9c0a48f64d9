// Replacement for a missing library: the API updater's configuration validator.
using System.Collections.Generic;
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration.Validator
{
    public class ConfigurationValidator
    {
        public ConfigurationValidator(ConfigurationProvider provider, IList<AssemblyDefinition> assemblies, IList<string> assemblyPaths, IList<IEntityReference> whitelist)
        {
        }

        public IList<string> InvalidEntries { get; } = new List<string>();

        public int Ignored { get; private set; }

        // Not written yet: no rule is checked.
        public bool IsValid() => InvalidEntries.Count == 0;
    }
}
