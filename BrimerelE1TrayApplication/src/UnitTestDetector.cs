using System;
using System.Linq;

namespace Brimerel.E1.Common
{
    /// <summary>
    /// Tells whether the code runs inside a unit-test runner, so start-up work that needs the
    /// machine's devices can be left out there.
    /// </summary>
    public static class UnitTestDetector
    {
        /// <summary>
        /// True when a unit-test framework (xunit, NUnit or MSTest) is loaded in the process.
        /// </summary>
        public static bool IsInUnitTest { get; } = AppDomain.CurrentDomain.GetAssemblies().Any(a =>
            a.FullName.StartsWith("xunit", StringComparison.OrdinalIgnoreCase) ||
            a.FullName.StartsWith("nunit.framework", StringComparison.OrdinalIgnoreCase) ||
            a.FullName.StartsWith("Microsoft.VisualStudio.TestPlatform.TestFramework", StringComparison.OrdinalIgnoreCase));
    }
}
