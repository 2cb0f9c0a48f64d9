/*
 * Runs one source string through an IScriptUpdater as a single file named after the test. It then
 * compares the one updated file against the expected text and returns an APIUpdaterTestResult
 * carrying the input, updated and expected texts. Console output written during the update is
 * captured and replayed afterwards.
 */
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace APIUpdater.ConfigurationValidator
{
    public class APIUpdaterTestRunner
    {
        private IEnumerable<AssemblyReference> assemblyReferences;

        public APIUpdaterTestRunner(IEnumerable<string> assemblyReferences)
        {
            // Select is deferred, so the paths are converted to AssemblyReference objects each
            // time the sequence is enumerated, not once here.
            this.assemblyReferences = assemblyReferences
                .Select(AssemblyReference.FromPath);
        }

        public APIUpdaterTestResult RunAndReportTestResult(IScriptUpdater updater, string source, string expected,
            IUpdateStepConfig config, string testName)
        {
            var updatedFiles = RunTest(updater, source, testName);
            // Only exactly one returned file counts as an applied update. Zero or several files
            // are both reported as failures, with Updated set to an empty string.
            if (updatedFiles.Count() != 1)
            {
                return APIUpdaterTestResult.Failed($"No update applied for configuration:{Environment.NewLine}{config}")
                    .ForSources(source, string.Empty, expected);
            }

            // Uses exact ordinal string equality, so any whitespace or line-ending difference from
            // expected fails the test.
            if (expected == updatedFiles.ElementAt(0).Contents)
                return APIUpdaterTestResult.Succeeded()
                    .ForSources(source, updatedFiles.ElementAt(0).Contents, expected);
            return APIUpdaterTestResult.Failed("Expected updates not applied")
                .ForSources(source, updatedFiles.ElementAt(0).Contents, expected);
        }

        private IEnumerable<SourceFile> RunTest(IScriptUpdater updater, string source, string testName)
        {
            var file = new SourceFile()
            {
                Contents = source,
                FileName = testName + ".cs"
            };
            // Console output from the updater is buffered, then replayed to the original output
            // after the run, also when Update throws.
            var originalConsoleOut = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                return updater.Update(new[] { file }, new UpdaterParameters("ApiUpdaterConfigurationValidation.dll", Array.Empty<string>(), assemblyReferences, null));
            }
            finally
            {
                // The buffered text goes straight to the saved original writer, so it reaches the
                // real output whether Update returned or threw.
                originalConsoleOut.Write(writer.ToString());
                Console.SetOut(originalConsoleOut);
            }
        }
    }
}
