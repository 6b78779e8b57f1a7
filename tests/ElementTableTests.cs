/*
 * Checks the element table's lookups: symbols in any letter case, -1 for an unknown symbol, lookup
 * by atomic number, and carbon's mass.
 */
using JALNORIO.SOLTETO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Because of the assembly attribute above, xUnit runs this and every other test class one
    /// after another, not in parallel.
    /// </summary>
    public class ElementTableTests
    {
        [Fact]
        public void SymbolLookupIgnoresCaseAndUnknownsGiveMinusOne()
        {
            var table = ScriptableObject.CreateInstance<ChemicalElementsDataSO>();
            Assert.Equal(17, table.GetAtomicNumber("cl"));
            Assert.Equal("Fe", table.GetSymbolNormalized("FE"));
            Assert.Equal(-1, table.GetAtomicNumber("Xx"));
            Assert.True(table.TryGetByAtomicNumber(8, out var oxygen));
            Assert.Equal("O", oxygen.Symbol);
            Assert.InRange(table.GetAtomicMass(6), 12.0f, 12.02f);
        }
    }
}
