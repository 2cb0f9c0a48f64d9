using System;
using System.IO;
using System.Linq;
using APIUpdater.ConfigurationValidator;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

// The program writes to the console, which the tests capture, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace APIUpdater.ConfigurationValidator.Tests
{
    /// <summary>
    /// Compiles the small assemblies the tests run the program on, into a temp folder.
    /// </summary>
    internal static class TestAssemblies
    {
        /// <summary>
        /// The two rule attributes, recognised by their simple names in any namespace.
        /// </summary>
        public const string RuleAttributes = @"
namespace Rules
{
    public class ReplacedByAttribute : System.Attribute { public ReplacedByAttribute(string replacement) { } }
    public class PreviousNamespaceAttribute : System.Attribute { public PreviousNamespaceAttribute(string previous) { } }
}";

        /// <summary>
        /// An engine assembly with the base types that base type validation looks for.
        /// </summary>
        public static readonly Lazy<string> UnityEngine = new Lazy<string>(() => Compile("UnityEngine", @"
namespace UnityEngine
{
    public class Object { }
    public class MonoBehaviour : Object { }
    public class ScriptableObject : Object { }
}"));

        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "APIUpdater.ConfigurationValidator.Tests", Guid.NewGuid().ToString("N"));

        public static string Compile(string name, string source, params string[] references)
        {
            Directory.CreateDirectory(Folder);
            var path = Path.Combine(Folder, name + ".dll");
            var framework = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator);
            var compilation = CSharpCompilation.Create(
                name,
                new[] { CSharpSyntaxTree.ParseText(source) },
                framework.Concat(references).Select(p => MetadataReference.CreateFromFile(p)),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            var result = compilation.Emit(path);
            Assert.True(result.Success, string.Join(Environment.NewLine, result.Diagnostics));
            return path;
        }

        public static string WriteFile(string name, string contents)
        {
            Directory.CreateDirectory(Folder);
            var path = Path.Combine(Folder, name);
            File.WriteAllText(path, contents);
            return path;
        }

        /// <summary>
        /// Runs the program's checks as Main does and returns what they print.
        /// </summary>
        public static string TestAllUpdates(out bool passed, string[] assemblies, string[] references = null, string whitelist = null, Action<string> debugLogger = null)
        {
            var originalOut = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                passed = Program.TestAllUpdates(assemblies, references ?? new string[0], whitelist, debugLogger ?? (_ => { }));
            }
            finally
            {
                Console.SetOut(originalOut);
            }
            return output.ToString();
        }
    }
}
