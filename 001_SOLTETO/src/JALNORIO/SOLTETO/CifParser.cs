/*
 * Loads a crystal structure file and fills the molecule slot named by the load context with atoms
 * generated by the file's symmetry operations. Parse turns the cell lengths and angles into a
 * fractional-to-Cartesian matrix, reads the atom sites and operations, stores them on FileIOReader
 * for the console, and then runs ProcessSymmetryOperation once per operation. Each run maps every
 * site through one operation and shifts the copy so its centroid falls in the home cell. It skips
 * sites within 0.5 Å of any site already recorded for the molecule and spawns the rest from the
 * atom pool with rising IDs. That shared record keeps overlapping operations and later console
 * commands from creating duplicate atoms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;


namespace JALNORIO.SOLTETO
{
    public class CifParser : IMoleculeParser
    {
        // ==========================================
        // Main Parsing Flow (Parse)
        // ==========================================
        public bool Parse(string filePath, MoleculeLoadContext context)
        {
            // [Clear old] clear the atoms and bonds from previous state
            FileIOReader.Instance.ClearAllAtomsAndBonds();
            TimeBasedXYZParser.Instance.ResetData();
            // A new load starts its slot's record of filled sites empty.
            FileIOReader.Instance.BeginSymmetryBuild(context.moleculeIndex);

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                Debug.LogError($"[CifParser] File not found: {filePath}");
                return false;
            }

            // The same matrix goes to the site parser and the operation parser, and
            // ProcessSymmetryOperation later uses it to move between fractional and chemical
            // coordinates.
            AtomParser.CellParameters cellParams = AtomParser.ParseCellParameters(filePath);
            Matrix4x4 fractionalToCartesianMatrix = this.FractionalToCartesian(
                cellParams.A,cellParams.B,cellParams.C,cellParams.Alpha,cellParams.Beta,cellParams.Gamma
            );

            // The flag is true only when the lower-cased extension is ".cif". A ".CIF" path
            // therefore also counts, while a ".pdb" path passes false.
            List<FileIOReader.RawAtomData> rawAtomsData = AtomParser.ParseAtomSites(
                filePath, Path.GetExtension(filePath).ToLower() == ".cif", fractionalToCartesianMatrix);

            List<string> SpaceGroupOps = AtomParser.ParseSpaceGroupOperations(filePath);
            // With no operations, the loop below would spawn nothing, so a missing or empty list
            // fails the load.
            if (SpaceGroupOps == null || SpaceGroupOps.Count == 0)
            {
                Debug.LogError("[CifParser] SpaceGroupOps is null");
                return false;
            }

            // Parse those symmetry translation from text, like 'x,-y,z', into Matrix.
            List<Matrix4x4> symmetryOperations = AtomParser.ParseSiteSym(SpaceGroupOps, fractionalToCartesianMatrix, ',');
            // Kept for the console's "<i> (x,y,z)" command, which applies one operation again.
            FileIOReader.Instance.UnitVectors = fractionalToCartesianMatrix;
            // These lists replace the previous file's data wholesale. The console's symmetry
            // command later reads them back together with UnitVectors, so all three must describe
            // the same file.
            FileIOReader.Instance.AtomsData.Clear();
            FileIOReader.Instance.AtomsData.AddRange(rawAtomsData);
            FileIOReader.Instance.SymOpMatrixs.Clear();
            FileIOReader.Instance.SymOpMatrixs.AddRange(symmetryOperations);
            FileIOReader.Instance.CalculateBondsSpatialPartitioning();
            // Do normal symmetry process.
            foreach (Matrix4x4 symOp in symmetryOperations)
            {
                // An operation that throws is logged inside ProcessSymmetryOperation and does not
                // stop the remaining operations.
                ProcessSymmetryOperation(symOp, fractionalToCartesianMatrix, rawAtomsData, context);
            }
            MoleculeConfig currentConfig = context.moleculeConfig[context.moleculeIndex];
            // Re-calculate collider if need.
            FileIOReader.Instance.AdjustColliderRotation(currentConfig.moleculesColliders, currentConfig.atomsParentRoots, currentConfig.molecules);
            FileIOReader.Instance.ExportXYZ();
            return true;
        }

        /// <summary>
        /// Chemical-space positions already spawned, keyed by molecule index. The record is
        /// FileIOReader's, shared by the load and the console's commands, so later operations skip
        /// sites that are already filled.
        /// </summary>
        private Dictionary<int, List<Vector3>> _chemDedupeByMolecule => FileIOReader.Instance.chemDedupeByMolecule;


        /// <summary>
        /// Applies one symmetry operation to every source site, optionally copied into extra cells,
        /// and spawns the atoms that do not land on an occupied site. repeatUnit holds fractional
        /// cell offsets; null means only the home cell (0,0,0). The console passes one offset here
        /// to add a single translated copy; for example, (1,0,0) places the copy one a-axis length
        /// further along. Any exception is logged and swallowed, so the caller gets no failure
        /// signal.
        /// </summary>
        public void ProcessSymmetryOperation(
            Matrix4x4 symOperation, 
            Matrix4x4 unitVectors, 
            List<FileIOReader.RawAtomData> atomsData,
            MoleculeLoadContext context,
            List<Vector3> repeatUnit = null)
        {
            try{
                // Execute Translation in Chemical Space (Å ,+y up)

                int molIndex = context.moleculeIndex;
                var parentTf = context.atomParent.transform;
                var bondRoot = context.bondParent;
                var grabGroup = context.grab;

                // The UnitCell data translation in parsing.
                List<Vector3> repeatedAtomPos = new List<Vector3>();
                List<GameObject> repeatedAtoms = new List<GameObject>();
                Vector3 unitCellCenter = Vector3.zero;

                // Current Mol's dedupe record.
                if (!_chemDedupeByMolecule.TryGetValue(molIndex, out var chemList) || chemList == null)
                {
                    chemList = new List<Vector3>();
                    _chemDedupeByMolecule[molIndex] = chemList;
                }

                // 1. Processing symmetry translation and calculate the OriginalCentre (Å space).
                foreach (FileIOReader.RawAtomData atomData in atomsData)
                {
                    Vector3 repeatedAtomPositionChem = symOperation.MultiplyPoint3x4(atomData.Position);
                    repeatedAtomPos.Add(repeatedAtomPositionChem);
                    unitCellCenter += repeatedAtomPositionChem;
                }
                // Averaging gives the centroid of the transformed copy. The centroid is then
                // converted to fractional coordinates and floored on each axis to find the cell it
                // lies in. With no source sites, the loops below add nothing and no atoms are
                // spawned.
                unitCellCenter /= atomsData.Count;
                // Move to fraction cordination.
                unitCellCenter = unitVectors.inverse.MultiplyPoint3x4(unitCellCenter);
                // Round down it.
                Vector3 originalCenterPosChem = unitVectors.MultiplyPoint3x4(new Vector3(
                    Mathf.Floor(unitCellCenter.x), Mathf.Floor(unitCellCenter.y), Mathf.Floor(unitCellCenter.z)
                ));
                // Shift atoms in the mol as the center displayment of this mol.
                for (int i = 0; i < repeatedAtomPos.Count; i++){
                    // Worked example: a centroid at fractional (1.3, -0.2, 0.7) floors to (1, -1,
                    // 0). Subtracting that cell's Cartesian origin moves the whole copy so its
                    // centroid sits at (0.3, 0.8, 0.7), inside the home cell. The shift is a whole
                    // lattice vector, so the copy stays equivalent.
                    repeatedAtomPos[i] -= originalCenterPosChem;
                }

                // 2. Unit cell translations in Chem space.
                if (repeatUnit == null){
                    repeatUnit = new List<Vector3>{ Vector3.zero };
                }

                // 2.a Accumulate the ID.
                int nextAtomId = 1;
                var existing = parentTf.GetComponentsInChildren<AtomInfo>(true);
                if (existing != null && existing.Length > 0)
                {
                    nextAtomId = existing.Max(inf => inf.AtomID) + 1;
                }

                // 2.b Collect the representativ points to translate. (Chem -> unity)
                var pendingSpawns = new List<(Vector3 posChem, Vector3 posUnity, string element, int siteIndex)>();
                foreach (Vector3 unitPos in repeatUnit)
                {
                    Vector3 unitPosChem = unitVectors.MultiplyPoint3x4(unitPos);
                    for (int j = 0; j < atomsData.Count; j++)
                    {
                        Vector3 newPosChem = repeatedAtomPos[j] + unitPosChem;

                        // Collection Pool check
                        if (TooCloseInChemTo(chemList, newPosChem))
                        { 
                            continue; 
                        }

                        // Round up check (for some translations cross each other.)
                        bool localDup = false;
                        for (int k = 0; k < pendingSpawns.Count; k++)
                        {
                            if ((pendingSpawns[k].posChem - newPosChem).sqrMagnitude < 0.25f) 
                            {
                                localDup = true;
                                break;
                            }
                        }
                        if (localDup) { continue; }

                        Vector3 newPosUnity = AtomsManager.Instance.ChemicalToUnity(newPosChem);

                        // siteIndex is the index j of the source site in atomsData, not a text
                        // label.
                        pendingSpawns.Add((newPosChem, newPosUnity, atomsData[j].Element, j));
                        // Recording the position at once lets later offsets and sites in this same
                        // call see it. This is why a site reached by two overlapping offsets is
                        // spawned only once.
                        chemList.Add(newPosChem);
                    }
                   
                }

                // 3. Spawning Atoms
                
                while (FileIOReader.Instance.AtomToBondParentMaps.Count <= molIndex)
                {
                    // Pads the list with nulls until index molIndex exists; for example, a Count
                    // of 1 with molIndex 2 adds two entries.
                    FileIOReader.Instance.AtomToBondParentMaps.Add(null);
                }

                // Make sure the Dictionary is not null
                var localBondMap = FileIOReader.Instance.AtomToBondParentMaps[molIndex];
                if (localBondMap == null)
                {
                    localBondMap = new Dictionary<GameObject, Transform>();
                    FileIOReader.Instance.AtomToBondParentMaps[molIndex] = localBondMap;
                }

                // Atoms spawn in pendingSpawns order, so IDs follow the offset order first and the
                // source site order second.
                foreach (var item in pendingSpawns)
                {
                    // local (A.atomParent) to create atoms
                    var atom = AtomPoolManager.Instance.GetAtom(
                        item.element, 
                        item.posUnity, 
                        Quaternion.identity,
                        molIndex, 
                        nextAtomId, 
                        parentTf
                    );

                    // settings
                    atom.layer = LayerMask.NameToLayer("AtomSelectable");
                    AtomsManager.Instance.SetAtomNameAndLabel(atom, item.element, item.siteIndex);
                    AtomsManager.Instance.SetAtomInfo(atom, item.element, item.siteIndex);

                    var atomInfo = atom.GetComponent<AtomInfo>();
                    atomInfo.AtomID = nextAtomId++;
                    atomInfo.Element = item.element;

                    // transfer this K-V mapping.
                    localBondMap[atom] = bondRoot.transform;
                    AtomsManager.Instance.AddAtom(atom);

                    // grab
                    var col = atom.GetComponent<SphereCollider>();
                    // Adds the sphere collider to the grab group only once. Atoms without a
                    // collider, or a group with no collider list, are skipped.
                    if (col != null && grabGroup.colliders != null && !grabGroup.colliders.Contains(col))
                        grabGroup.colliders.Add(col);

                    // outline
                    OutlineManager.Instance.OutlineInitialization(atom);
                    repeatedAtoms.Add(atom);
                }

                // Bonds are recalculated after each operation. When none fails, Parse's n
                // operations add n passes to the one it runs before the loop.
                FileIOReader.Instance.CalculateBondsSpatialPartitioning();
                FileIOReader.Instance.RequestBondUpdate();
            }
            catch (System.Exception error)
            {
                Debug.LogError("Error Handling Symmetry Operation: " + error.Message);
            }

            bool TooCloseInChemTo(List<Vector3> list, Vector3 pChem)
            {
                for (int i = 0; i < list.Count; i++)
                    if ((list[i] - pChem).sqrMagnitude < 0.25f) 
                        return true; // 0.5 Å
                return false;
            }
        }

        // Builds the fractional -> Cartesian matrix from the cell lengths and angles (degrees).
        private Matrix4x4 FractionalToCartesian(float a, float b, float c, float alpha, float beta, float gamma)
        {
            // Places a on the x axis and b in the xy-plane at angle gamma from a, then solves c so
            // its direction cosines match beta and alpha. The matrix columns are the three axis
            // vectors, so MultiplyPoint3x4 of fractional (u,v,w) gives u·a + v·b + w·c. Example: a
            // = b = c = 10 with all angles at 90 yields roughly a diagonal of 10s.
            float alphaRad = Mathf.Deg2Rad * alpha;
            float betaRad = Mathf.Deg2Rad * beta;
            float gammaRad = Mathf.Deg2Rad * gamma;

            float cosAlpha = Mathf.Cos(alphaRad);
            float cosBeta = Mathf.Cos(betaRad);
            float cosGamma = Mathf.Cos(gammaRad);
            float sinGamma = Mathf.Sin(gammaRad);

            float cx = cosBeta;
            float cy = (cosAlpha - cosBeta * cosGamma) / sinGamma;
            float cz = Mathf.Sqrt(1f - cx * cx - cy * cy);

            Vector3 aAxis = new Vector3(1f, 0f, 0f) * a;
            Vector3 bAxis = new Vector3(cosGamma, sinGamma, 0f) * b;
            Vector3 cAxis = new Vector3(cx, cy, cz) * c;

            Matrix4x4 matrix = Matrix4x4.identity;
            matrix[0, 0] = aAxis.x;
            matrix[0, 1] = bAxis.x;
            matrix[0, 2] = cAxis.x;
            matrix[1, 0] = aAxis.y;
            matrix[1, 1] = bAxis.y;
            matrix[1, 2] = cAxis.y;
            matrix[2, 0] = aAxis.z;
            matrix[2, 1] = bAxis.z;
            matrix[2, 2] = cAxis.z;
            return matrix;
        }
    }
}
