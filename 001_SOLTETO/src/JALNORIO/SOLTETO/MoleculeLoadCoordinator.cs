/*
 * Routes molecule loads to FileIOReader. A list index, a path or a bare file name is turned into a
 * path that exists, and FileIOReader loads it. Each call returns silently when no FileIOReader
 * instance exists.
 */
using System.IO;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class MoleculeLoadCoordinator : MonoBehaviour
    {
        private FileIOReader Reader => FileIOReader.Instance;
        public void ReloadXYZFile(int index)
        {
            if (Reader == null)
                return;

            // Runs before the name lookup, with the same index that picks the entry in FilesName.
            Reader.PrepareLoadByIndex(index);

            string originalFileName = Reader.FilesName[index];
            string fullPath = Path.Combine(
                GameDefinition.FILE_DIRECTORY,
                originalFileName);

            LoadFileFromPath(fullPath);
        }

        public void LoadFileFromPath(string pathOrName)
        {
            if (Reader == null)
                return;

            string fullPath = ResolveFullPath(pathOrName);

            if (string.IsNullOrEmpty(fullPath))
            {
                Debug.LogError("File not found: " + pathOrName);
                return;
            }

            Reader.LoadMoleculeFromPath(fullPath);
        }

        /// <summary>
        /// Tries the argument as given, then only its file name under
        /// GameDefinition.FILE_DIRECTORY. For example, a missing "other/a.pdb" falls back to
        /// FILE_DIRECTORY/a.pdb. Blank input, or neither path existing, gives null.
        /// </summary>
        string ResolveFullPath(string pathOrName)
        {
            if (string.IsNullOrWhiteSpace(pathOrName))
                return null;
            if (File.Exists(pathOrName))
                return pathOrName;
            string fileName = Path.GetFileName(pathOrName);
            string filePath = Path.Combine(
                GameDefinition.FILE_DIRECTORY, 
                fileName);
            if (File.Exists(filePath))
                return filePath;
            return null;
        }
    }
}
