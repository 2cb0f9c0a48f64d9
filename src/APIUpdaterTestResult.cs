/*
 * Holds the outcome of one updater test. A null Message means success, and any message means
 * failure. Ignored-test notes are collected in their own list. ForSources returns a new instance
 * that also carries the input, updated and expected source texts.
 */
using System.Collections.Generic;

namespace APIUpdater.ConfigurationValidator
{
    public class APIUpdaterTestResult
    {
        public APIUpdaterTestResult(string failure = null)
        {
            Message = failure;
            IgnoredTests = new List<string>();
        }

        /// <summary>
        /// The new instance shares the same IgnoredTests list object as other rather than copying
        /// it, so adding to either list shows in both.
        /// </summary>
        private APIUpdaterTestResult(APIUpdaterTestResult other, string input, string updated, string expected)
        {
            Message = other.Message;
            IgnoredTests = other.IgnoredTests;
            Input = input;
            Updated = updated;
            Expected = expected;
        }

        public static APIUpdaterTestResult Succeeded()
        {
            return new APIUpdaterTestResult();
        }

        public static APIUpdaterTestResult Ignored(string msg)
        {
            var result = new APIUpdaterTestResult();
            result.IgnoredTests.Add(msg);
            return result;
        }

        public static APIUpdaterTestResult Failed(string msg)
        {
            return new APIUpdaterTestResult(msg);
        }

        public APIUpdaterTestResult ForSources(string original, string updated, string expected)
        {
            return new APIUpdaterTestResult(this, original, updated, expected);
        }

        public string Message { get; internal set; }

        /// <summary>
        /// Succeeded and Ignored both leave Message null, so an ignored test never counts as
        /// failed.
        /// </summary>
        public bool HasFailed { get { return Message != null; } }

        public IList<string> IgnoredTests { get; private set; }

        public string Input { get; }
        public string Updated { get; }
        public string Expected { get; }

        public override string ToString()
        {
            return HasFailed ? "Failed: " + Message : "Succeeded";
        }
    }
}
