/*
 * Parses one line of console text, runs it against the scene and reports results as chat lines
 * whose "[Done]" or "[Error]" prefix sets their colour. The checks run in a fixed order: empty
 * input, help, move, delete, bond, atom, then the symmetry form "<index> (x,y,z)". The first match
 * handles the line and returns. Atom edits go to AtomsManager and bonds go to BondManager. The
 * symmetry form rebuilds a load context from FileIOReader and reuses
 * CifParser.ProcessSymmetryOperation with the data a CIF load stored.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Playables;
using System.Globalization;

namespace JALNORIO.SOLTETO
{
    public class CommandBlock : MonoBehaviour
    {
        [SerializeField] 
        public ChatMessageDataSource messageDataSource;

        public static CommandBlock Instance { get; private set; }
        private void Awake()
        {
            // A second instance destroys its own object, so the first stays the only Instance
            // across scene loads.
            if (Instance!= null)
            { 
                Destroy(gameObject);
                return; 
            }
            Instance= this;
            DontDestroyOnLoad(gameObject);
        }

        public void ParseAndExecuteCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                messageDataSource.AddMessage("[Error] Empty command.");
                return;
            }

            // Only the bare word matches, in any letter case. "help me" falls through every other
            // check and ends as an invalid command.
            if (command.Equals("help", System.StringComparison.OrdinalIgnoreCase))
            {
                messageDataSource.AddMessage("=== Commands ===\r\n" +
                                "                                n<SymmetryOperation>\r\n" +
                                "                                atom <Elem> <x> <y> <z>\r\n" +
                                "                                move <AtomId> (x,y,z)\r\n" +
                                "                                move <AtomId> (x,y,z) <duration>\r\n" +
                                "                                delete <AtomId>\r\n" +
                                "                                bond <AtomA_ID>-<AtomB_ID>, <type>   (type: 1 / 1.5 / 2 / 3)\r\n" +
                                "                                rec start / rec stop");
                return;
            }


            // Only the move, delete and bond checks use the trimmed text. The atom and symmetry
            // patterns match the original line and rely on their own leading and trailing
            // whitespace allowance.
            string raw = command.Trim();

            // This branch owns any line beginning "move ". A malformed move reports a move error
            // instead of falling through to the later checks.
            if (raw.StartsWith("move ", System.StringComparison.OrdinalIgnoreCase))
            {
                // MOVE: move <id> (x,y,z) [seconds]
                var mMove = System.Text.RegularExpressions.Regex.Match(
                    raw,
                    @"^\s*move\s+(?<id>\d+)\s*\(\s*(?<vec>[^\)]+)\s*\)\s*(?<sec>[0-9]*\.?[0-9]+(?:[Ee][+-]?\d+)?)?\s*$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase
                );
                // Example: "move 12 (1, 2, 3) 0.5" gives id 12, vec "1, 2, 3" and sec 0.5; without
                // a trailing number, sec is absent. A negative duration such as -1 leaves the "-"
                // unmatched, so the whole line fails here.
                if (!mMove.Success)
                {
                    messageDataSource.AddMessage("[Error] move: format must be 'move <AtomId> (x,y,z)' or 'move <AtomId> (x,y,z) seconds'.");
                    return;
                }

                int atomId;
                // The digits-only group can still exceed int range, and TryParse rejects that
                // here.
                if (!int.TryParse(mMove.Groups["id"].Value, out atomId))
                {
                    messageDataSource.AddMessage("[Error] move: invalid AtomId.");
                    return;
                }

                Vector3 target;
                if (!TryParseVector3Invariant(mMove.Groups["vec"].Value, out target))
                {
                    messageDataSource.AddMessage("[Error] move: invalid target vector, expected like (1.2,3.4,5.6).");
                    return;
                }

                // The 0.0001 s floor keeps the duration positive, so "0" becomes 0.0001 s rather
                // than 0.
                float duration = 2.0f; // default 2s
                if (mMove.Groups["sec"].Success &&
                    float.TryParse(mMove.Groups["sec"].Value,
                                   System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture,
                                   out var parsedSec))
                {
                    duration = Mathf.Max(0.0001f, parsedSec);
                }

                // The target goes to MoveAtomSmoothLocal unchanged, and a false return is reported
                // as an unknown ID.
                bool moved = AtomsManager.Instance.MoveAtomSmoothLocal(atomId, target, duration);
                if (moved)
                    messageDataSource.AddMessage($"[Done] move id={atomId} → local{target} in {duration:0.###}s");
                else
                    messageDataSource.AddMessage($"[Error] move: AtomID={atomId} not found.");
                return;
            }
 

            // Accepts "del" or "delete" followed by one integer ID, in any case, such as "DEL 7".
            // Any extra text after the ID makes the match fail, and the later checks then run.
            var mDel = System.Text.RegularExpressions.Regex.Match(
                raw,
                @"^\s*(?:del|delete)\s+(?<id>\d+)\s*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
            );
            if (mDel.Success)
            {
                int delId;
                if (!int.TryParse(mDel.Groups["id"].Value, out delId))
                {
                    messageDataSource.AddMessage("[Error] delete: invalid AtomId.");
                    return;
                }

                if (AtomsManager.Instance.DeleteAtomById(delId))
                    messageDataSource.AddMessage($"[Done] Deleted AtomID={delId}.");
                else
                    messageDataSource.AddMessage($"[Error] delete: AtomID={delId} not found.");
                return;
            }

            // bond bond <idx1>-<idx2>, type
            var mBond = System.Text.RegularExpressions.Regex.Match(
                raw,
                @"^\s*bond\s+(?<payload>.+)$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
            );
            // The pattern only requires "bond", whitespace and some text. Checking the "<A>-<B>,
            // <type>" layout and the bond type is left entirely to BondManager.
            if (mBond.Success)
            {
                if (BondManager.Instance == null)
                {
                    messageDataSource.AddMessage("[Error] bond: BondManager.Instance is null.");
                    return;
                }
                string payload = mBond.Groups["payload"].Value.Trim();
                string msg;
                BondManager.Instance.AddBondFromCommand(payload, out msg);     // 直接吃整段字串
                messageDataSource.AddMessage(msg);  // [Done] / [Error] 走這條，會自動捲到底
                return;
            }

            // The element is one or two letters, and each coordinate allows a sign, a leading dot
            // and an exponent. For example, "atom C -.5 1e1 2" places carbon at (-0.5, 10, 2) in
            // Unity space, not chemical space.
            var match = System.Text.RegularExpressions.Regex.Match(
                command,
                @"^\s*atom\s+(?<elem>[A-Za-z]{1,2})\s+(?<x>[-+]?\d*\.?\d+(?:[Ee][-+]?\d+)?)\s+(?<y>[-+]?\d*\.?\d+(?:[Ee][-+]?\d+)?)\s+(?<z>[-+]?\d*\.?\d+(?:[Ee][-+]?\d+)?)\s*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
            );
            if (match.Success)
            {
                string elem = match.Groups["elem"].Value.Trim();
                float ax, ay, az;
                if (!float.TryParse(match.Groups["x"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out ax) ||
                    !float.TryParse(match.Groups["y"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out ay) ||
                    !float.TryParse(match.Groups["z"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out az))
                {
                    messageDataSource.AddMessage("[Error] atom: invalid numbers.");
                    return;
                }

                GameObject created = AtomsManager.Instance.CreateAtomAPI(
                    elem,
                    new Vector3(ax, ay, az),
                    null,
                    AtomsManager.PositionSpace.Unity
                );

                if (created == null)
                {
                    messageDataSource.AddMessage(
                        $"[Error] atom: create '{elem}' at ({ax},{ay},{az}) failed. Check prefab/element."
                    );
                    return;
                }

                messageDataSource.AddMessage(
                    $"[Done] Created {elem} at ({ax},{ay},{az}). GO='{created.name}'"
                );
                return;
            }

            // Example: "2 (1,0,0)" applies stored operation 2 again, with the copy shifted one
            // cell along a. ProcessSymmetryOperation converts the offset from fractional to
            // chemical space.
            var mat = System.Text.RegularExpressions.Regex.Match(
                command,
                @"^\s*(\d+)\s*\(\s*([-+]?\d*\.?\d+(?:[Ee][-+]?\d+)?)\s*,\s*([-+]?\d*\.?\d+(?:[Ee][-+]?\d+)?)\s*,\s*([-+]?\d*\.?\d+(?:[Ee][-+]?\d+)?)\s*\)\s*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
            );
            if (mat.Success)
            {
                int matIndex = int.Parse(mat.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                float vecX = float.Parse(mat.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                float vecY = float.Parse(mat.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
                float vecZ = float.Parse(mat.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture);
                FileIOReader fileIO = FileIOReader.Instance;
                // Indices run from 0 to Count-1, so with 4 stored operations, index 4 reports not
                // found. An empty list fails every index.
                if (fileIO.SymOpMatrixs == null || fileIO.SymOpMatrixs.Count <= matIndex)
                {
                    messageDataSource.AddMessage($"[Error] Symmetry matrix {matIndex} not found. Load a CIF file first.");
                    return;
                }

                Matrix4x4 symOp = fileIO.SymOpMatrixs[matIndex];
                Matrix4x4 unitVectors = fileIO.UnitVectors;
                List<FileIOReader.RawAtomData> atoms = fileIO.AtomsData;

                // Grab the active molecule context
                int molIndex = fileIO.ActiveMoleculeIndex;
                var ctx = new MoleculeLoadContext(
                    molIndex,
                    fileIO.MoleculeConfigs,
                    fileIO.MoleculeDatas,
                    fileIO.BondsLengthDataSO,
                    fileIO.ChemicalElementsData,
                    fileIO.XRGrabInteractables[molIndex],
                    fileIO.MoleculeRoots[molIndex],
                    fileIO.BondsRoots[molIndex]
                );

                List<Vector3> translations = new List<Vector3>
                {
                    new Vector3(vecX, vecY, vecZ)
                };

                CifParser parser = new CifParser();
                // Sites already in the molecule's dedupe record are skipped, so running the same
                // command a second time adds nothing new.
                parser.ProcessSymmetryOperation(symOp, unitVectors, atoms, ctx, translations);

                // Collider rotation is adjusted here, as Parse does after its own operations.
                fileIO.RequestBondUpdate();
                fileIO.AdjustColliderRotation(fileIO.MoleculeColliders[molIndex], fileIO.MoleculeRoots[molIndex], fileIO.MoleculeConfigs[molIndex].molecules);

                messageDataSource.AddMessage($"[Done] Applied symmetry matrix {matIndex} with offset ({vecX}, {vecY}, {vecZ})");
            }
            else
            {
                messageDataSource.AddMessage("[Error] Invalid command. Type 'help'.");
            }
        }
        
        /// <summary>
        /// Splits on commas and drops empty parts, so exactly three numbers are needed. "1.2, 3.4,
        /// 5.6" parses, since whitespace around each part is allowed; "1,2" fails; and "1,,2,3"
        /// still yields (1,2,3). Invariant culture makes '.' the decimal separator.
        /// </summary>
        private bool TryParseVector3Invariant(string csv, out Vector3 value)
        {
            value = Vector3.zero;
            if (string.IsNullOrWhiteSpace(csv)) return false;
            var parts = csv.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3) return false;

            bool okX = float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x);
            bool okY = float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y);
            bool okZ = float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var z);
            if (!(okX && okY && okZ)) return false;

            value = new Vector3(x, y, z);
            return true;
        }
    }
} // namespace JALNORIO.SOLTETO end
