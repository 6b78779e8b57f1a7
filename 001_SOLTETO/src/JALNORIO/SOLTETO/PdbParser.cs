/*
 * Loads a PDB file into the molecule slot named by the load context and builds its atoms, bonds
 * and ribbon. It resets the shared time-based data, reads the file with PdbFormatUnity, then
 * empties the context's per-molecule tables before creating atoms and storing their local
 * positions as one key frame at time 0. Bonds come from the file's bond records when there are
 * any, otherwise from FileIOReader's distance-based rebuild, and either way every bond object gets
 * a PairSelectionVisual. Last, residues are grouped per chain from their CA and O atoms and each
 * chain is turned into a ribbon mesh.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class PdbParser : IMoleculeParser
    {
        public bool Parse(string filePath, MoleculeLoadContext context)
        {
            // This runs before the file check, so a missing or unreadable file still leaves the
            // shared time-based data reset.
            TimeBasedXYZParser.Instance.ResetData();

            // A null, empty or nonexistent path returns false before any of the context's tables
            // are touched.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                Debug.LogError($"[PdbParser] PDB file not found: {filePath}");
                return false;
            }

            PdbFormatUnity parser = new PdbFormatUnity();
            PdbFormatUnity.Molecule mol;
            bool ateEnd;

            using (StreamReader reader = new StreamReader(filePath))
            {
                // ateEnd is read out but not used further in this method.
                if (!parser.ReadMolecule(reader, Path.GetFileNameWithoutExtension(filePath), out mol, out ateEnd))
                {
                    Debug.LogError($"[PdbParser] PDB parse failed: {Path.GetFileName(filePath)}");
                    return false;
                }
            }

            var data = context.Data;
            int index = context.moleculeIndex;
            var grab = context.grab;
            GameObject molecule = context.atomParent;
            GameObject bondParent = context.bondParent;

            // 初始化第一幀座標
            if (data.atomPositionsByKeysFrame == null)
                data.atomPositionsByKeysFrame = new Dictionary<float, List<Vector3>>();
            // Cleared even when just created so frames from a previously loaded molecule never
            // survive into this one.
            data.atomPositionsByKeysFrame.Clear();

            if (data.sortedKeysFrame == null)
                data.sortedKeysFrame = new List<float>();
            else
                data.sortedKeysFrame.Clear();
            // A PDB load has a single frame, so the key list holds only 0.
            data.sortedKeysFrame.Add(0f);

            // === 初始化資料結構（參考 XYZParser） ===
            if (data.bondsByTime != null) data.bondsByTime.Clear();
            if (data.specialBondTimelines != null) data.specialBondTimelines.Clear();
            if (data.atomIndexToObject == null) data.atomIndexToObject = new Dictionary<int, GameObject>();
            data.atomIndexToObject.Clear();
            if (data.atomToBondParent == null) data.atomToBondParent = new Dictionary<GameObject, Transform>();
            data.atomToBondParent.Clear();
            data.ClearBondTypes();
            data.bondObjects.Clear();
            // The locked-pair set is emptied here and refilled below with every pair taken from
            // the file's bond records.
            FileIOReader.Instance._explicitLockedPairs?.Clear();

            // 建立原子
            var firstFrame = new List<Vector3>(mol.Atoms.Count);
            for (int i = 0; i < mol.Atoms.Count; i++)
            {
                // Atom numbers are 1-based: the first atom in the file (i = 0) becomes atom 1,
                // while the name, label and info calls below still receive the 0-based i.
                int atomIndex = i + 1;
                var atom = mol.Atoms[i];
                Vector3 worldPos = AtomsManager.Instance.ChemicalToUnity(atom.Position);

                GameObject atomObj = AtomPoolManager.Instance.GetAtom(
                    atom.Element, worldPos, Quaternion.identity, index, atomIndex, molecule.transform);

                // A skipped atom leaves no entry under its number, so bonds that reference it are
                // skipped later, and firstFrame ends up shorter than mol.Atoms.
                if (atomObj == null)
                {
                    Debug.LogWarning($"[PdbParser] Failed to create atom: {atom.Element} at index {atomIndex}");
                    continue;
                }

                atomObj.layer = LayerMask.NameToLayer("AtomSelectable");
                AtomsManager.Instance.SetAtomNameAndLabel(atomObj, atom.Element, i);
                AtomsManager.Instance.SetAtomInfo(atomObj, atom.Element, i);

                AtomInfo atomInfo = atomObj.GetComponent<AtomInfo>();
                if (atomInfo != null)
                {
                    // AtomID is set to the 1-based number after SetAtomInfo, and the bond pair
                    // keys below are built from these IDs.
                    atomInfo.AtomID = atomIndex;
                    atomInfo.Element = atom.Element;
                }

                // An existing component is reused so a repeated load on the same object doesn't
                // stack a second one.
                var vis = atomObj.GetComponent<PairSelectionVisual>();
                if (vis == null) vis = atomObj.AddComponent<PairSelectionVisual>();
                vis.SetupAtom(index, atomIndex);
                vis.SetSelected(false);

                data.atomIndexToObject[atomIndex] = atomObj;
                data.atomToBondParent[atomObj] = bondParent.transform;
                AtomsManager.Instance.AddAtom(atomObj);

                SphereCollider sphere = atomObj.GetComponent<SphereCollider>();
                // The Contains check keeps a collider from being registered twice with the grab
                // component.
                if (sphere != null && grab != null && grab.colliders != null && !grab.colliders.Contains(sphere))
                    grab.colliders.Add(sphere);

                if (OutlineManager.Instance != null)
                    OutlineManager.Instance.OutlineInitialization(atomObj);

                // The frame stores positions relative to the molecule parent, not the converted
                // world position passed in at creation.
                firstFrame.Add(atomObj.transform.localPosition);
            }
            // 存首幀
            data.atomPositionsByKeysFrame[0f] = firstFrame;
            // 建立鍵結
            if (mol.Bonds != null && mol.Bonds.Count > 0)
            {
                Transform bondParentTransform = bondParent.transform;
                // Both lists are looked up by molecule index, so entries for this index must
                // already exist before a file with bond records is parsed.
                List<GameObject> bondTransformlist = FileIOReader.Instance.BondDistanceLists[index];
                List<BondEntry> bondConfigList = BondManager.Instance.bondConfigs[index].currentBondTypeList;

                for (int bi = 0; bi < mol.Bonds.Count; bi++)
                {
                    var bond = mol.Bonds[bi];

                    // Serials that don't map to a parsed atom drop the bond; the mapped 0-based
                    // position is then shifted to the 1-based atom number.
                    if (!mol.SerialToAtomIndex.TryGetValue(bond.SerialA, out int atomAIdx)) continue;
                    if (!mol.SerialToAtomIndex.TryGetValue(bond.SerialB, out int atomBIdx)) continue;

                    int atomIndexA = atomAIdx + 1;
                    int atomIndexB = atomBIdx + 1;

                    if (!data.atomIndexToObject.TryGetValue(atomIndexA, out GameObject startAtom)) continue;
                    if (!data.atomIndexToObject.TryGetValue(atomIndexB, out GameObject endAtom)) continue;

                    // Orders outside 1–3 are forced into range, for example 0 becomes a single
                    // bond and 5 a triple bond.
                    int bondOrder = Mathf.Clamp(bond.Order, 1, 3);

                    // 以 AtomID 組 pairKey（顯示一致）
                    var aiA = startAtom.GetComponent<AtomInfo>();
                    var aiB = endAtom.GetComponent<AtomInfo>();
                    if (aiA == null || aiB == null) continue;

                    int idA = aiA.AtomID;
                    int idB = aiB.AtomID;
                    // Sorting the IDs makes both directions share one key: atoms 48 and 12 give
                    // (12, 48) either way.
                    var pairKey = (idA < idB) ? (idA, idB) : (idB, idA);

                    // 清除舊資料
                    if (data.bondObjects.TryGetValue(pairKey, out var oldBonds))
                    {
                        foreach (var go in oldBonds)
                        {
                            if (go == null) continue;
                            BondPoolManager.Instance.ReturnBond(go);
                            bondTransformlist.Remove(go);
                            BondBuilder.GetBondTransforms(index).Remove(go);
                        }
                        data.bondObjects.Remove(pairKey);
                        data.RemoveBondType(pairKey);
                    }

                    // Bonds are placed from the atoms' local positions under the shared bond
                    // parent, scaled by the molecule's scale.
                    List<GameObject> bonds = BondBuilder.CreateBonds(
                        startAtom.transform.localPosition, endAtom.transform.localPosition,
                        bondOrder, startAtom, endAtom,
                        bondParentTransform, bondTransformlist, data.scale);

                    if (bonds != null)
                    {
                        for (int j = 0; j < bonds.Count; j++)
                        {
                            var go = bonds[j];
                            if (go == null) continue;
                            var bondVis = go.GetComponent<PairSelectionVisual>();
                            if (bondVis == null) bondVis = go.AddComponent<PairSelectionVisual>();
                            // The visual gets the atom numbers in file order, not the sorted order
                            // used for pairKey.
                            bondVis.SetupBond(index, atomIndexA, atomIndexB);
                            bondVis.SetSelected(false);
                        }
                    }

                    data.SetBondType(pairKey, bondOrder);

                    data.bondObjects[pairKey] = bonds;
                    // Every bond read from the file is marked as locked.
                    FileIOReader.Instance._explicitLockedPairs?.Add(pairKey);

                    // 更新/建立 UI 鍵結項目
                    string nA = startAtom.name, nB = endAtom.name;
                    // Names are ordered ordinally so the UI key is direction-independent, for
                    // example atoms named "O2" and "C1" give "C1-O2".
                    string displayPairKey = string.CompareOrdinal(nA, nB) < 0 ? $"{nA}-{nB}" : $"{nB}-{nA}";

                    // An existing UI row for the same name pair has its type updated; otherwise a
                    // row is appended with a 1-based running index.
                    var entry = System.Linq.Enumerable.FirstOrDefault(bondConfigList, e => e.bondPair == displayPairKey);
                    if (entry != null) entry.type = bondOrder;
                    else
                    {
                        bondConfigList.Add(new BondEntry
                        {
                            index = bondConfigList.Count + 1,
                            bondPair = displayPairKey,
                            type = bondOrder
                        });
                    }
                }

                // 先更新一次所有 PDB 鍵的視覺（之後才交給動態系統）
                FileIOReader.Instance.CalculateBondsSpatialPartitioning();
                // Partitioning is computed first, then a bond update is requested, and only after
                // that are the bonds grouped by pair.
                FileIOReader.Instance.RequestBondUpdate();
                BondGrouper.GroupBondsByPair(index);
            }
            else
            {
                // 沒有 CONECT 記錄：走自動由距離算鍵（現有 XYZ 的作法）
                FileIOReader.Instance.RebuildBondsByDistanceOnly();

                // 自動生成的鍵也要打標（讓管理量一致）
                if (data.bondObjects != null)
                {
                    foreach (var kv in data.bondObjects)
                    {
                        var pairKey = kv.Key;           // e.g., (12, 48)
                        var goList = kv.Value;
                        if (goList == null) continue;

                        for (int j = 0; j < goList.Count; j++)
                        {
                            var go = goList[j];
                            if (go == null) continue;

                            var vis = go.GetComponent<PairSelectionVisual>();
                            if (vis == null) vis = go.AddComponent<PairSelectionVisual>();
                            // The two halves of the pair key are passed directly as the bond's
                            // atom numbers.
                            vis.SetupBond(index, pairKey.Item1, pairKey.Item2);
                            vis.SetSelected(false);
                        }
                    }
                }
            }

            // The ribbon is built in both branches and parented under the molecule's atom parent.
            GenerateRibbon(molecule, mol);
            Debug.Log($"[PdbParser] Loaded PDB: atoms={mol.Atoms.Count}, bonds={(mol.Bonds?.Count ?? 0)}, file='{Path.GetFileName(filePath)}'");
            return true;
        }

        private void GenerateRibbon(GameObject parentNode, PdbFormatUnity.Molecule mol)
        {
            // Residues are keyed by chain and number, and each chain is its own ribbon, so chains
            // whose residue numbers overlap stay apart.
            Dictionary<char, List<ProteinResidue>> chains = new Dictionary<char, List<ProteinResidue>>();
            Dictionary<(char, int), ProteinResidue> residueMap = new Dictionary<(char, int), ProteinResidue>();

            // 1. 轉換資料結構
            foreach (var atom in mol.Atoms)
            {
                // Atoms whose residue number doesn't parse as an integer after trimming take no
                // part in the ribbon.
                if (int.TryParse(atom.ResNumString.Trim(), out int resNum))
                {
                    var resId = (atom.ChainId, resNum);
                    // The first atom seen for a (chain, number) pair creates the residue and
                    // appends it to its chain, so residue order within a chain follows the file.
                    if (!residueMap.ContainsKey(resId))
                    {
                        var res = new ProteinResidue
                        {
                            id = resNum,
                            name = atom.ResName,
                            atoms = new Dictionary<string, ProteinAtom>(),
                            secondaryStructure = ProteinResidue.SSType.Coil
                        };
                        residueMap[resId] = res;
                        if (!chains.TryGetValue(atom.ChainId, out var chainResidues))
                            chains[atom.ChainId] = chainResidues = new List<ProteinResidue>();
                        chainResidues.Add(res);
                    }

                    // Only CA and O positions are kept; a later atom with the same name in the
                    // same residue replaces the earlier one.
                    if (atom.AtomName == "CA" || atom.AtomName == "O")
                    {
                        // 從 PdbFormatUnity.Atom 取得座標
                        Vector3 worldPos = AtomsManager.Instance.ChemicalToUnity(atom.Position); 
                        
                        residueMap[resId].atoms[atom.AtomName] = new ProteinAtom
                        {
                            name = atom.AtomName,
                            position = worldPos,
                            bfactor = 1f // 固定一個預設值
                        };
                    }
                }
            }

            // 2. 注入二級結構資訊
            foreach (var ss in mol.SecondaryStructures)
            {
                // The range is inclusive; residues inside it that weren't found in the atoms are
                // skipped, and any type other than helix marks every residue in the range as
                // SheetStart.
                for (int i = ss.StartResidue; i <= ss.EndResidue; i++)
                {
                    if (residueMap.TryGetValue((ss.ChainId, i), out var res))
                    {
                        res.secondaryStructure = ss.Type == PdbFormatUnity.SecondaryStructureType.Helix 
                            ? ProteinResidue.SSType.Helix 
                            : ProteinResidue.SSType.SheetStart;
                    }
                }
            }

            // 3. 呼叫建構器生成網格
            foreach (var chainResidues in chains.Values)
            if (chainResidues.Count >= 3)
            {
                // Chains with fewer than three residues get no mesh.
                var intAtomMap = new Dictionary<ProteinResidue, List<int>>();
                var dummySel = new ProteinSelection();

                var meshData = ProteinRibbonBuilder.createChainMesh(-1, dummySel, chainResidues, ref intAtomMap, 1f, false, false, false);

                if (meshData != null)
                {
                    // Each chain gets its own child object, all named "Ribbon_Mesh", keeping local
                    // coordinates because worldPositionStays is false.
                    GameObject ribbonGO = new GameObject("Ribbon_Mesh");
                    ribbonGO.transform.SetParent(parentNode.transform, false);

                    MeshFilter mf = ribbonGO.AddComponent<MeshFilter>();
                    MeshRenderer mr = ribbonGO.AddComponent<MeshRenderer>();

                    // The 32-bit index format is set before vertices and triangles are assigned so
                    // chains with more than 65535 vertices can be stored.
                    Mesh mesh = new Mesh();
                    // 使用 32-bit 索引
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; 
                    mesh.vertices = meshData.vertices;
                    mesh.triangles = meshData.triangles;
                    mesh.colors32 = meshData.colors;
                    mesh.normals = meshData.normals;
                    mf.mesh = mesh;

                    // The material is loaded from a Resources path; when it isn't found, a new
                    // material using the named built-in shader is made instead.
                    Material mat = Resources.Load<Material>("Ribbon/RibbonMaterial");

                    if (mat != null) {
                        mr.material = mat;
                    } else {
                        Debug.LogWarning("[PdbParser] 找不到 Resources/RibbonMaterial，請確認材質球名稱與路徑！");
                        mr.material = new Material(Shader.Find("Particles/Standard Unlit"));
                    }
                }
            }
        }

    }
}
