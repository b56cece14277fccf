using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace AldeLix.Tests
{
    /// <summary>
    /// The tests' (Mono) registry is a new, empty one of their own, not the machine's.
    /// </summary>
    internal static class RegistryIsolation
    {
        [ModuleInitializer]
        internal static void UseOwnRegistry()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "aldelix-tests-registry-" + Guid.NewGuid().ToString("N")));
        }
    }
}
