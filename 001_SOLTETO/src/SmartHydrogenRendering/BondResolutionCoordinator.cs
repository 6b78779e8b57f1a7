using System.Collections.Generic;
using System.Linq;
using System.Text;
using JALNORIO.SOLTETO;
using UnityEngine;

namespace SmartHydrogenRendering
{
    /// <summary>
    /// Decides which bonds the active molecule shows and draws them. Parsers only record bonds;
    /// this class resolves them in the order explicit (file-stated) pairs > special bond timelines
    /// > bondsByTime > persistent rules > distance, and keeps bondObjects, bondTypes, the bond
    /// distance list and BondManager's list in step with the cylinders it draws.
    /// </summary>
    public class BondResolutionCoordinator : MonoBehaviour
    {
        /// <summary>
        /// A bond is inferred only up to 1.1 × the tabulated single-bond length, the same cutoff
        /// as FileIOReader.BondOrderCheckByDistance.
        /// </summary>
        private const float SINGLE_BOND_TOLERANCE = 1.1f;

        /// <summary>
        /// One set per molecule slot, so loading the second molecule does not unlock the file
        /// bonds of the first.
        /// </summary>
        private readonly HashSet<(int, int)>[] _explicitLockedPairsBySlot = { new HashSet<(int, int)>(), new HashSet<(int, int)>() };

        /// <summary>
        /// Pairs (smaller atom ID first) whose bond the file states, for the active slot. Their
        /// orders are the ones recorded in MoleculeData.bondTypes; no distance pass overrides them.
        /// </summary>
        public HashSet<(int, int)> _explicitLockedPairs => _explicitLockedPairsBySlot[ActiveSlot];

        /// <summary>
        /// Rules for the active molecule; each holds from startTime and is released persistCount
        /// key frames later.
        /// </summary>
        public List<FileIOReader.PersistentBondRule> persistentBondRules = new List<FileIOReader.PersistentBondRule>();

        private readonly Dictionary<string, int> _atomicNumberBySymbol = new Dictionary<string, int>();

        private static int ActiveSlot => FileIOReader.Instance.ActiveMoleculeIndex;

        /// <summary>
        /// Bond order of a 1-based pair at time t, from the same priority chain as
        /// ApplyBondPriorityAtTime; the distance fallback uses the key-frame positions at t.
        /// 1.5 is aromatic, 0 no bond.
        /// </summary>
        public float GetBondTypeOrInferAt_Public(MoleculeData data, int a, int b, float t)
        {
            int slot = System.Array.IndexOf(FileIOReader.Instance.MoleculeDatas, data);
            if (slot < 0) slot = ActiveSlot;
            return ResolvePairAt(slot, data, Normalize(a, b), t, true, out _);
        }

        /// <summary>
        /// Replaces the active molecule's bonds with the set valid at time t. Cylinders whose pair
        /// keeps the same order stay; the rest go back to the pool.
        /// </summary>
        public void ApplyBondPriorityAtTime(float t)
        {
            ResolveAndDraw(ActiveSlot, true, t);
        }

        /// <summary>
        /// Returns every bond of the active molecule to the pool and bonds it again from the atom
        /// distances, keeping the file-stated pairs.
        /// </summary>
        public void RebuildBondsByDistanceOnly()
        {
            int slot = ActiveSlot;
            DiscardBonds(slot, FileIOReader.Instance.MoleculeDatas[slot].bondObjects.Keys.ToList());
            ResolveAndDraw(slot, false, 0f);
        }

        /// <summary>
        /// Distance bonding over a grid of cells one cutoff wide, so only atoms in neighbouring
        /// cells are compared. File-stated pairs keep their orders, and unchanged bonds keep their
        /// cylinders, so it can run after every batch of spawned atoms.
        /// </summary>
        public void CalculateBondsSpatialPartitioning_Public()
        {
            ResolveAndDraw(ActiveSlot, false, 0f);
        }

        public void LogBondTimelineForPair(int a, int b, bool ignoreSpecialTime)
        {
            int slot = ActiveSlot;
            var data = FileIOReader.Instance.MoleculeDatas[slot];
            var pair = Normalize(a, b);

            var sb = new StringBuilder();
            sb.AppendLine($"[BondResolutionCoordinator] Bond timeline {pair.Item1}-{pair.Item2}, molecule {slot + 1}{(ignoreSpecialTime ? " (special timelines ignored)" : "")}");
            if (!ignoreSpecialTime && data.specialBondTimelines != null)
            {
                foreach (var entry in data.specialBondTimelines)
                {
                    if (Normalize(entry.atomA, entry.atomB) == pair)
                        sb.AppendLine($"  special: times [{string.Join(", ", entry.timePoints)}] types [{string.Join(", ", entry.bondTypes)}]");
                }
            }

            var keys = data.sortedKeysFrame;
            if (keys == null || keys.Count == 0)
            {
                float order = ResolvePairAt(slot, data, pair, 0f, !ignoreSpecialTime, out string source);
                sb.AppendLine($"  no key frames: type {order} ({source})");
            }
            else
            {
                foreach (float t in keys)
                {
                    float order = ResolvePairAt(slot, data, pair, t, !ignoreSpecialTime, out string source);
                    sb.AppendLine($"  t={t:0.###}: type {order} ({source})");
                }
            }
            Debug.Log(sb.ToString());
        }

        public void LogDistanceAtKeysForPair(int a, int b)
        {
            int slot = ActiveSlot;
            var data = FileIOReader.Instance.MoleculeDatas[slot];
            GameObject atomA = FindAtom(slot, data, a);
            GameObject atomB = FindAtom(slot, data, b);
            if (atomA == null || atomB == null)
            {
                Debug.LogWarning($"[BondResolutionCoordinator] Atom {a} or {b} not found.");
                return;
            }
            int zA = AtomicNumberOf(atomA);
            int zB = AtomicNumberOf(atomB);

            var sb = new StringBuilder();
            sb.AppendLine($"[BondResolutionCoordinator] Distance {a}-{b}, molecule {slot + 1}");
            var keys = data.sortedKeysFrame;
            if (keys == null || keys.Count == 0 || !HasFramePositions(data, a) || !HasFramePositions(data, b))
            {
                float d = Vector3.Distance(atomA.transform.localPosition, atomB.transform.localPosition);
                sb.AppendLine($"  current: {d:0.###} Å, inferred type {InferOrder(zA, zB, d)}");
            }
            else
            {
                foreach (float t in keys)
                {
                    var frame = data.atomPositionsByKeysFrame[t];
                    float d = Vector3.Distance(frame[a - 1], frame[b - 1]);
                    sb.AppendLine($"  t={t:0.###}: {d:0.###} Å, inferred type {InferOrder(zA, zB, d)}");
                }
            }
            Debug.Log(sb.ToString());
        }

        // ─────────────────────────────────────────────────────────
        // 解析：每個來源只決定更高優先來源尚未決定的鍵對；
        // 階數 <= 0 代表「無鍵」，同樣會擋住較低的來源。
        // ─────────────────────────────────────────────────────────
        private void ResolveAndDraw(int slot, bool useTimelines, float t)
        {
            var data = FileIOReader.Instance.MoleculeDatas[slot];
            var atoms = CollectAtoms(slot);
            var decided = DecidePairs(slot, data, t, useTimelines, true, null);
            AddDistanceBonds(atoms, decided);
            ApplyBondSet(slot, data, atoms, decided, _explicitLockedPairsBySlot[slot]);
        }

        /// <summary>
        /// The pairs that the explicit set and, with useTimelines, the special timelines (when
        /// useSpecial), bondsByTime and persistent rules decide at time t, each by the first source
        /// in that order that names it. sources, when given, receives each pair's source.
        /// </summary>
        private Dictionary<(int, int), float> DecidePairs(int slot, MoleculeData data, float t, bool useTimelines, bool useSpecial, Dictionary<(int, int), string> sources)
        {
            var decided = new Dictionary<(int, int), float>();
            void Decide((int, int) pair, float order, string source)
            {
                if (decided.ContainsKey(pair)) return;
                decided[pair] = order;
                if (sources != null) sources[pair] = source;
            }

            foreach (var pair in _explicitLockedPairsBySlot[slot])
                Decide(pair, data.TryGetBondType(pair, out float stated) ? stated : 1f, "explicit");
            if (!useTimelines) return decided;

            if (useSpecial && data.specialBondTimelines != null)
            {
                foreach (var entry in data.specialBondTimelines)
                {
                    if (TryGetSegmentType(entry, t, out float order))
                        Decide(Normalize(entry.atomA, entry.atomB), order, "special timeline");
                }
            }

            var timed = GetBondsByTimeAt(data, t);
            if (timed != null)
            {
                foreach (var (a, b, order) in timed)
                    Decide(Normalize(a, b), order, "bondsByTime");
            }

            foreach (var rule in persistentBondRules)
            {
                if (IsRuleActiveAt(rule, data, t))
                    Decide(Normalize(rule.atomA, rule.atomB), rule.bondType, "persistent rule");
            }
            return decided;
        }

        private float ResolvePairAt(int slot, MoleculeData data, (int, int) pair, float t, bool useSpecial, out string source)
        {
            var sources = new Dictionary<(int, int), string>();
            if (DecidePairs(slot, data, t, true, useSpecial, sources).TryGetValue(pair, out float decidedOrder))
            {
                source = sources[pair];
                return decidedOrder;
            }

            source = "distance";
            GameObject atomA = FindAtom(slot, data, pair.Item1);
            GameObject atomB = FindAtom(slot, data, pair.Item2);
            if (atomA == null || atomB == null) return 0f;
            Vector3 posA = HasFramePositions(data, pair.Item1) ? FileIOReader.Instance.GetAtomPositionAt(data, pair.Item1, t) : atomA.transform.localPosition;
            Vector3 posB = HasFramePositions(data, pair.Item2) ? FileIOReader.Instance.GetAtomPositionAt(data, pair.Item2, t) : atomB.transform.localPosition;
            return InferOrder(AtomicNumberOf(atomA), AtomicNumberOf(atomB), Vector3.Distance(posA, posB));
        }

        /// <summary>
        /// Segment i runs from timePoints[i] to timePoints[i+1] with bondTypes[i]; as in
        /// SpecialBondEntry's preview, a single type spans the whole range. A switch time belongs
        /// to the segment it starts, and the last segment includes its end.
        /// </summary>
        private static bool TryGetSegmentType(SpecialBondEntry entry, float t, out float type)
        {
            type = 0f;
            var points = entry.timePoints;
            var types = entry.bondTypes;
            if (points == null || points.Count < 2 || types == null || types.Count == 0)
                return false;

            if (types.Count == 1)
            {
                if (t < points[0] || t > points[points.Count - 1]) return false;
                type = types[0];
                return true;
            }

            int segCount = Mathf.Min(points.Count - 1, types.Count);
            for (int i = 0; i < segCount; i++)
            {
                bool isLast = i == segCount - 1;
                if (t >= points[i] && (t < points[i + 1] || (isLast && t <= points[i + 1])))
                {
                    type = types[i];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The bonds listed at the latest key time not after t; they hold until the next key time
        /// that lists bonds. Null before the first one.
        /// </summary>
        private static List<(int, int, float)> GetBondsByTimeAt(MoleculeData data, float t)
        {
            if (data.bondsByTime == null) return null;

            List<(int, int, float)> latest = null;
            float latestKey = float.NegativeInfinity;
            foreach (var kv in data.bondsByTime)
            {
                if ((kv.Key <= t || Mathf.Approximately(kv.Key, t)) && kv.Key >= latestKey)
                {
                    latestKey = kv.Key;
                    latest = kv.Value;
                }
            }
            return latest;
        }

        /// <summary>
        /// Active from startTime until persistCount key frames after the first key at or after
        /// startTime; past the last key it holds to the end.
        /// </summary>
        private static bool IsRuleActiveAt(FileIOReader.PersistentBondRule rule, MoleculeData data, float t)
        {
            if (t < rule.startTime) return false;

            var keys = data.sortedKeysFrame;
            if (keys == null || keys.Count == 0) return true;

            int startIndex = keys.FindIndex(k => k >= rule.startTime);
            if (startIndex < 0) return true;

            int endIndex = startIndex + Mathf.Max(0, rule.persistCount);
            return endIndex >= keys.Count || t <= keys[endIndex];
        }

        // ─────────────────────────────────────────────────────────
        // 距離判鍵（空間網格）
        // ─────────────────────────────────────────────────────────
        private void AddDistanceBonds(Dictionary<int, GameObject> atoms, Dictionary<(int, int), float> decided)
        {
            // The cell is as wide as the longest cutoff in the table, so any bonded partner lies
            // in the same or a neighbouring cell.
            float cellSize = 0f;
            foreach (var lengths in FileIOReader.Instance.BondsLengthDataSO.bondLengths.Values)
                cellSize = Mathf.Max(cellSize, lengths.single_bond_len * SINGLE_BOND_TOLERANCE);
            if (cellSize <= 0f || atoms.Count < 2) return;

            var ids = new List<int>(atoms.Keys);
            ids.Sort();
            var positions = new Vector3[ids.Count];
            var atomicNumbers = new int[ids.Count];
            var cells = new (int, int, int)[ids.Count];
            var grid = new Dictionary<(int, int, int), List<int>>();

            for (int i = 0; i < ids.Count; i++)
            {
                GameObject atom = atoms[ids[i]];
                // Local positions under the atom root are in Å; the Unity/chemical axis swap does
                // not change distances.
                positions[i] = atom.transform.localPosition;
                atomicNumbers[i] = AtomicNumberOf(atom);
                cells[i] = (Mathf.FloorToInt(positions[i].x / cellSize), Mathf.FloorToInt(positions[i].y / cellSize), Mathf.FloorToInt(positions[i].z / cellSize));

                if (!grid.TryGetValue(cells[i], out var members))
                {
                    members = new List<int>();
                    grid[cells[i]] = members;
                }
                members.Add(i);
            }

            for (int i = 0; i < ids.Count; i++)
            {
                var (cx, cy, cz) = cells[i];
                for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (!grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var members)) continue;

                    foreach (int j in members)
                    {
                        // ids is sorted, so j > i also puts the smaller atom ID first in the key.
                        if (j <= i) continue;
                        var pair = (ids[i], ids[j]);
                        if (decided.ContainsKey(pair)) continue;

                        float order = InferOrder(atomicNumbers[i], atomicNumbers[j], Vector3.Distance(positions[i], positions[j]));
                        if (order > 0f) decided[pair] = order;
                    }
                }
            }
        }

        /// <summary>
        /// Order from the table's lengths (single, aromatic, double, triple; 0.00 = none). Bands
        /// split halfway between neighbouring lengths, as FileIOReader.BondOrderCheckByDistance
        /// does, and the single band ends at 1.1 × its length. A pair missing from the table or
        /// an unknown element gives 0.
        /// </summary>
        private float InferOrder(int atomicNumberA, int atomicNumberB, float distance)
        {
            var key = atomicNumberA < atomicNumberB ? (atomicNumberA, atomicNumberB) : (atomicNumberB, atomicNumberA);
            if (!FileIOReader.Instance.BondsLengthDataSO.bondLengths.TryGetValue(key, out var lengths))
                return 0f;

            // Shortest first: higher orders have shorter bonds.
            var bands = new List<(float order, float length)>(4);
            if (lengths.triple_bond_len > 0f) bands.Add((3f, lengths.triple_bond_len));
            if (lengths.double_bond_len > 0f) bands.Add((2f, lengths.double_bond_len));
            if (lengths.aromatic_bond_len > 0f) bands.Add((1.5f, lengths.aromatic_bond_len));
            bands.Add((1f, lengths.single_bond_len));

            for (int i = 0; i < bands.Count; i++)
            {
                float limit = (i + 1 < bands.Count)
                    ? 0.5f * (bands[i].length + bands[i + 1].length)
                    : bands[i].length * SINGLE_BOND_TOLERANCE;
                if (distance < limit) return bands[i].order;
            }
            return 0f;
        }

        private int AtomicNumberOf(GameObject atom)
        {
            var info = atom.GetComponent<AtomInfo>();
            if (info == null || string.IsNullOrEmpty(info.Element)) return -1;
            if (_atomicNumberBySymbol.TryGetValue(info.Element, out int z)) return z;

            var elements = AtomsManager.Instance._chemicalElementsData;
            if (elements == null || !elements.TryGetBySymbol(info.Element, out var element)) return -1;
            _atomicNumberBySymbol[info.Element] = element.AtomicNumber;
            return element.AtomicNumber;
        }

        // ─────────────────────────────────────────────────────────
        // 繪製：只重建階數改變或消失的鍵，並同步各份紀錄
        // ─────────────────────────────────────────────────────────
        private void ApplyBondSet(int slot, MoleculeData data, Dictionary<int, GameObject> atoms, Dictionary<(int, int), float> decided, HashSet<(int, int)> locked)
        {
            Transform bondsRoot = FileIOReader.Instance.BondsRoots[slot].transform;

            var stale = new List<(int, int)>();
            foreach (var kv in data.bondObjects)
            {
                if (!decided.TryGetValue(kv.Key, out float order) || order <= 0f
                    || !atoms.ContainsKey(kv.Key.Item1) || !atoms.ContainsKey(kv.Key.Item2)
                    || !IsDrawnAs(kv.Key, kv.Value, order, bondsRoot))
                    stale.Add(kv.Key);
            }
            DiscardBonds(slot, stale);

            var bondTypes = new Dictionary<(int, int), float>();
            foreach (var kv in decided)
            {
                if (kv.Value <= 0f) continue;
                if (!atoms.TryGetValue(kv.Key.Item1, out var atomA) || !atoms.TryGetValue(kv.Key.Item2, out var atomB)) continue;

                if (!data.bondObjects.ContainsKey(kv.Key))
                    data.bondObjects[kv.Key] = DrawBond(slot, data, kv.Key, kv.Value, atomA, atomB);
                bondTypes[kv.Key] = kv.Value;
            }
            // A file-stated order stays recorded even when it draws nothing, as it is the only
            // copy of what the file said.
            foreach (var pair in locked)
                bondTypes[pair] = decided[pair];
            data.ReplaceAllBondTypes(bondTypes, false);

            // Same display key as PdbParser and DistanceTool: atom names in ordinal order.
            var entries = BondManager.Instance.bondConfigs[slot].currentBondTypeList;
            entries.Clear();
            foreach (var pair in data.bondObjects.Keys.OrderBy(p => p.Item1).ThenBy(p => p.Item2))
            {
                string nA = atoms[pair.Item1].name, nB = atoms[pair.Item2].name;
                string displayPairKey = string.CompareOrdinal(nA, nB) < 0 ? $"{nA}-{nB}" : $"{nB}-{nA}";
                entries.Add(new BondEntry { index = entries.Count + 1, bondPair = displayPairKey, type = bondTypes[pair] });
            }
        }

        private List<GameObject> DrawBond(int slot, MoleculeData data, (int, int) pair, float order, GameObject atomA, GameObject atomB)
        {
            var fio = FileIOReader.Instance;
            // As in BondManager, bonds hang under the parent mapped for atom A, else the bond root.
            Transform parent = data.atomToBondParent.TryGetValue(atomA, out var mapped) && mapped != null ? mapped : fio.BondsRoots[slot].transform;

            List<GameObject> cylinders = BondBuilder.CreateBonds(
                atomA.transform.localPosition, atomB.transform.localPosition,
                order, atomA, atomB,
                parent, fio.BondDistanceLists[slot], data.scale);

            // While hydrogens are hidden, new bonds to them stay hidden too (UIUpdater.ApplyHideHydrogen).
            bool hide = fio.HideHydrogenEnabled && (IsHydrogen(atomA) || IsHydrogen(atomB));
            foreach (var cylinder in cylinders)
            {
                var visual = cylinder.GetComponent<PairSelectionVisual>();
                if (visual == null) visual = cylinder.AddComponent<PairSelectionVisual>();
                visual.SetupBond(slot, pair.Item1, pair.Item2);
                visual.SetSelected(false);
                if (hide) cylinder.SetActive(false);
            }
            return cylinders;
        }

        /// <summary>
        /// Returns the pairs' cylinders to the pool and drops them from bondObjects, the bond
        /// distance list and BondBuilder's map. A cylinder that is no longer under the bond root or
        /// now serves another pair was already pooled by another path and is left alone, so it is
        /// never queued twice.
        /// </summary>
        private void DiscardBonds(int slot, List<(int, int)> pairs)
        {
            var fio = FileIOReader.Instance;
            var data = fio.MoleculeDatas[slot];
            Transform bondsRoot = fio.BondsRoots[slot].transform;
            var bondList = fio.BondDistanceLists[slot];
            var bondTransforms = BondBuilder.GetBondTransforms(slot);

            foreach (var pair in pairs)
            {
                if (data.bondObjects.TryGetValue(pair, out var cylinders) && cylinders != null)
                {
                    foreach (var cylinder in cylinders)
                    {
                        if (!BelongsTo(cylinder, pair, bondsRoot)) continue;
                        bondList.Remove(cylinder);
                        bondTransforms.Remove(cylinder);
                        BondPoolManager.Instance.ReturnBond(cylinder);
                    }
                }
                data.bondObjects.Remove(pair);
            }
        }

        private static bool IsDrawnAs((int, int) pair, List<GameObject> cylinders, float order, Transform bondsRoot)
        {
            if (cylinders == null || cylinders.Count == 0) return false;
            foreach (var cylinder in cylinders)
            {
                if (!BelongsTo(cylinder, pair, bondsRoot)) return false;
                if (!Mathf.Approximately(cylinder.GetComponent<BondMetadata>().bondOrder, order)) return false;
            }
            return true;
        }

        private static bool BelongsTo(GameObject cylinder, (int, int) pair, Transform bondsRoot)
        {
            if (cylinder == null || !cylinder.transform.IsChildOf(bondsRoot)) return false;
            var bm = cylinder.GetComponent<BondMetadata>();
            return bm != null && bm.startAtomInfo != null && bm.endAtomInfo != null
                && Normalize(bm.startAtomInfo.AtomID, bm.endAtomInfo.AtomID) == pair;
        }

        // ─────────────────────────────────────────────────────────
        // 原子查詢
        // ─────────────────────────────────────────────────────────

        /// <summary>
        /// Atoms by AtomID from the slot's atom root, hidden ones included. The root is read rather
        /// than atomIndexToObject, which CifParser leaves empty while it spawns.
        /// </summary>
        private static Dictionary<int, GameObject> CollectAtoms(int slot)
        {
            var atoms = new Dictionary<int, GameObject>();
            foreach (Transform child in FileIOReader.Instance.MoleculeConfigs[slot].atomsParentRoots.transform)
            {
                var info = child.GetComponent<AtomInfo>();
                // As in FileIOReader.EnsureAtomIndexMapBuilt, a duplicate ID keeps the first child.
                if (info != null && !atoms.ContainsKey(info.AtomID))
                    atoms.Add(info.AtomID, child.gameObject);
            }
            return atoms;
        }

        private static GameObject FindAtom(int slot, MoleculeData data, int atomId)
        {
            if (data.atomIndexToObject != null && data.atomIndexToObject.TryGetValue(atomId, out var atom) && atom != null)
                return atom;
            return CollectAtoms(slot).TryGetValue(atomId, out atom) ? atom : null;
        }

        /// <summary>
        /// True when every key frame holds a position for the atom, so
        /// FileIOReader.GetAtomPositionAt can interpolate it at any time.
        /// </summary>
        private static bool HasFramePositions(MoleculeData data, int atomId)
        {
            var keys = data.sortedKeysFrame;
            if (atomId < 1 || keys == null || keys.Count == 0 || data.atomPositionsByKeysFrame == null) return false;
            foreach (float key in keys)
            {
                if (!data.atomPositionsByKeysFrame.TryGetValue(key, out var frame) || frame == null || frame.Count < atomId)
                    return false;
            }
            return true;
        }

        private static bool IsHydrogen(GameObject atom)
        {
            var info = atom.GetComponent<AtomInfo>();
            return info != null && info.Element == "H";
        }

        private static (int, int) Normalize(int a, int b) => a <= b ? (a, b) : (b, a);
    }
}
