using System.Linq;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void StartLoadsTheFirstSampleWithItsBonds()
        {
            Run.Start();
            var atoms = Run.Atoms();
            Assert.Equal(4, atoms.Count);
            Assert.Equal(new[] { "C1", "O2", "H3", "H4" }, atoms.Select(a => a.name).ToArray());
        }
    }
}
