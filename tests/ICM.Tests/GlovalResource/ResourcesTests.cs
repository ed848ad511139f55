using System.Linq;
using System.Reflection;
using Welbetor.LS.ICM.GlovalResource.Properties;
using Xunit;

namespace ICM.Tests.GlovalResource
{
    public class ResourcesTests
    {
        [Fact]
        public void EveryMessageTheProgramReadsIsInTheEmbeddedTable()
        {
            var empty = typeof(Resources).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string))
                .Where(p => string.IsNullOrEmpty((string)p.GetValue(null)))
                .Select(p => p.Name);

            Assert.Empty(empty);
        }
    }
}
