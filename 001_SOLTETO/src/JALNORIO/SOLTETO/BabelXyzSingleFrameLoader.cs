/*
 * Reads the first frame of an XYZ coordinate file and builds it as a single-frame molecule in the
 * scene. Load checks its inputs, skips leading blank lines, reads the atom count, skips the
 * comment line and parses that many atom lines into AtomRec values, turning numeric element tokens
 * into symbols through TryAtomicNumToSymbol. It then clears the target molecule's timeline, bond
 * and atom-lookup state, spawns pooled atom objects at converted positions, stores their positions
 * as the only frame at key 0 and asks FileIOReader to rebuild bonds by distance. Failures come
 * back as false with a message in err rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class BabelXyzSingleFrameLoader
    {
        /// <summary>
        /// The molecule data is cleared before atoms are created, so a failure during atom creation
        /// returns false after the previous molecule's data has already been reset.
        /// </summary>
        public bool Load(string filePath, MoleculeLoadContext moleculeLoadContext, out string err)
        {
            err = null;

            if (moleculeLoadContext == null)
            {
                err = "MoleculeLoadContext is null.";
                return false;
            }

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                err = $"File not found: {filePath}";
                return false;
            }

            try
            {
                // ---- Parse XYZ (multi-frame) -------------------------------------
                var allLines = File.ReadAllLines(filePath);
                // Three lines is the least that can hold a count line, a comment line and one atom
                // line.
                if (allLines == null || allLines.Length < 3)
                {
                    err = "XYZ file too short.";
                    return false;
                }

                int idx = 0;
                // skip potential leading empty lines
                while (idx < allLines.Length && string.IsNullOrWhiteSpace(allLines[idx]))
                    idx++;

                if (idx >= allLines.Length ||
                    !int.TryParse(allLines[idx].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int frameAtoms) ||
                    frameAtoms <= 0)
                {
                    err = "Invalid natoms at first line.";
                    return false;
                }

                // The comment line is skipped without being read, even when it is blank.
                idx++; // move to comment line
                // If the file ends here, the first bounds check in the atom loop reports the early
                // end.
                idx++; // move to atom lines start

                var atoms = new List<AtomRec>(frameAtoms);

                // Read exactly one frame worth of atom lines
                for (int n = 0; n < frameAtoms; n++)
                {
                    if (idx >= allLines.Length)
                    {
                        err = $"XYZ ended early. expected {frameAtoms} atoms, got {atoms.Count}.";
                        return false;
                    }

                    string line = allLines[idx++] ?? "";
                    // Guard against stray blank rows
                    line = line.Trim();
                    if (line.Length == 0)
                    {
                        // Decrementing n means a blank row does not use up an atom slot, so with
                        // natoms 3 and one blank row between atoms four lines are read; lines
                        // after the first frame are never read.
                        n--; // don't count blank rows
                        continue;
                    }

                    // Tokenize by whitespace (tabs or spaces)
                    string[] tok = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    // Columns past the fourth are ignored, so extra per-atom fields do not cause
                    // an error.
                    if (tok.Length < 4)
                    {
                        err = $"Bad atom line: '{line}'";
                        return false;
                    }

                    string elemSym = tok[0].Trim();
                    // If the element token is numeric (like "6"), try to map atomic number -> symbol
                    if (int.TryParse(elemSym, NumberStyles.Integer, CultureInfo.InvariantCulture, out int z) && z > 0)
                        elemSym = TryAtomicNumToSymbol(moleculeLoadContext, z) ?? elemSym;

                    if (!float.TryParse(tok[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                        !float.TryParse(tok[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ||
                        !float.TryParse(tok[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float zc))
                    {
                        err = $"Bad xyz coords: '{line}'";
                        return false;
                    }

                    atoms.Add(new AtomRec { element = elemSym, chemPos = new Vector3(x, y, zc) });
                }

                // ---- Build the molecule -----------------------------------------
                var fio = FileIOReader.Instance; // reuse bond logic
                if (fio == null)
                {
                    err = "FileIOReader.Instance is null.";
                    return false;
                }

                // Only the entry at moleculeIndex is replaced; other molecules in moleculeData are
                // left unchanged.
                var md = moleculeLoadContext.moleculeData[moleculeLoadContext.moleculeIndex];

                // Reset everything (ResetData also drops the previous file's chiral centres)
                TimeBasedXYZParser.Instance.ResetData();
                md.atomPositionsByKeysFrame ??= new Dictionary<float, List<Vector3>>();
                md.atomPositionsByKeysFrame.Clear();

                md.sortedKeysFrame ??= new List<float>();
                md.sortedKeysFrame.Clear();
                // The single key 0f matches the positions stored under the same key after the
                // atoms are created.
                md.sortedKeysFrame.Add(0f);

                md.bondsByTime?.Clear();
                md.specialBondTimelines?.Clear();

                md.atomIndexToObject ??= new Dictionary<int, GameObject>();
                md.atomIndexToObject.Clear();

                md.atomToBondParent ??= new Dictionary<GameObject, Transform>();
                md.atomToBondParent.Clear();

                md.ClearBondTypes(false);
                md.bondObjects.Clear();

                // Create atoms
                var atomPositions = new List<Vector3>(atoms.Count);

                // Each frame position is the spawned object's localPosition, so the stored frame
                // is relative to the atom parent rather than in the file's chemical coordinates.
                for (int i = 0; i < atoms.Count; i++)
                {
                    // IDs start at 1 and key atomIndexToObject, while SetAtomNameAndLabel and
                    // SetAtomInfo receive the 0-based index i, so atom 1 is passed as index 0.
                    int atomId = i + 1; // 1-based
                    var rec = atoms[i];

                    // IMPORTANT: convert molecule-chem coordinates to Unity space
                    Vector3 unityPos = AtomsManager.Instance.ChemicalToUnity(rec.chemPos);

                    GameObject atomObject = AtomPoolManager.Instance.GetAtom(
                        rec.element,
                        unityPos,
                        Quaternion.identity,
                        moleculeLoadContext.moleculeIndex,
                        atomId,
                        moleculeLoadContext.atomParent.transform
                    );

                    atomObject.layer = LayerMask.NameToLayer("AtomSelectable");

                    AtomsManager.Instance.SetAtomNameAndLabel(atomObject, rec.element, i);
                    AtomsManager.Instance.SetAtomInfo(atomObject, rec.element, i);

                    // Keep AtomInfo in sync
                    var atomInfo = atomObject.GetComponent<AtomInfo>();
                    // Assigning after SetAtomInfo makes AtomInfo carry the 1-based ID and parsed
                    // element, whatever those calls set.
                    if (atomInfo != null)
                    {
                        atomInfo.AtomID = atomId;
                        atomInfo.Element = rec.element;
                    }

                    md.atomIndexToObject[atomId] = atomObject;
                    // All atoms of this molecule share the context's single bond parent.
                    md.atomToBondParent[atomObject] = moleculeLoadContext.bondParent.transform;

                    AtomsManager.Instance.AddAtom(atomObject);

                    // Grabbable colliders
                    var col = atomObject.GetComponent<SphereCollider>();
                    if (col != null && moleculeLoadContext.grab != null && moleculeLoadContext.grab.colliders != null)
                    {
                        moleculeLoadContext.grab.colliders.Add(col);
                    }

                    OutlineManager.Instance.OutlineInitialization(atomObject);

                    // Track in molecule data timeline
                    atomPositions.Add(atomObject.transform.localPosition);
                }

                // Single frame at key 0
                md.atomPositionsByKeysFrame[0f] = atomPositions;

                // Build bonds based on final positions.
                fio.RebuildBondsByDistanceOnly();

                return true;
            }
            catch (Exception ex)
            {
                // err gets the full exception text, including the stack trace, not just the
                // message.
                err = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Holds one parsed atom line: the element symbol and the raw file coordinates before
        /// conversion to Unity space.
        /// </summary>
        public struct AtomRec { public string element; public Vector3 chemPos; }
        
        /// <summary>
        /// Returns null when there is no element data or no match, so the caller keeps the numeric
        /// token as the element.
        /// </summary>
        private string TryAtomicNumToSymbol(MoleculeLoadContext ctx, int atomicNum)
        {
            if (ctx == null || ctx.chemicalElementsDataSO == null) return null;
            if (ctx.chemicalElementsDataSO.TryGetByAtomicNumber(atomicNum, out var data))
                return data.Symbol;
            return null;
        }
    }
}
