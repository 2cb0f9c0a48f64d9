// Replacement for a missing library: the API updater's local name providers.
using System;
using System.Threading;

namespace APIUpdater.Framework.Util
{
    /// <summary>
    /// Makes the names of the locals that the updater introduces.
    /// </summary>
    public abstract class UniqueNameProvider
    {
        private static int counter;

        /// <summary>
        /// The provider in use; the default one gives a fresh name at each call.
        /// </summary>
        public static UniqueNameProvider Instance { get; set; } = new SimpleNameProvider(() => Interlocked.Increment(ref counter));

        /// <param name="line">The line of the code the name is made for.</param>
        /// <param name="column">The column of the code the name is made for.</param>
        public abstract string MakeName(string baseName, int line, int column);
    }

    /// <summary>
    /// Names each local after its base name and the next number, whatever its position.
    /// </summary>
    public class SimpleNameProvider : UniqueNameProvider
    {
        private readonly Func<int> next;

        public SimpleNameProvider(Func<int> next)
        {
            this.next = next;
        }

        public override string MakeName(string baseName, int line, int column) => baseName + "_" + next();
    }
}
