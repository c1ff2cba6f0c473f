/*
 * Checks that GetAssemblyAttribute finds the title attribute of the assembly holding Logger and
 * gives null for an attribute it lacks.
 */
using System.Reflection;
using AssemblyExtensions;
using Xunit;

namespace scratch_link.Tests
{
    public class AssemblyAttributeExtensionsTests
    {
        [Fact]
        public void GetAssemblyAttribute_FindsOrGivesNull()
        {
            var assembly = typeof(Logger).Assembly;
            Assert.Equal("scratch_link", assembly.GetAssemblyAttribute<AssemblyTitleAttribute>().Title);
            Assert.Null(assembly.GetAssemblyAttribute<AssemblyKeyNameAttribute>());
        }
    }
}
