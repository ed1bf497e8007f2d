// Stand-in for Unity.Burst (Unity is not available here): the attribute that asks Burst to compile a
// job or method; here the code runs as ordinary .NET code.
using System;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute
    {
    }
}
