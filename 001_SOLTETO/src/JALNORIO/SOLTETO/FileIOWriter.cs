/*
 * Saves one molecule from FileIOReader as a tagged text file in a DefaultXYZFile folder under the
 * user's Documents folder. The two public methods differ only in the bond dictionary and the
 * file-name suffix they hand to ExecuteSave, which reads the atoms from the same MoleculeDatas
 * entry.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
	public class FileIOWriter : Subject
	{
        // Singleton for easy access
        public static FileIOWriter Instance { get; private set; } 
        /// <summary>
        /// A second instance destroys its own GameObject, so Instance keeps pointing at the first
        /// one.
        /// </summary>
        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }
        public void SaveToFile(int moleculeIndex, string fileName)
        {
            var data = FileIOReader.Instance.MoleculeDatas[moleculeIndex];
            ExecuteSave(moleculeIndex, fileName, suffix: "", data.BondTypesView);
        }

        public void SaveToFileWithMark(int moleculeIndex, string fileName)
        {
            var data = FileIOReader.Instance.MoleculeDatas[moleculeIndex];
            ExecuteSave(moleculeIndex, fileName, suffix: "_mark", data.moleculeParsedBondList);
        }

        private void ExecuteSave(int moleculeIndex, string baseFileName, string suffix, IReadOnlyDictionary<(int,int), float> bonds)
        {
            if (string.IsNullOrWhiteSpace(baseFileName))
            {
                // A blank name only shows a warning, and no folder or file is created.
                UIWarningManager.Instance.ShowWarning("The filename is invalid. Failed to save the file!");
                return;
            }

            string exportFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "DefaultXYZFile");
            Directory.CreateDirectory(exportFolder);
            string fullPath = Path.Combine(exportFolder, baseFileName + suffix + ".xyz");

            var atoms = FileIOReader.Instance.MoleculeDatas[moleculeIndex].MoleculeParsedAtomList;
            // The array holds two tag lines plus one line per atom and one per bond. With 3 atoms
            // and 2 bonds it holds 7 lines: ":ATOM" at 0, atoms at 1–3, ":BOND" at 4 and bonds at
            // 5–6.
            string[] allLines = new string[atoms.Count + bonds.Count + 2];
            allLines[0] = ":ATOM";
            for (int i = 0; i < atoms.Count; ++i)
            {
                var atom = atoms[i];
                // Coordinates are written in x, z, y order with seven decimals, so the second
                // number on the line is position.z.
                allLines[i + 1] = $"{atom.index}  {atom.element}\t{atom.position.x:0.0000000}\t{atom.position.z:0.0000000}\t{atom.position.y:0.0000000}";
            }
            allLines[atoms.Count + 1] = ":BOND";
            int lineIndex = atoms.Count + 2;
            foreach (var bond in bonds)
            {
                allLines[lineIndex] = $"{bond.Key.Item1}\t{bond.Key.Item2}\t{bond.Value}";
                ++lineIndex;
            }
            // An existing file with the same name is replaced.
            File.WriteAllLines(fullPath, allLines);
            Debug.Log($"[FileIOWriter] 檔案已成功儲存：{fullPath}");
        }
    }
}
