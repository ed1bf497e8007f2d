using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestCollectionOrderer("ValdeDor.Tests.RunOrder", "ValdeDor.Tests")]
[assembly: TestCaseOrderer("ValdeDor.Tests.RunOrder", "ValdeDor.Tests")]

namespace ValdeDor.Tests
{
    /// <summary>
    /// The tests share one process and its static state, so they run in one fixed order, by name,
    /// wherever the suite is built (xunit's own order follows the build).
    /// </summary>
    public sealed class RunOrder : ITestCollectionOrderer, ITestCaseOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
            testCollections.OrderBy(collection => collection.DisplayName, System.StringComparer.Ordinal);

        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
            testCases.OrderBy(testCase => testCase.DisplayName, System.StringComparer.Ordinal);
    }
}
