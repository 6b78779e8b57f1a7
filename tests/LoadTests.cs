using System.IO;
using System.Linq;
using JALNORIO.SOLTETO;
using UnityEngine;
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
            // The start-up sample is formaldehyde, and each atom is named by its symbol and its
            // place in the file.
            Assert.Equal(new[] { "C1", "O2", "H3", "H4" }, atoms.Select(a => a.name).ToArray());
        }
    
        [Fact]
        public void AMissingOrEmptyFileIsReportedAndTheProgramGoesOn()
        {
            Run.Start();
            // A path that doesn't exist must not throw; the call is still reported and the program
            // goes on.
            var output = Run.Do("call MoleculeLoadCoordinator LoadFileFromPath nothere.xyz", "wait 1");
            Assert.Contains("called MoleculeLoadCoordinator.LoadFileFromPath", output);
            string empty = Path.Combine(Application.temporaryCachePath, "empty.xyz");
            File.WriteAllText(empty, "");
            Run.Do($"call MoleculeLoadCoordinator LoadFileFromPath {empty}", "wait 1");
            // An empty file ends the load with no atoms and loading no longer in progress.
            Assert.False(FileIOReader.Instance.IsLoading);
            Assert.Empty(Run.Atoms());

            // A later load still works: sample 1 has three atoms.
            Run.Do("select _dropDownUIFilesMenu 1", "wait 1");
            Assert.Equal(3, Run.Atoms().Count);
        }
    }
}
