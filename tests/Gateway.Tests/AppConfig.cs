using System;
using System.Configuration;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Gateway.Tests
{
    /// <summary>
    /// Mono's System.Web, once used in the test process, puts its own configuration system in the place of the tests'
    /// App.config; the tests that call the Gateway's services in process take the App.config back first.
    /// </summary>
    internal static class AppConfig
    {
        private static readonly FieldInfo ConfigSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
        private static object _own;

        [ModuleInitializer]
        internal static void Keep() => _own = ConfigSystem.GetValue(null);

        public static void Restore() => ConfigSystem.SetValue(null, _own);
    }
}
