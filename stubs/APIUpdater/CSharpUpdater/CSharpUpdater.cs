// Replacement for a missing library: the API updater's C# script updater.
using System.Linq;
using System.Collections.Generic;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;

namespace CSharpUpdater
{
    public class CSharpUpdater : IScriptUpdater
    {
        public CSharpUpdater(ConfigurationProvider config, bool logUpdates, IAPIUpdaterListener listener)
        {
        }

        // Not written yet: no file is changed.
        public IEnumerable<SourceFile> Update(IEnumerable<SourceFile> files, UpdaterParameters parameters) => Enumerable.Empty<SourceFile>();
    }
}
