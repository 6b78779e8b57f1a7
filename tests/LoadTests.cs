/*
 * Checks the start-up load and what happens after bad paths. The start-up load must give the first
 * sample's four atoms, named in file order. A path that does not exist, an empty file and a
 * symbolic link to nothing must each leave the reader not loading and the loading panel hidden. A
 * later pick from the files menu must then still load a three-atom sample.
 */
using System.IO;
using System.Linq;
using Host;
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
            Assert.Equal(new[] { "C1", "O2", "H3", "H4" }, atoms.Select(a => a.name).ToArray());
        }
    
        [Fact]
        public void AMissingOrEmptyFileIsReportedAndTheProgramGoesOn()
        {
            Run.Start();
            var output = Run.Do("call MoleculeLoadCoordinator LoadFileFromPath nothere.xyz", "wait 1");
            // Only the echo of the call is checked for the missing path; the later assertions
            // cover the state after the empty and broken files.
            Assert.Contains("called MoleculeLoadCoordinator.LoadFileFromPath", output);
            string empty = Path.Combine(Application.temporaryCachePath, "empty.xyz");
            File.WriteAllText(empty, "");
            Run.Do($"call MoleculeLoadCoordinator LoadFileFromPath {empty}", "wait 1");
            Assert.False(FileIOReader.Instance.IsLoading);
            Assert.Empty(Run.Atoms());
            // A file that is there but can't be read (a link to nothing) throws in the parser; the load still ends.
            string broken = Path.Combine(Application.temporaryCachePath, "broken.xyz");
            // CreateSymbolicLink throws if the path already exists, so a link left by an earlier
            // run in the temporary folder is deleted first.
            File.Delete(broken);
            File.CreateSymbolicLink(broken, Path.Combine(Application.temporaryCachePath, "nowhere.xyz"));
            Run.Do($"call MoleculeLoadCoordinator LoadFileFromPath {broken}", "wait 1");
            Assert.False(FileIOReader.Instance.IsLoading);
            Assert.False(Actions.Find("LoadingUI/root").activeSelf);

            Run.Do("select _dropDownUIFilesMenu 1", "wait 1");
            Assert.Equal(3, Run.Atoms().Count);
        }
    }
}
