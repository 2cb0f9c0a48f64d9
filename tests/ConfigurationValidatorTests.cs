/*
 * Compiles one assembly holding four replacement rules, runs the program's checks on it and reads
 * the printed report: the two rules whose targets don't resolve must be listed, and whitelisting
 * those two must leave none failed.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace APIUpdater.ConfigurationValidator.Tests
{
    public class ConfigurationValidatorTests
    {
        /// <summary>
        /// Fov to Zoom and Snap to Lib.Tools::Capture resolve; Depth to Missing and Legacy to
        /// Lib.Nowhere don't, so 2 of 4 fail.
        /// </summary>
        private static readonly string Assembly = TestAssemblies.Compile("Validated", TestAssemblies.RuleAttributes + @"
namespace Lib
{
    public class Camera
    {
        [Rules.ReplacedBy(""Zoom"")] public float Fov { get; set; }
        public float Zoom { get; set; }
        [Rules.ReplacedBy(""Missing"")] public int Depth { get; set; }
        [Rules.ReplacedBy(""Lib.Tools::Capture"")] public static void Snap(string name) { }
    }
    public static class Tools { public static void Capture(string name) { } }
    [Rules.ReplacedBy(""Lib.Nowhere"")] public class Legacy { }
}");

        [Fact]
        public void RulesWhoseTargetDoesNotResolveAreListed()
        {
            var output = TestAssemblies.TestAllUpdates(out var passed, new[] { Assembly });

            Assert.False(passed);
            Assert.Contains("Configuration Validation Tests (Failed: 2, Total: 4, Ignored 0):", output);
            // The rule's name drops "Config" from its class name, so
            // MemberReferenceReplacementConfig prints as MemberReferenceReplacement.
            Assert.Matches(@"\d+\) MemberReferenceReplacement: System.Int32 Lib.Camera::Depth -> Lib.Camera::Missing: Target member 'Lib.Camera::Missing' not found", output);
            Assert.Matches(@"\d+\) TypeReferenceUpdate: Lib.Legacy -> Lib.Nowhere: Target type 'Lib.Nowhere' not found", output);
            // Exactly two not-found lines, so the two resolving rules add none.
            Assert.Equal(2, Regex.Matches(output, @"\d+\) [^\n]* not found").Count);
        }

        [Fact]
        public void WhitelistedRulesAreNotChecked()
        {
            // The entries name the sources of the two failing rules, which are then skipped and
            // counted as ignored.
            var whitelist = TestAssemblies.WriteFile("validation.whitelist", "ConfigurationValidation:\nM|Lib.Camera::Depth\nT|Lib.Legacy|replaced later\n");

            var output = TestAssemblies.TestAllUpdates(out _, new[] { Assembly }, whitelist: whitelist);

            Assert.Contains("Configuration Validation Tests (Failed: 0, Total: 4, Ignored 2):", output);
        }
    }
}
