/*
 * Lists the molecule files in one folder by bare file name, keeping only .xyz, .cif, .pdb and .log
 * files, with extensions matched without regard to case. The result is grouped by extension in
 * that order, and each group is sorted on its own. A missing folder is logged and yields an empty
 * list.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public static class MoleculeFileListProvider
    {
        public static List<string> LoadFiles(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                Debug.LogError($"[MoleculeFileListProvider] Molecule folder not found: {folderPath}");
                return new List<string>();
            }
            // Only the top level of the folder is searched. The filter here and the classification
            // below use the same four extensions, so every kept file lands in exactly one group.
            string[] rawFiles = Directory
                .GetFiles(folderPath, "*.*")
                .Where(file =>
                    file.EndsWith(".xyz", System.StringComparison.OrdinalIgnoreCase) ||
                    file.EndsWith(".cif", System.StringComparison.OrdinalIgnoreCase) ||
                    file.EndsWith(".pdb", System.StringComparison.OrdinalIgnoreCase) ||
                    file.EndsWith(".log", System.StringComparison.OrdinalIgnoreCase))
                .ToArray();
            List<string> xyz = new List<string>();
            List<string> cif = new List<string>();
            List<string> pdb = new List<string>();
            List<string> log = new List<string>();
            foreach (string path in rawFiles)
            {
                string name = Path.GetFileName(path);
                if (name.EndsWith(".xyz", System.StringComparison.OrdinalIgnoreCase))
                    xyz.Add(name);
                else if (name.EndsWith(".cif", System.StringComparison.OrdinalIgnoreCase))
                    cif.Add(name);
                else if (name.EndsWith(".pdb", System.StringComparison.OrdinalIgnoreCase))
                    pdb.Add(name);
                else if (name.EndsWith(".log", System.StringComparison.OrdinalIgnoreCase))
                    log.Add(name);
            }
            xyz.Sort();
            cif.Sort();
            pdb.Sort();
            log.Sort();
            // Example: a folder holding b.pdb, c.xyz, a.cif and a.xyz gives a.xyz, c.xyz, a.cif,
            // b.pdb.
            List<string> result = new List<string>(
                xyz.Count + cif.Count + pdb.Count + log.Count
            );
            result.AddRange(xyz);
            result.AddRange(cif);
            result.AddRange(pdb);
            result.AddRange(log);
            return result;
        }
    }
}
