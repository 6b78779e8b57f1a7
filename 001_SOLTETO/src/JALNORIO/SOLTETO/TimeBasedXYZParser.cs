using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// Reads the time-based coordinate format and, for TagBasedXyzLoader, the atom and bond lines
    /// of the tagged format. Every frame's positions and the file's bonds are recorded on the
    /// active molecule's data, the atoms of the start frame are spawned, and the reaction slider
    /// moves them along the frames. Bonds are only recorded here; BondResolutionCoordinator draws
    /// them.
    /// </summary>
    /// <remarks>
    /// Time-based layout: <c>:STARTPOSITION</c> opens the atom block of time 0 and
    /// <c>:TIME t</c> the atom block of time t (seconds); atom lines are <c>id El x y z</c> in
    /// chemical axes. <c>:ATOM</c> opens an atom block at the current time, <c>:BOND</c> a block
    /// of <c>a b type</c> lines that is the bond set from that time on, and <c>:BOND SPECIAL</c>
    /// a block of <c>a b t0 type0 t1 [type1 t2 …]</c> lines, one special timeline each. Any
    /// other tag, such as <c>:END</c>, closes the block.
    /// </remarks>
    public class TimeBasedXYZParser : MonoBehaviour
    {
        public static TimeBasedXYZParser Instance { get; private set; }

        private enum BlockState { None, Atom, Bond }

        /// <summary>
        /// Chemical positions by atom ID, per time tag, as read.
        /// </summary>
        private readonly Dictionary<float, Dictionary<int, Vector3>> _framesByTime = new Dictionary<float, Dictionary<int, Vector3>>();
        /// <summary>
        /// Element of each atom ID, from its first line.
        /// </summary>
        private readonly Dictionary<int, string> _elementsById = new Dictionary<int, string>();
        /// <summary>
        /// Set once a :STARTPOSITION or :TIME tag is read; bonds then go to bondsByTime instead of
        /// being locked as the file's fixed bonds.
        /// </summary>
        private bool _timeBased;
        private bool _specialBondBlock;

        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        /// <summary>
        /// Clears the parser state and the active molecule's time data, chirality and mirror
        /// anchors, so a new file inherits nothing from the previous one.
        /// </summary>
        public void ResetData()
        {
            _framesByTime.Clear();
            _elementsById.Clear();
            _timeBased = false;
            _specialBondBlock = false;

            var fio = FileIOReader.Instance;
            var data = fio.MoleculeDatas[fio.ActiveMoleculeIndex];
            data.chiralCarbons?.Clear();
            data.atomPositionsByKeysFrame?.Clear();
            data.sortedKeysFrame?.Clear();
            data.bondsByTime?.Clear();
            data.specialBondTimelines?.Clear();
            data.localFrames?.Clear();
            data.orbitalLines?.Clear();
            data.excludedAtomIndices?.Clear();
            data.mirrorImageOverlappingAtoms?.Clear();
            // The map still points at the pooled atoms of the previous file, and
            // FileIOReader.EnsureAtomIndexMapBuilt rebuilds it only when it is empty.
            data.atomIndexToObject?.Clear();
        }

        /// <summary>
        /// Parses a whole time-based file into the active molecule. Tags ignore case; lines before
        /// the first tag are skipped.
        /// </summary>
        public void ParseXYZFileFromPath(string path)
        {
            ResetData();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogError($"[TimeBasedXYZParser] File not found: {path}");
                return;
            }

            var fio = FileIOReader.Instance;
            var data = fio.MoleculeDatas[fio.ActiveMoleculeIndex];
            float timeTag = 0f;
            BlockState state = BlockState.None;
            List<(int A, int B, float renderDelay)> bondCache = null;

            foreach (string raw in File.ReadLines(path))
            {
                string line = (raw ?? "").Trim();
                if (line.Length == 0)
                    continue;

                if (line.StartsWith(":STARTPOSITION", StringComparison.OrdinalIgnoreCase))
                {
                    _timeBased = true;
                    timeTag = 0f;
                    HandleAtomHeader(timeTag, data);
                    state = BlockState.Atom;
                    continue;
                }

                if (line.StartsWith(":TIME", StringComparison.OrdinalIgnoreCase))
                {
                    _timeBased = true;
                    if (!float.TryParse(line.Substring(5).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float t))
                    {
                        Debug.LogWarning($"[TimeBasedXYZParser] Bad time tag, block skipped: {line}");
                        state = BlockState.None;
                        continue;
                    }
                    timeTag = t;
                    HandleAtomHeader(timeTag, data);
                    state = BlockState.Atom;
                    continue;
                }

                if (line.StartsWith(":ATOM", StringComparison.OrdinalIgnoreCase))
                {
                    HandleAtomHeader(timeTag, data);
                    state = BlockState.Atom;
                    continue;
                }

                if (line.StartsWith(":BOND", StringComparison.OrdinalIgnoreCase))
                {
                    HandleBondHeader(line, timeTag, data);
                    state = BlockState.Bond;
                    continue;
                }

                if (line.StartsWith(":"))
                {
                    state = BlockState.None;
                    continue;
                }

                switch (state)
                {
                    case BlockState.Atom:
                        HandleAtomLine(line, timeTag, data);
                        break;
                    case BlockState.Bond:
                        HandleBondLine(line, timeTag, data, ref bondCache);
                        break;
                }
            }

            FinalizeParse(data);
        }

        /// <summary>
        /// Opens the frame of timeTag; a time given twice adds to the same frame.
        /// </summary>
        public void HandleAtomHeader(float timeTag, MoleculeData data)
        {
            if (!_framesByTime.ContainsKey(timeTag))
                _framesByTime[timeTag] = new Dictionary<int, Vector3>();
        }

        /// <summary>
        /// A header containing SPECIAL opens a block of special bond timelines; any other opens a
        /// block of plain bonds.
        /// </summary>
        public void HandleBondHeader(string headerLine, float timeTag, MoleculeData data)
        {
            _specialBondBlock = headerLine.IndexOf("SPECIAL", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Reads <c>id El x y z</c> (chemical axes) into the frame of timeTag. Bad lines are logged
        /// and skipped.
        /// </summary>
        public void HandleAtomLine(string line, float timeTag, MoleculeData data)
        {
            string[] tok = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (tok.Length < 5 ||
                !int.TryParse(tok[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) ||
                !float.TryParse(tok[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(tok[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ||
                !float.TryParse(tok[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                Debug.LogWarning($"[TimeBasedXYZParser] Bad atom line: '{line}'");
                return;
            }

            HandleAtomHeader(timeTag, data);
            _framesByTime[timeTag][id] = new Vector3(x, y, z);

            if (!_elementsById.ContainsKey(id))
                _elementsById[id] = tok[1];
        }

        /// <summary>
        /// Records one bond line. Plain lines <c>a b type</c> of a tagged file become the file's
        /// fixed bonds (locked pairs with their order); in a time-based file they join the bond set
        /// of timeTag. bondCache lists each plain bond with the time it is drawn from, and a pair
        /// given twice at one time keeps its first order. Special lines
        /// <c>a b t0 type0 t1 [type1 t2 …]</c> become one SpecialBondEntry (absolute times).
        /// </summary>
        public void HandleBondLine(string line, float timeTag, MoleculeData data, ref List<(int A, int B, float renderDelay)> bondCache)
        {
            string[] tok = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (tok.Length < 3 ||
                !int.TryParse(tok[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int a) ||
                !int.TryParse(tok[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int b))
            {
                Debug.LogWarning($"[TimeBasedXYZParser] Bad bond line: '{line}'");
                return;
            }
            var pair = a <= b ? (a, b) : (b, a);

            if (_specialBondBlock)
            {
                // Times sit at even positions after the pair and types between them, so the line
                // ends on a time: t0 type0 t1 gives one segment.
                if (tok.Length < 5 || tok.Length % 2 == 0)
                {
                    Debug.LogWarning($"[TimeBasedXYZParser] Special bond line needs 'a b t0 type0 t1 …': '{line}'");
                    return;
                }
                var entry = new SpecialBondEntry { atomA = pair.Item1, atomB = pair.Item2 };
                for (int k = 2; k < tok.Length; k++)
                {
                    if (!float.TryParse(tok[k], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                    {
                        Debug.LogWarning($"[TimeBasedXYZParser] Bad special bond line: '{line}'");
                        return;
                    }
                    if (k % 2 == 0) entry.timePoints.Add(v);
                    else entry.bondTypes.Add(v);
                }
                data.specialBondTimelines.Add(entry);
                return;
            }

            if (!float.TryParse(tok[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float type))
            {
                Debug.LogWarning($"[TimeBasedXYZParser] Bad bond line: '{line}'");
                return;
            }

            bondCache ??= new List<(int A, int B, float renderDelay)>();
            if (bondCache.Contains((pair.Item1, pair.Item2, timeTag)))
            {
                Debug.LogWarning($"[TimeBasedXYZParser] Bond {pair.Item1}-{pair.Item2} given twice at t={timeTag}; the first is kept.");
                return;
            }
            bondCache.Add((pair.Item1, pair.Item2, timeTag));

            if (_timeBased)
            {
                if (!data.bondsByTime.TryGetValue(timeTag, out var bonds))
                {
                    bonds = new List<(int, int, float)>();
                    data.bondsByTime[timeTag] = bonds;
                }
                bonds.Add((pair.Item1, pair.Item2, type));
            }
            else
            {
                FileIOReader.Instance._explicitLockedPairs.Add(pair);
                data.SetBondType(pair, type);
            }
        }

        /// <summary>
        /// Stores every frame as Unity-local positions by atom ID (index ID−1) under its time, in
        /// ascending key order, and spawns the atoms of the start frame into the active slot. A
        /// later frame that omits an atom keeps its position from the frame before; atoms missing
        /// from the start frame are not spawned.
        /// </summary>
        public void FinalizeParse(MoleculeData data)
        {
            if (_framesByTime.Count == 0 || _framesByTime.Values.All(f => f.Count == 0))
            {
                Debug.LogWarning("[TimeBasedXYZParser] No atoms found.");
                return;
            }

            var keys = _framesByTime.Keys.Where(k => _framesByTime[k].Count > 0).ToList();
            keys.Sort();
            // Key 0 must exist (FileIOReader.LableAtoms reads it); a file whose frames all start
            // later rests at its earliest frame from 0.
            if (!keys.Contains(0f))
            {
                _framesByTime[0f] = _framesByTime[keys[0]];
                keys.Add(0f);
                keys.Sort();
            }

            var ids = _framesByTime[keys[0]].Keys.ToList();
            ids.Sort();

            data.atomPositionsByKeysFrame.Clear();
            data.sortedKeysFrame.Clear();
            List<Vector3> previous = null;
            foreach (float key in keys)
            {
                var frame = _framesByTime[key];
                var positions = new List<Vector3>(ids.Count);
                for (int i = 0; i < ids.Count; i++)
                {
                    positions.Add(frame.TryGetValue(ids[i], out Vector3 chem)
                        ? AtomsManager.Instance.ChemicalToUnity(chem)
                        : previous[i]);
                }
                data.atomPositionsByKeysFrame[key] = positions;
                data.sortedKeysFrame.Add(key);
                previous = positions;
            }

            // ---- Spawn the atoms, as BabelXyzSingleFrameLoader does ----
            var fio = FileIOReader.Instance;
            int slot = fio.ActiveMoleculeIndex;
            Transform atomParent = fio.MoleculeRoots[slot].transform;
            Transform bondParent = fio.BondsRoots[slot].transform;
            var grab = fio.XRGrabInteractables[slot];
            var startPositions = data.atomPositionsByKeysFrame[keys[0]];

            data.atomIndexToObject.Clear();
            data.atomToBondParent.Clear();

            for (int i = 0; i < ids.Count; i++)
            {
                int atomId = ids[i];
                string element = _elementsById[atomId];

                GameObject atomObject = AtomPoolManager.Instance.GetAtom(
                    element, startPositions[i], Quaternion.identity, slot, atomId, atomParent);
                if (atomObject == null)
                {
                    Debug.LogWarning($"[TimeBasedXYZParser] Failed to create atom {atomId} ({element}).");
                    continue;
                }

                atomObject.layer = LayerMask.NameToLayer("AtomSelectable");

                // Name, label and info take the 0-based index, so the atom is named El{atomId}.
                AtomsManager.Instance.SetAtomNameAndLabel(atomObject, element, atomId - 1);
                AtomsManager.Instance.SetAtomInfo(atomObject, element, atomId - 1);

                var atomInfo = atomObject.GetComponent<AtomInfo>();
                if (atomInfo != null)
                {
                    atomInfo.AtomID = atomId;
                    atomInfo.Element = element;
                }

                data.atomIndexToObject[atomId] = atomObject;
                data.atomToBondParent[atomObject] = bondParent;

                AtomsManager.Instance.AddAtom(atomObject);

                var col = atomObject.GetComponent<SphereCollider>();
                if (col != null && grab != null && grab.colliders != null)
                    grab.colliders.Add(col);

                OutlineManager.Instance.OutlineInitialization(atomObject);
            }
        }

        /// <summary>
        /// Moves the active molecule's atoms to the positions at slider value 0..1, mapped from the
        /// first key time to the last, and applies the bond set of that time.
        /// </summary>
        public void UpdateAtoms(float value)
        {
            var fio = FileIOReader.Instance;
            var data = fio.MoleculeDatas[fio.ActiveMoleculeIndex];
            var keys = data.sortedKeysFrame;
            if (keys == null || keys.Count == 0)
                return;

            float time = Mathf.Lerp(keys[0], keys[keys.Count - 1], value);
            // Only atoms that every frame holds are moved.
            int frameCount = data.atomPositionsByKeysFrame[keys[0]].Count;
            foreach (var kv in data.atomIndexToObject)
            {
                if (kv.Value == null || kv.Key < 1 || kv.Key > frameCount)
                    continue;
                kv.Value.transform.localPosition = fio.GetAtomPositionAt(data, kv.Key, time);
            }

            fio.ApplyBondPriorityAtTime(time);
            fio.RequestBondUpdate();
            // As after a load: new cylinders go into their BGroup_a-b, emptied groups back to the pool.
            BondGrouper.GroupBondsByPair(fio.ActiveMoleculeIndex);
        }
    }
}
