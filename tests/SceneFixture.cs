/*
 * Helpers that build the scene, advance frames, type actions and read back the loaded molecules.
 * Start and Load run frames after acting, so reads that follow see the finished scene. The readers
 * index FileIOReader's per-slot lists, where slot 0 is the first molecule.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using JALNORIO.SOLTETO;
using UnityEngine;

namespace Tests
{
    /// <summary>Starts the program as the host does and drives it with typed actions.</summary>
    public static class Run
    {
        /// <summary>
        /// Builds the scene, runs one second of frames, then returns the sample directory.
        /// </summary>
        public static string Start()
        {
            SceneBuilder.Build();
            FrameRunner.RunSeconds(1f);
            return Sample("");
        }

        public static string Sample(string name) => Path.Combine(GameDefinition.FILE_DIRECTORY, name);

        /// <summary>Types the actions and returns what the program printed.</summary>
        public static string Do(params string[] lines)
        {
            // A fresh writer per call, so the result holds only the output of these lines.
            var sw = new StringWriter();
            var actions = new Actions(sw);
            foreach (var l in lines) actions.Execute(l);
            return sw.ToString();
        }

        public static void Load(string file)
        {
            FileIOReader.Instance.LoadFileFromPath(Sample(file));
            FrameRunner.RunSeconds(1.5f);
        }

        public static MoleculeData Data(int slot = 0) => FileIOReader.Instance.MoleculeDatas[slot];

        /// <summary>
        /// Inactive children are skipped, so atoms a style hides are not counted.
        /// </summary>
        public static List<Transform> Atoms(int slot = 0) =>
            FileIOReader.Instance.MoleculeConfigs[slot].atomsParentRoots.transform.Cast<Transform>()
                .Where(t => t.gameObject.activeSelf).ToList();

        /// <summary>The bonds drawn: cylinders per atom pair (1-based IDs, smaller first).</summary>
        public static Dictionary<(int, int), int> Drawn(int slot = 0) =>
            Data(slot).bondObjects.Where(kv => kv.Value.Any(b => b != null && b.activeInHierarchy))
                .ToDictionary(kv => kv.Key, kv => kv.Value.Count(b => b != null && b.activeInHierarchy));

        /// <summary>
        /// First throws when no active atom has this name.
        /// </summary>
        public static Vector3 Local(string atom, int slot = 0) => Atoms(slot).First(t => t.name == atom).localPosition;
    }
}
