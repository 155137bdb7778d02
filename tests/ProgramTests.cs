/*
 * Checks through reflection that Program's private static OnResolveAssembly loads Newtonsoft.Json
 * from the exe's embedded resource. It also checks that the handler returns null for a name with
 * no matching resource.
 */
using System;
using System.Reflection;
using Xunit;

namespace Updater.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void ResolvesReferencedAssembliesFromTheExeResources()
        {
            Assert.Contains("Newtonsoft.Json.dll", typeof(Program).Assembly.GetManifestResourceNames());

            MethodInfo resolve = typeof(Program).GetMethod("OnResolveAssembly", BindingFlags.NonPublic | BindingFlags.Static);
            // A full display name is passed, and the test expects the simple name to select the
            // resource.
            var loaded = (Assembly)resolve.Invoke(null, new object[] { null, new ResolveEventArgs("Newtonsoft.Json, Version=13.0.0.0, Culture=neutral, PublicKeyToken=30ad4fe6b2a6aeed") });

            Assert.Equal("Newtonsoft.Json", loaded.GetName().Name);
            Assert.Null(resolve.Invoke(null, new object[] { null, new ResolveEventArgs("Missing.Library") }));
        }
    }
}
