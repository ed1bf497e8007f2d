using System.Reflection;
using UnityEngine.Host;
using Xunit.Sdk;

[assembly: ValdeDor.Tests.FreshWorld]

namespace ValdeDor.Tests
{
    /// <summary>Each test starts from an empty Unity world, as a run of the program would.</summary>
    public sealed class FreshWorldAttribute : BeforeAfterTestAttribute
    {
        public override void Before(MethodInfo methodUnderTest) => Player.Reset();
    }
}
