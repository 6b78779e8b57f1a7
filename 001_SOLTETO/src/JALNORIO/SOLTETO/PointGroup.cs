/*
 * Classifies a set of atoms into a Schoenflies point group and builds a table of its symmetry
 * operations as 4×4 matrices grouped into labelled classes. Setup stores the atom positions
 * shifted by their mean position, and IdentifyPointGroupSymbol then works only on that stored
 * list. It tests for a linear molecule, then generates candidate axes from atom directions and
 * same-element atom pairs. Each candidate is checked for a mirror plane, for the highest rotation
 * order from 8 down to 2 and for the highest improper order from 8 down to 3. The resulting counts
 * drive a decision tree whose chosen symbol selects a builder, and the builder expands the
 * detected axes into matrices through AddClass before the result is stored in SymmetryClassTable
 * under that symbol.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// Instances carry state between calls: Setup fills the centered atom list, and an
    /// identification call overwrites the axis and plane counters and adds or replaces one entry of
    /// SymmetryClassTable, so Setup must run before identification.
    /// </summary>
    public class PointGroup
    {
        /// <summary>
        /// The declaration order matters: BuildSymmetryClasses picks families with range
        /// comparisons over C2v..C8v, C2h..C8h, S4..S8, D2..D8, D2d..D8d and D2h..D8h, so inserting
        /// or moving a member inside those runs changes which family a symbol falls into.
        /// </summary>
        public enum Symbol
        {
            C1, Cs, Ci, C2, C3, C4, C5, C6, C7, C8, D2, D3, D4, D5, D6, D7, D8, C2v, C3v, C4v, C5v, C6v, C7v, C8v, C2h, C3h,
            C4h, C5h, C6h, C7h, C8h, D2d, D3d, D4d, D5d, D6d, D7d, D8d, D2h, D3h, D4h, D5h, D6h, D7h, D8h, S4, S6, S8, T, Th,
            Td, O, Oh, Cinfv, Dinfh, I, Ih, K, Kh, Unknown
        }

        /// <summary>
        /// One symmetry operation as stored in a class list; the elements of one list share Name,
        /// Type and Order and differ in Axis and Matrix.
        /// </summary>
        public struct SymmetryElement
        {
            public int Order;
            /// <summary>
            /// One of the strings the builders pass: Identity, Rotation, Mirror, Inversion or
            /// ImproperRotation.
            /// </summary>
            public string Type; 
            /// <summary>
            /// Class label with rich-text sub and sup tags, the same string that keys the class in
            /// its dictionary.
            /// </summary>
            public string Name; 
            /// <summary>
            /// Rotation or improper axis, or the plane normal for mirrors; identity and inversion
            /// entries carry Vector3.zero.
            /// </summary>
            public Vector3 Axis;
            /// <summary>
            /// Operation on centered coordinates; only the upper 3×3 block is set and the
            /// translation stays zero.
            /// </summary>
            public Matrix4x4 Matrix;
        }


        /// <summary>
        /// Mean of the input positions with every atom weighted equally; no atom masses enter it.
        /// </summary>
        private Vector3 _centerOfMass;
        /// <summary>
        /// Number of distinct mirror-plane normals found by the last identification that reached
        /// the axis scan.
        /// </summary>
        private int _planesCount;
        /// <summary>
        /// Set to 1 when every atom has a same-element partner at its negated position, otherwise
        /// 0.
        /// </summary>
        private int _inversionCentersCount;
        /// <summary>
        /// Results keyed by symbol, each mapping a class label to its operations. Entries persist
        /// across identifications; a later run that returns the same symbol replaces its entry and
        /// other symbols stay.
        /// </summary>
        public Dictionary<Symbol, Dictionary<string, List<SymmetryElement>>> SymmetryClassTable = new();

        public Vector3 CenterOfMass => _centerOfMass;
        
        // 用於存儲置中分子內容的結構
        private struct AtomInfoStruct {
            public string Element;
            public Vector3 Position;
        }
        /// <summary>
        /// Positions relative to _centerOfMass; every symmetry test and candidate axis works in
        /// this frame, so all operations act about the origin.
        /// </summary>
        private List<AtomInfoStruct> _centeredAtoms = new();

        // 各階旋轉軸與不當旋轉軸的數量（以階數為索引）
        private int[] _normalAxesCounts = new int[9];   // C2, C3, C4, ..., C8
        /// <summary>
        /// Both arrays are indexed by the order itself, so slots 0 and 1 stay zero, and slot 2 of
        /// the improper array is assigned but stays zero because the improper scan stops at order
        /// 3.
        /// </summary>
        private int[] _improperAxesCounts = new int[9]; // S3, S4, ..., S8


        public PointGroup()
        {

        }

        /// <summary>
        /// Euclid's algorithm by repeated remainder: Gcd(4, 6) steps (4, 6) → (6, 4) → (4, 2) → (2,
        /// 0) and returns 2, and Gcd(k, 0) returns k.
        /// </summary>
        private static int Gcd(int a, int b)
        {
            while (b != 0)
            {
                int t = b;
                b = a % b;
                a = t;
            }
            return a;
        }

        /// <summary>
        /// Rich-text label for C_n^k; k = 1 drops the superscript, and any other k, including the
        /// negative ones passed by BuildCnSection and BuildSnSection, is printed as given.
        /// </summary>
        private static string CLabel(int n, int k = 1)
        {
            if (k == 1) return $"C<sub>{n}</sub>";
            return $"C<sub>{n}</sub><sup>{k}</sup>";
        }

        /// <summary>
        /// Same format as CLabel for the S symbol.
        /// </summary>
        private static string SLabel(int n, int k = 1)
        {
            if (k == 1) return $"S<sub>{n}</sub>";
            return $"S<sub>{n}</sub><sup>{k}</sup>";
        }

        /// <summary>
        /// Reduces C_n^k to lowest terms and returns the label with the reduced order. For k = 2, n
        /// = 6, d = 2 gives C3 with order 3; for k = 3, n = 6, d = 3 gives nRed = 2 and kRed = 1,
        /// so the C2 branch returns order 2.
        /// </summary>
        private (string, int) ReduceRotationLabel(int k, int n)
        {
            int d = Gcd(k, n);
            int nRed = n / d;
            int kRed = k / d;

            if (kRed * 2 == nRed) return ("C<sub>2</sub>", 2);
            return (CLabel(nRed, kRed), nRed);
        }

        /// <summary>
        /// Label for the pair S(k·360/n) and S((n−k)·360/n) used in Dnh. An even reduced exponent
        /// is replaced by nRed − kRed, which is then odd, and the order doubles when nRed is odd.
        /// For k = 2, n = 5: kRed = 2 is even, kS = 3, label S5^3, order 10; for k = 1, n = 3: S3,
        /// order 6.
        /// </summary>
        private (string, int) ReducePairedImproperLabel(int k, int n)
        {
            int d = Gcd(k, n);
            int nRed = n / d;
            int kRed = k / d;
            int kS = (kRed % 2 == 1) ? kRed : (nRed - kRed);
            string label = SLabel(nRed, kS);
            nRed = (nRed % 2 == 0) ? nRed : 2 * nRed;
            return (label, nRed);
        }

        /// <summary>
        /// Label for one σh·C_n^k operation in Cnh. An even reduced exponent gets nRed added, which
        /// keeps it odd, and the order doubles for odd nRed. For k = 2, n = 3: kS = 5, label S3^5,
        /// order 6; for k = 4, n = 6: d = 2, nRed = 3, kRed = 2, kS = 5, label S3^5, order 6.
        /// </summary>
        private (string, int) ReduceUnpairedImproperLabel(int k, int n)
        {
            int d = Gcd(k, n);
            int nRed = n / d;
            int kRed = k / d;
            int kS = (kRed % 2 == 1) ? kRed : (kRed + nRed);

            // A reduced S2 with exponent 1 is returned as inversion with order 1.
            if (nRed == 2 && kS == 1) return ("i", 1);

            string label = SLabel(nRed, kS);
            nRed = (nRed % 2 == 0) ? nRed : 2 * nRed;
            return (label, nRed);
        }


        /// <summary>
        /// Clears the previous atoms first, so a null or empty input leaves no atoms and a later
        /// identification returns Unknown; in that case _centerOfMass keeps its earlier value.
        /// </summary>
        public void Setup(MoleculeData data)
        {
            _centeredAtoms.Clear();
            if (data == null || data.MoleculeParsedAtomList.Count == 0) return;

            // 先置中
            _centerOfMass = Vector3.zero;
            foreach (var atom in data.MoleculeParsedAtomList)
            {
                _centerOfMass += atom.Position;
            }
            // Example: atoms at (0,0,0) and (2,0,0) give a center of (1,0,0) and centered
            // positions (−1,0,0) and (1,0,0).
            _centerOfMass /= data.MoleculeParsedAtomList.Count;
            foreach (var atom in data.MoleculeParsedAtomList)
            {
                _centeredAtoms.Add(new AtomInfoStruct
                {
                    Element = atom.element,
                    Position = atom.Position - _centerOfMass
                });
            }
        }

        /// <summary>
        /// Returns the detected symbol and stores its class table as a side effect. tolerance
        /// serves both as the position-match distance in every symmetry test and as the dot-product
        /// slack for the perpendicular and parallel checks in the builders.
        /// </summary>
        public Symbol IdentifyPointGroupSymbol(double tolerance = 0.05)
        {
            if (_centeredAtoms.Count == 0) return Symbol.Unknown;
            // A lone atom is reported as full spherical symmetry without any axis search.
            if (_centeredAtoms.Count == 1) return Symbol.Kh;
            float tol = (float)tolerance;

            // ==========================================
            // 直線分子判定
            // ==========================================
            if (IsLinearMolecule(tol, out Vector3 lineAxis))
            {
                // Linear case: inversion decides Dinfh versus Cinfv, and the table is built from
                // the line direction alone, which skips the axis scan and leaves the counters from
                // any earlier run untouched.
                Symbol line = CheckInversionCenter(tol) ? Symbol.Dinfh : Symbol.Cinfv;
                Dictionary<string, List<SymmetryElement>> lineClasses = BuildLinearFamilySection(line, lineAxis);
                SymmetryClassTable[line] = lineClasses;
                return line;
            }

            // The counters are reset here because the arrays are reused across calls; the linear
            // return above happens before this reset.
            _planesCount = 0;
            _inversionCentersCount = CheckInversionCenter(tol) ? 1 : 0;
            System.Array.Clear(_normalAxesCounts, 0, _normalAxesCounts.Length);
            System.Array.Clear(_improperAxesCounts, 0, _improperAxesCounts.Length);

            // Candidates are not deduplicated here, so one direction may be tested many times;
            // near-duplicates merge only when results are added through AddUniqueToList.
            List<Vector3> _listOfCandidateAxes = GenerateCandidateAxes();

            // ==========================================
            // Brute Force (掃描全部軸)
            // ==========================================

            List<Vector3> listOfMirrorAxes = new List<Vector3>();
            List<List<Vector3>> listOfRotationAxes = new List<List<Vector3>>();
            List<List<Vector3>> listOfImproperAxes = new List<List<Vector3>>();

            // Slots are indexed by order 0..8 to match _normalAxesCounts; slots 0 and 1 remain
            // empty.
            for (int i = 0; i < 9; i++)
            {
                listOfRotationAxes.Add(new List<Vector3>());
                listOfImproperAxes.Add(new List<Vector3>());
            }

            foreach (Vector3 candidateAxis in _listOfCandidateAxes)
            {
                // Every candidate is tested as a plane normal, independent of its rotation result.
                if (CheckMirrorPlane(candidateAxis, tol))
                {
                    Vector3 axis = candidateAxis;
                    axis.Normalize();
                    AddUniqueToList(listOfMirrorAxes, axis);
                }

                // Orders are tried from high to low and the first success breaks, so an axis is
                // listed under its highest order only: a C4 axis is not also listed as C2, and a
                // C6 axis not as C3 or C2. Later steps rely on this; the D test counts
                // perpendicular C2 axes in slot 2, and O and Oh keep C4-derived C2 apart from the
                // C2' list.
                for (int i = 8; i >= 2; i--)
                {
                    if (CheckRotationAxis(candidateAxis, 360f / i, tol))
                    {
                        AddUniqueToList(listOfRotationAxes[i], candidateAxis.normalized);
                        break;
                    }
                }

                // 檢查不當旋轉軸 (Improper Axis)
                for (int j = 8; j >= 3; j--)
                {
                    if (CheckImproperAxis(candidateAxis, 360f / j, tol))
                    {
                        AddUniqueToList(listOfImproperAxes[j], candidateAxis.normalized);
                        break;
                    }
                }
            }

            // The counts equal list sizes after near-parallel directions were merged.
            _planesCount = listOfMirrorAxes.Count;
            for (int k = 2; k <= 8; k++)
            {
                _normalAxesCounts[k] = listOfRotationAxes[k].Count;
                _improperAxesCounts[k] = listOfImproperAxes[k].Count;
            }

            // ==========================================
            // 決策樹 (返回標準 Schoenflies Symbol)
            // ==========================================

            // 決定 nMax
            int nMax = 0;
            int nMax2 = 0;
            bool isLinear = true;
            // nMax is the highest proper order and nMax2 the highest improper order found, 0 if
            // none; isLinear stays true only when neither kind was found.
            for (int i = 8; i >= 2; i--) {
                if (_normalAxesCounts[i] > 0 && nMax == 0) { nMax = i; isLinear = false; }
                if (_improperAxesCounts[i] > 0 && nMax2 == 0) { nMax2 = i; isLinear = false; }
            }

            // 二十面體群判定 (I, Ih)
            if (_normalAxesCounts[5] >= 2)
            {
                Symbol icosahedralSymbol = (_inversionCentersCount > 0 || _planesCount > 0) ? Symbol.Ih : Symbol.I;
                Dictionary<string, List<SymmetryElement>> icosahedralClasses = BuildIcosahedralFamilySection(icosahedralSymbol, listOfRotationAxes, listOfMirrorAxes);
                SymmetryClassTable[icosahedralSymbol] = icosahedralClasses;
                return icosahedralSymbol;
            }

            // 立方體群判定 (T, Th, Td, O, Oh)
            if (_normalAxesCounts[3] >= 2)
            {
                Symbol cub = IdentifyCubicGroup();
                Dictionary<string, List<SymmetryElement>> cubicClasses = BuildCubicFamilySection(cub, listOfRotationAxes, listOfMirrorAxes, tol);
                SymmetryClassTable[cub] = cubicClasses;
                return cub;
            }

            // 有主軸及多個 C2 → Dn 類
            if (_normalAxesCounts[2] > 1 && nMax != 0)
            {
                
                // Passes when slot 2 holds at least nMax axes; for nMax = 2 the outer count > 1
                // already satisfies that part. When it fails, control falls through to the checks
                // below.
                if ((nMax == 2 && _normalAxesCounts[2] >= 3) || (_normalAxesCounts[2] >= nMax))
                {
                    Symbol sym;
                    // The plane count picks the subtype: at least nMax + 1 planes gives Dnh,
                    // exactly nMax gives Dnd, fewer gives Dn. For D3h, three σv plus σh make 4 =
                    // nMax + 1, while D3d has 3 = nMax.
                    if (_planesCount >= nMax + 1)
                    {
                        switch (nMax)
                        {
                            case 8: sym = Symbol.D8h; break;
                            case 7: sym = Symbol.D7h; break;
                            case 6: sym = Symbol.D6h; break;
                            case 5: sym = Symbol.D5h; break;
                            case 4: sym = Symbol.D4h; break;
                            case 3: sym = Symbol.D3h; break;
                            default: sym = Symbol.D2h; break;
                        }
                    }
                    else
                    {
                        if (_planesCount == nMax)
                        {
                            switch (nMax)
                            {
                                case 8: sym = Symbol.D8d; break;
                                case 7: sym = Symbol.D7d; break;
                                case 6: sym = Symbol.D6d; break;
                                case 5: sym = Symbol.D5d; break;
                                case 4: sym = Symbol.D4d; break;
                                case 3: sym = Symbol.D3d; break;
                                default: sym = Symbol.D2d; break;
                            }
                        }
                        else
                        {
                            switch (nMax)
                            {
                                case 8: sym = Symbol.D8; break;
                                case 7: sym = Symbol.D7; break;
                                case 6: sym = Symbol.D6; break;
                                case 5: sym = Symbol.D5; break;
                                case 4: sym = Symbol.D4; break;
                                case 3: sym = Symbol.D3; break;
                                default: sym = Symbol.D2; break;
                            }
                        }
                    }
                    // The principal axis is the first axis found of the highest order; D2d's
                    // three C2 axes are not equal, its principal one is the S4 axis.
                    Vector3 principalAxis = sym == Symbol.D2d ? listOfImproperAxes[4][0] : listOfRotationAxes[nMax][0];
                    SymmetryClassTable[sym] = BuildSymmetryClasses(sym, nMax, principalAxis.normalized, listOfMirrorAxes, listOfRotationAxes, tol);
                    return sym;
                }
            }

            // 無任何旋轉軸與不當旋轉軸 → Ci, Cs 或 C1
            if (isLinear) 
            {
                // With no axis of order 2 to 8 found, inversion gives Ci, else any plane gives Cs,
                // else C1; these small tables are built inline rather than through
                // BuildSymmetryClasses.
                if (_inversionCentersCount > 0)
                {
                    Dictionary<string, List<SymmetryElement>> inv = new Dictionary<string, List<SymmetryElement>>();
                    AddClass(inv, "E", 1, "Identity", Vector3.zero, new List<Matrix4x4> { Matrix4x4.identity });
                    // An improper 180° turn about any axis is the inversion: rotating 180° about y
                    // gives diag(−1, 1, −1), and the y mirror then flips y, giving diag(−1, −1,
                    // −1).
                    AddClass(inv, "i", 1, "Inversion", Vector3.zero, new List<Matrix4x4> { BuildImproperRotationMatrix(180f, Vector3.up) });
                    LogSymmetryClasses(Symbol.Ci, inv);
                    SymmetryClassTable[Symbol.Ci] = inv;
                    return Symbol.Ci;
                }
                else if (_planesCount > 0)
                {
                    // The first plane normal found becomes the axis of the single mirror element.
                    Vector3 sigmaAxis = listOfMirrorAxes[0];
                    Dictionary<string, List<SymmetryElement>> sigma = new Dictionary<string, List<SymmetryElement>>();
                    AddClass(sigma, "E", 1, "Identity", Vector3.zero, new List<Matrix4x4> { Matrix4x4.identity });
                    AddClass(sigma, "σ<sub>h</sub>", 1, "Mirror", sigmaAxis, new List<Matrix4x4> { BuildMirrorMatrix(sigmaAxis) });
                    LogSymmetryClasses(Symbol.Cs, sigma);
                    SymmetryClassTable[Symbol.Cs] = sigma;
                    return Symbol.Cs;
                }
                Dictionary<string, List<SymmetryElement>> c1 = new Dictionary<string, List<SymmetryElement>>();
                AddClass(c1, "E", 1, "Identity", Vector3.zero, new List<Matrix4x4> { Matrix4x4.identity });
                LogSymmetryClasses(Symbol.C1, c1);
                SymmetryClassTable[Symbol.C1] = c1;
                return Symbol.C1;
            }

            // 僅一個鏡射面，且有反演中心或不當旋轉軸 → Cnh
            if (_planesCount == 1)
            {
                // A single plane counts as σh only when inversion or an improper axis accompanies
                // it; otherwise the single-plane case moves on to the Cnv test. In the switch,
                // orders 3 to 8 map to their Cnh symbol and any other value to C2h.
                if (_inversionCentersCount > 0 || nMax2 > 0)
                {
                   Symbol sym;
                   switch (nMax)
                   {
                        case 8: sym = Symbol.C8h; break;
                        case 7: sym = Symbol.C7h; break;
                        case 6: sym = Symbol.C6h; break;
                        case 5: sym = Symbol.C5h; break;
                        case 4: sym = Symbol.C4h; break;
                        case 3: sym = Symbol.C3h; break;
                        default: sym = Symbol.C2h; break;
                   }
                   SymmetryClassTable[sym] = BuildSymmetryClasses(sym, nMax, listOfRotationAxes[nMax][0].normalized, listOfMirrorAxes, listOfRotationAxes, tol);
                   return sym;
                }
                
            }

            // 鏡射面數 >= 主軸階數 → Cnv
            if (_planesCount >= nMax)
            {
                Symbol sym;
                switch (nMax)
                {
                    case 8: sym = Symbol.C8v; break;
                    case 7: sym = Symbol.C7v; break;
                    case 6: sym = Symbol.C6v; break;
                    case 5: sym = Symbol.C5v; break;
                    case 4: sym = Symbol.C4v; break;
                    case 3: sym = Symbol.C3v; break;
                    default: sym = Symbol.C2v; break;
                }
                SymmetryClassTable[sym] = BuildSymmetryClasses(sym, nMax, listOfRotationAxes[nMax][0].normalized, listOfMirrorAxes, listOfRotationAxes, tol);
                return sym;
            }

            // 有不當旋轉軸 → Sn 群
            if (nMax2 > 0)
            {
                Symbol sym;
                // Only S4, S6 and S8 come back as Sn symbols; the other improper orders the scan
                // can find (3, 5, 7) map to Ci.
                switch (nMax2)
                {
                    case 8: sym = Symbol.S8; break;
                    case 6: sym = Symbol.S6; break;
                    case 4: sym = Symbol.S4; break;
                    default: sym = Symbol.Ci; break;
                }
                SymmetryClassTable[sym] = BuildSymmetryClasses(sym, nMax2, listOfImproperAxes[nMax2][0].normalized, listOfMirrorAxes, listOfRotationAxes, tol);
                return sym;
            }



            // 僅有高階旋轉軸
            {
                // Final case: a proper axis with neither enough planes nor an improper axis gives
                // Cn for its highest order; values outside 3..8 map to C2.
                Symbol sym;
                switch (nMax)
                {
                    case 8: sym = Symbol.C8; break;
                    case 7: sym = Symbol.C7; break;
                    case 6: sym = Symbol.C6; break;
                    case 5: sym = Symbol.C5; break;
                    case 4: sym = Symbol.C4; break;
                    case 3: sym = Symbol.C3; break;
                    default: sym = Symbol.C2; break;
                }
                SymmetryClassTable[sym] = BuildSymmetryClasses(sym, nMax, listOfRotationAxes[nMax][0].normalized, listOfMirrorAxes, listOfRotationAxes, tol);
                return sym;
            }
        }

        /// <summary>
        /// Single-axis form; the one axis is shared by every matrix through the Count == 1 rule of
        /// the list overload.
        /// </summary>
        private void AddClass(Dictionary<string, List<SymmetryElement>> classes, string name, int order, string type, Vector3 axis, List<Matrix4x4> matrices)
        {
            AddClass(classes, name, order, type, new List<Vector3> { axis }, matrices);
        }

        /// <summary>
        /// Builds one class with an element per matrix, so the matrices decide the element count.
        /// Axes pair up by index when the counts match, a single axis is shared, a null or empty
        /// list gives zero axes, and any other count is reused cyclically through i % axes.Count.
        /// </summary>
        private void AddClass(Dictionary<string, List<SymmetryElement>> classes, string name, int order, string type, List<Vector3> axes, List<Matrix4x4> matrices)
        {
            List<SymmetryElement> list = new List<SymmetryElement>();
            for (int i = 0; i < matrices.Count; i++)
            {
                Vector3 elementAxis;
                if (axes == null || axes.Count == 0)
                {
                    elementAxis = Vector3.zero;
                }
                else if (axes.Count == matrices.Count)
                {
                    elementAxis = axes[i];
                }
                else if (axes.Count == 1)
                {
                    elementAxis = axes[0];
                }
                else
                {
                    elementAxis = axes[i % axes.Count];
                }

                list.Add(new SymmetryElement
                {
                    Order = order,
                    Type = type,
                    Name = name,
                    Axis = elementAxis,
                    Matrix = matrices[i]
                });
            }
            // Assignment, not Add: a second class with the same label replaces the first instead
            // of throwing, so labels must differ within one table.
            classes[name] = list;
        }

        /// <summary>
        /// Dispatches the families built from one principal axis plus generated copies (Cn, Cnv,
        /// Cnh, Sn and the three D families); cubic, icosahedral, linear and the smallest groups
        /// have their own builders. A symbol outside every range, such as Ci returned by the Sn
        /// switch, goes to BuildCnSection.
        /// </summary>
        private Dictionary<string, List<SymmetryElement>> BuildSymmetryClasses(Symbol pg, int n, Vector3 principal, List<Vector3> listOfMirrorAxes, List<List<Vector3>> listOfRotationAxes, float tol = 0.05f)
        {
            Dictionary<string, List<SymmetryElement>> classes = new Dictionary<string, List<SymmetryElement>>();

            bool isCnv = pg >= Symbol.C2v && pg <= Symbol.C8v;
            bool isCnh = pg >= Symbol.C2h && pg <= Symbol.C8h;
            bool isSn = pg >= Symbol.S4 && pg <= Symbol.S8;
            bool isDn = pg >= Symbol.D2 && pg <= Symbol.D8;
            bool isDnd = pg >= Symbol.D2d && pg <= Symbol.D8d;
            bool isDnh = pg >= Symbol.D2h && pg <= Symbol.D8h;

            // The builders compare dot products with tol, which assumes a unit principal axis.
            principal.Normalize();

            if (isDn || isDnd || isDnh) BuildDFamilySection(classes, pg, n, principal, listOfRotationAxes, isDn, isDnd, isDnh, tol);
            else if (isCnv) BuildCnvSection(classes, n, principal, listOfMirrorAxes, tol);
            else if (isCnh) BuildCnhSection(classes, n, principal);
            else if (isSn) BuildSnSection(classes, n, principal);
            else BuildCnSection(classes, n, principal);
            LogSymmetryClasses(pg, classes);

            return classes;
        }

        private void LogSymmetryClasses(Symbol pg, Dictionary<string, List<SymmetryElement>> classes)
        {
            foreach (KeyValuePair<string, List<SymmetryElement>> keyValuePair in classes)
            {
                List<SymmetryElement> list = keyValuePair.Value;
                if (list.Count == 0) continue;
                _ = list[0];
            }
        }

        /// <summary>
        /// Cn is abelian, so each power C_n^i forms its own one-element class. Powers past the half
        /// turn are named with a negative exponent: for n = 6, i = 4 is named C6^−2 while its order
        /// 3 comes from ReduceRotationLabel, and i = 5 is named C6^−1 with order 6.
        /// </summary>
        private void BuildCnSection(Dictionary<string, List<SymmetryElement>> classes, int n, Vector3 principal)
        {
            AddClass(classes, "E", 1, "Identity", Vector3.zero, new List<Matrix4x4> { Matrix4x4.identity });
            for (int i = 1; i < n; i++)
            {
                Matrix4x4 m = Matrix4x4.Rotate(Quaternion.AngleAxis(360f * i / n, principal));
                (string label, int order) = ReduceRotationLabel(i, n);
                string name = label;
                if (2 * i > n)
                {
                    name = CLabel(n, i - n);
                }
                AddClass(classes, name, order, "Rotation", principal, new List<Matrix4x4> { m });
            }
        }

        /// <summary>
        /// Builds Cnv from the principal axis and one detected plane containing it: E, rotation
        /// classes pairing C_n^k with C_n^(n−k), and n mirror planes generated by turning that
        /// first plane about the axis. The other detected planes serve only to find the first one.
        /// </summary>
        private void BuildCnvSection(Dictionary<string, List<SymmetryElement>> classes, int n, Vector3 principal, List<Vector3> listOfMirrorAxes, float tol)
        {
            Vector3 firstMirrorNormal = Vector3.zero;
            foreach (Vector3 mirrorAxis in listOfMirrorAxes)
            {
                if (mirrorAxis.sqrMagnitude < 1e-6f) continue;
                Vector3 axis = mirrorAxis.normalized;
                // A plane contains the principal axis when its normal is perpendicular to it,
                // checked as |dot| <= tol.
                if (Mathf.Abs(Vector3.Dot(axis, principal)) <= tol)
                {
                    firstMirrorNormal = axis;
                    break;
                }
            }
            // With no such plane the method logs a warning and returns before adding anything, so
            // the stored table for this symbol is empty.
            if (firstMirrorNormal == Vector3.zero)
            {
                Debug.LogWarning("[Cnv] 找不到含主軸的鏡面 (σv)");
                return;
            }
            firstMirrorNormal.Normalize();

            AddClass(classes, "E", 1, "Identity", Vector3.zero, new List<Matrix4x4> { Matrix4x4.identity });
            // k runs to n/2 so each pair C^k and C^(n−k) is visited once; for even n the half turn
            // k = n/2 is its own inverse and forms a one-element C2 class.
            for (int k = 1; k <= n / 2; k++)
            {
                Matrix4x4 rot = Matrix4x4.Rotate(Quaternion.AngleAxis(360f * k / n, principal));
                List<Matrix4x4> rotRep = new List<Matrix4x4> { rot };
                string name;
                int order;
                if (k * 2 == n)
                {
                    name = "C<sub>2</sub>";
                    order = 2;
                }
                else
                {
                    rotRep.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(360f * (n - k) / n, principal)));
                    (name, order) = ReduceRotationLabel(k, n);
                }
                AddClass(classes, name, order, "Rotation", principal, rotRep);
            }

            List<Matrix4x4> sigmaMat = new List<Matrix4x4>();
            List<Vector3> sigmaAxes = new List<Vector3>();
            List<Matrix4x4> sigmaDMat = new List<Matrix4x4>();
            List<Vector3> sigmaDAxes = new List<Vector3>();
            for (int m = 0; m < n; m++)
            {
                // Normals step by 180/n degrees, which gives n distinct planes because turning a
                // normal by 180° about the principal axis yields the same plane. For n = 4 the
                // normals lie at 0°, 45°, 90° and 135° from the first; 0° and 90° go to σv, 45°
                // and 135° to σd.
                Vector3 mirrorAxis = (Quaternion.AngleAxis(180.0f * m / n, principal) * firstMirrorNormal).normalized;
                Matrix4x4 mirMat = BuildMirrorMatrix(mirrorAxis);
                if (m % 2 == 0) { sigmaMat.Add(mirMat); sigmaAxes.Add(mirrorAxis); }
                else { sigmaDMat.Add(mirMat); sigmaDAxes.Add(mirrorAxis); }
            }

            // For odd n both halves are merged into a single σv class.
            if (n % 2 != 0)
            {
                List<Matrix4x4> combinedMat = new List<Matrix4x4>(sigmaMat);
                combinedMat.AddRange(sigmaDMat);
                List<Vector3> combinedAxes = new List<Vector3>(sigmaAxes);
                combinedAxes.AddRange(sigmaDAxes);
                AddClass(classes, "σ<sub>v</sub>", 1, "Mirror", combinedAxes, combinedMat);
            }
            else
            {
                AddClass(classes, "σ<sub>v</sub>", 1, "Mirror", sigmaAxes, sigmaMat);
                AddClass(classes, "σ<sub>d</sub>", 1, "Mirror", sigmaDAxes, sigmaDMat);
            }
        }

        /// <summary>
        /// Cnh: each rotation power and each improper power forms its own class, since the group is
        /// abelian. σh takes the principal axis as its plane normal, and the improper powers are
        /// σh·C_n^j built by BuildImproperRotationMatrix.
        /// </summary>
        private void BuildCnhSection(Dictionary<string, List<SymmetryElement>> classes, int n, Vector3 principal)
        {
            AddClass(classes, "E", 1, "Identity", Vector3.zero, new List<Matrix4x4> { Matrix4x4.identity });
            for (int i = 1; i < n; i++)
            {
                Matrix4x4 m = Matrix4x4.Rotate(Quaternion.AngleAxis(360f * i / n, principal));
                (string label, int order) = ReduceRotationLabel(i, n);
                AddClass(classes, label, order, "Rotation", principal, new List<Matrix4x4> { m });
            }
            AddClass(classes, "σ<sub>h</sub>", 1, "Mirror", principal, new List<Matrix4x4> { BuildMirrorMatrix(principal) });
            for (int j = 1; j < n; j++)
            {
                Matrix4x4 improper = BuildImproperRotationMatrix(360f * j / n, principal);
                // j = n/2 is a half turn followed by σh, which is the inversion; for n = 2 it is
                // the only improper power.
                if (j * 2 == n)
                {
                    AddClass(classes, "i", 1, "Inversion", Vector3.zero, new List<Matrix4x4> { improper });
                    continue;
                }
                (string label, int order) = ReduceUnpairedImproperLabel(j, n);
                AddClass(classes, label, order, "ImproperRotation", principal, new List<Matrix4x4> { improper });
            }
        }

        /// <summary>
        /// Sn for even n: even powers j are pure rotations C_n^j and odd powers are σh·C_n^j. For
        /// S6, j = 2 gives C3, j = 3 reduces to S2 and is stored as i, j = 4 is named C3^−1 with
        /// order 3, and j = 5 is named S6^−1 with order 6.
        /// </summary>
        private void BuildSnSection(Dictionary<string, List<SymmetryElement>> classes, int n, Vector3 principal)
        {
            AddClass(classes, "E", 1, "Identity", Vector3.zero, new List<Matrix4x4> { Matrix4x4.identity });
            for (int j = 1; j < n; j++)
            {
                if (j % 2 == 0)
                {
                    Matrix4x4 rotation = Matrix4x4.Rotate(Quaternion.AngleAxis(360f * j / n, principal));
                    (string label, int order) = ReduceRotationLabel(j, n);
                    string name = label;
                    if (j * 2 > n)
                    {
                        int rotGcd = Gcd(j, n);
                        int ord = n / rotGcd;
                        int kRed = (j / rotGcd);
                        name = CLabel(ord, kRed - ord);
                    }
                    AddClass(classes, name, order, "Rotation", principal, new List<Matrix4x4> { rotation });
                    continue;
                }
                Matrix4x4 improper = BuildImproperRotationMatrix(360f * j / n, principal);
                int gcd = Gcd(j, n);
                int n2 = n / gcd;
                int k2 = j / gcd;
                if (n2 == 2 && k2 == 1)
                {
                    AddClass(classes, "i", 1, "Inversion", Vector3.zero, new List<Matrix4x4> { improper });
                    continue;
                }
                string slabel = SLabel(n2, k2);
                // The order doubles for an odd reduced n, since S_n with odd n has order 2n.
                n2 = (n2 % 2 == 0) ? n2 : 2 * n2;
                if (2 * j > n)
                {
                    slabel = SLabel(n, j - n);
                }
                AddClass(classes, slabel, n2, "ImproperRotation", principal, new List<Matrix4x4> { improper });
            }
        }

        /// <summary>
        /// Builds Dn, Dnd and Dnh from the principal axis and one detected C2 perpendicular to it:
        /// E, the principal rotation classes as in Cnv, n perpendicular C2 axes generated from that
        /// first one, and then the extra planes and improper operations for Dnh or Dnd.
        /// </summary>
        private void BuildDFamilySection(Dictionary<string, List<SymmetryElement>> classes, Symbol pg, int n, Vector3 principal, List<List<Vector3>> listOfRotationAxes, bool isDn, bool isDnd, bool isDnh, float tol)
        {
            // Returns with an empty table when n < 2 or when the list has no order-2 slot.
            if (n < 2 || listOfRotationAxes == null || listOfRotationAxes.Count <= 2) return;
            Vector3 firstC2 = Vector3.zero;
            // Only slot 2 is searched, and it holds axes whose highest order is 2, so a principal
            // axis of order n > 2 is never among them; |dot| <= tol means the axis is
            // perpendicular to the principal.
            foreach (Vector3 rawAxis in listOfRotationAxes[2])
            {
                if (rawAxis.sqrMagnitude < 1e-6f) continue;
                Vector3 axis = rawAxis.normalized;
                if (Mathf.Abs(Vector3.Dot(axis, principal)) <= tol)
                {
                    firstC2 = axis;
                    break;
                }
            }
            if (firstC2 == Vector3.zero)
            {
                Debug.LogWarning($"[{pg}] 找不到垂直於主軸的C2候選軸");
                return;
            }
            firstC2.Normalize();
            AddClass(classes, "E", 1, "Identity", Vector3.zero, new List<Matrix4x4> { Matrix4x4.identity });
            for (int i = 1; i <= n / 2; i++)
            {
                Matrix4x4 rot = Matrix4x4.Rotate(Quaternion.AngleAxis(360f * i / n, principal));
                List<Matrix4x4> rotRep = new List<Matrix4x4> { rot };
                string name;
                int order;
                if (i * 2 == n)
                {
                    name = "C<sub>2</sub>";
                    order = 2;
                }
                else
                {
                    rotRep.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(360f * (n - i) / n, principal)));
                    (name, order) = ReduceRotationLabel(i, n);
                }
                AddClass(classes, name, order, "Rotation", principal, rotRep);
            }
            List<Matrix4x4> mats = new List<Matrix4x4>();
            List<Vector3> axes = new List<Vector3>();
            List<Matrix4x4> matsr = new List<Matrix4x4>();
            List<Vector3> axesr = new List<Vector3>();
            List<Matrix4x4> matsrr = new List<Matrix4x4>();
            List<Vector3> axesrr = new List<Vector3>();
            for (int k = 0; k < n; k++)
            {
                // The C2 copies step by 180/n degrees about the principal, which suffices because
                // an axis and its negation are the same axis; for n = 3 they sit at 0°, 60° and
                // 120°.
                Vector3 axis = (Quaternion.AngleAxis(180.0f * k / n, principal) * firstC2).normalized;
                Matrix4x4 rot = Matrix4x4.Rotate(Quaternion.AngleAxis(180f, axis));
                mats.Add(rot);
                axes.Add(axis);
                if (k % 2 == 0) { matsr.Add(rot); axesr.Add(axis); }
                else { matsrr.Add(rot); axesrr.Add(axis); }
            }
            // For even n outside Dnd the perpendicular C2 axes form two conjugacy sets that
            // alternate with k: even k goes to C2' and odd k to C2''.
            if (n % 2 == 0 && !isDnd)
            {
                AddClass(classes, "C<sub>2</sub>'", 2, "Rotation", axesr, matsr);
                AddClass(classes, "C<sub>2</sub>''", 2, "Rotation", axesrr, matsrr);
            }
            else
            {
                // Otherwise a single class holds all n axes, labelled C2 for odd n and C2' for
                // even n in Dnd.
                string prime = (n % 2 != 0) ? "C<sub>2</sub>" : "C<sub>2</sub>'";
                AddClass(classes, prime, 2, "Rotation", axes, mats);
            }
            if (isDnh) { AppendDnhElements(classes, n, principal, firstC2); return; }
            if (isDnd) AppendDndElements(classes, n, principal, firstC2);
        }

        /// <summary>
        /// Adds the vertical planes, σh and the improper rotations about the principal axis that
        /// Dnh has on top of Dn.
        /// </summary>
        private void AppendDnhElements(Dictionary<string, List<SymmetryElement>> classes, int n, Vector3 principal, Vector3 firstC2)
        {
            List<Matrix4x4> md = new List<Matrix4x4>();
            List<Vector3> ad = new List<Vector3>();
            List<Matrix4x4> mdd = new List<Matrix4x4>();
            List<Vector3> add = new List<Vector3>();
            for (int k = 0; k < n; k++)
            {
                Vector3 tmp = (Quaternion.AngleAxis(180.0f * k / n, principal) * firstC2).normalized;
                // principal × C2 axis is perpendicular to both, so each plane contains the
                // principal axis and one generated C2 axis; the planes alternate σv and σd with k
                // in step with the C2' and C2'' split.
                Vector3 axis = Vector3.Cross(principal, tmp).normalized;
                Matrix4x4 mirror = BuildMirrorMatrix(axis);
                if (k % 2 == 0) { md.Add(mirror); ad.Add(axis); }
                else { mdd.Add(mirror); add.Add(axis); }
            }
            // For odd n both halves are merged into a single σv class.
            if (n % 2 != 0)
            {
                List<Matrix4x4> combinedMat = new List<Matrix4x4>(md);
                combinedMat.AddRange(mdd);
                List<Vector3> combinedAxes = new List<Vector3>(ad);
                combinedAxes.AddRange(add);
                AddClass(classes, "σ<sub>v</sub>", 1, "Mirror", combinedAxes, combinedMat);
            }
            else
            {
                AddClass(classes, "σ<sub>v</sub>", 1, "Mirror", ad, md);
                AddClass(classes, "σ<sub>d</sub>", 1, "Mirror", add, mdd);
            }
            AddClass(classes, "σ<sub>h</sub>", 1, "Mirror", principal, new List<Matrix4x4> { BuildMirrorMatrix(principal) });
            for (int i = 1; i < n; i++)
            {
                // Skips the upper half so S(i) and S(n−i) are added once, as a pair. For n = 6, i
                // = 1 gives S6 with S6^5, i = 2 gives the 120° and 240° improper turns under the
                // label S3, and i = 3 gives inversion.
                if (i > n - i) continue;
                Matrix4x4 improper1 = BuildImproperRotationMatrix(360f * i / n, principal);
                if (i * 2 == n)
                    AddClass(classes, "i", 1, "Inversion", Vector3.zero, new List<Matrix4x4> { improper1 });
                else
                {
                    Matrix4x4 improper2 = BuildImproperRotationMatrix(360f * (n - i) / n, principal);
                    (string label, int order) = ReducePairedImproperLabel(i, n);
                    AddClass(classes, label, order, "ImproperRotation", principal, new List<Matrix4x4> { improper1, improper2 });
                }
            }
        }

        /// <summary>
        /// Adds the dihedral planes and the improper rotations S_2n^j about the principal axis that
        /// Dnd has on top of Dn.
        /// </summary>
        private void AppendDndElements(Dictionary<string, List<SymmetryElement>> classes, int n, Vector3 principal, Vector3 firstC2)
        {
            List<Matrix4x4> mats = new List<Matrix4x4>();
            List<Vector3> axes = new List<Vector3>();
            for (int i = 0; i < n; i++)
            {
                // The extra 90/n degrees puts each plane's in-plane direction halfway between two
                // neighbouring generated C2 axes, which lie 180/n apart; the normal is again
                // principal × that direction, so every plane contains the principal axis.
                Vector3 tmp = (Quaternion.AngleAxis(180.0f * i / n + 90.0f / n, principal) * firstC2).normalized;
                Vector3 mirrorAxis = Vector3.Cross(principal, tmp).normalized;
                Matrix4x4 mirror = BuildMirrorMatrix(mirrorAxis);
                mats.Add(mirror);
                axes.Add(mirrorAxis);
            }
            AddClass(classes, "σ<sub>d</sub>", 1, "Mirror", axes, mats);
            // Improper powers are taken about S_2n: odd j give σ·C_2n^j, paired with 2n − j
            // through the processed set. For D3d (p = 6), j = 1 pairs with 5 as S6 of order 6, j =
            // 3 equals C and becomes i, and j = 5 is skipped as already processed.
            int p = 2 * n;
            HashSet<int> processed = new HashSet<int>();
            for (int j = 1; j < p; j += 2)
            {
                if (processed.Contains(j)) continue;
                int C = p - j;
                Matrix4x4 m1 = BuildImproperRotationMatrix(360f * j / p, principal);
                // j equals 2n − j only at j = n, and since j is odd here that happens only for odd
                // n, so inversion appears only in Dnd with odd n.
                if (j == C) AddClass(classes, "i", 1, "Inversion", Vector3.zero, new List<Matrix4x4> { m1 });
                else
                {
                    Matrix4x4 m2 = BuildImproperRotationMatrix(360f * C / p, principal);
                    // For D4d (p = 8), j = 1 pairs with 7 as S8 and j = 3 pairs with 5 as S8^3,
                    // both of order 8.
                    int gcd = Gcd(j, p);
                    int order = p / gcd;
                    int k = j / gcd;
                    string label = SLabel(order, k);
                    order = (order % 2 == 0) ? order : 2 * order;
                    AddClass(classes, label, order, "ImproperRotation", principal, new List<Matrix4x4> { m1, m2 });
                }
                processed.Add(j);
                processed.Add(C);
            }
        }

        /// <summary>
        /// Three or more C4 axes mean the octahedral groups; otherwise tetrahedral, where inversion
        /// is checked before planes, so a structure with both gives Th.
        /// </summary>
        private Symbol IdentifyCubicGroup()
        {
            if (_normalAxesCounts[4] >= 3)
                return (_inversionCentersCount > 0 || _planesCount > 0) ? Symbol.Oh : Symbol.O;
            if (_inversionCentersCount > 0) return Symbol.Th;
            if (_planesCount > 0) return Symbol.Td;
            return Symbol.T;
        }

        /// <summary>
        /// Builds the cubic tables directly from the detected axis lists: E first, then the
        /// rotations of T or O and the improper classes that Th, Td and Oh add. The element counts
        /// follow the number of axes actually found.
        /// </summary>
        private Dictionary<string, List<SymmetryElement>> BuildCubicFamilySection(Symbol pg, List<List<Vector3>> listOfRotationAxes, List<Vector3> listOfMirrorAxes, float tol)
        {
            Dictionary<string, List<SymmetryElement>> classes = new Dictionary<string, List<SymmetryElement>>();
            List<Vector3> listOfC3RotationAxesCandidates = listOfRotationAxes[3];
            List<Vector3> listOfC2RotationAxesCandidates = listOfRotationAxes[2];
            List<Vector3> listOfC4RotationAxesCandidates = listOfRotationAxes[4];
            AddClass(classes, "E", 1, "Identity", Vector3.zero, new List<Matrix4x4> { Matrix4x4.identity });

            switch (pg)
            {
                case Symbol.T:
                    BuildTRotationClasses(classes, listOfC3RotationAxesCandidates, listOfC2RotationAxesCandidates);
                    break;
                case Symbol.Th:
                    BuildTRotationClasses(classes, listOfC3RotationAxesCandidates, listOfC2RotationAxesCandidates);
                    AppendThImproperElements(classes, listOfC3RotationAxesCandidates, listOfMirrorAxes);
                    break;
                case Symbol.Td:
                    BuildTdRotationClasses(classes, listOfC3RotationAxesCandidates, listOfC2RotationAxesCandidates);
                    AppendTdImproperElements(classes, listOfC2RotationAxesCandidates, listOfMirrorAxes);
                    break;
                case Symbol.O:
                    BuildORotationClasses(classes, listOfC3RotationAxesCandidates, listOfC4RotationAxesCandidates, listOfC2RotationAxesCandidates);
                    break;
                case Symbol.Oh:
                    BuildORotationClasses(classes, listOfC3RotationAxesCandidates, listOfC4RotationAxesCandidates, listOfC2RotationAxesCandidates);
                    AppendOhImproperElements(classes, listOfC3RotationAxesCandidates, listOfC4RotationAxesCandidates, listOfMirrorAxes, tol);
                    break;
            }

            LogSymmetryClasses(pg, classes);

            return classes;
        }

        /// <summary>
        /// T splits the C3 turns into two classes, 120° about every C3 axis and 240° about every C3
        /// axis, and forms one C2 class from slot 2.
        /// </summary>
        private void BuildTRotationClasses(Dictionary<string, List<SymmetryElement>> classes, List<Vector3> c3Axes, List<Vector3> c2Axes)
        {
            List<Matrix4x4> c3Mats = new List<Matrix4x4>();
            List<Vector3> c3Axes2 = new List<Vector3>();
            List<Matrix4x4> c23Mats = new List<Matrix4x4>();
            List<Vector3> c23Axes2 = new List<Vector3>();
            foreach (Vector3 axis in c3Axes)
            {
                c3Mats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(120f, axis)));
                c3Axes2.Add(axis);
                c23Mats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(240f, axis)));
                c23Axes2.Add(axis);
            }
            if (c3Mats.Count > 0)
            {
                AddClass(classes, "C<sub>3</sub>", 3, "Rotation", c3Axes2, c3Mats);
                AddClass(classes, "C<sub>3</sub><sup>2</sup>", 3, "Rotation", c23Axes2, c23Mats);
            }
            List<Matrix4x4> c2Mats = new List<Matrix4x4>();
            List<Vector3> c2Axes2 = new List<Vector3>();
            foreach (Vector3 axis in c2Axes)
            {
                c2Mats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(180f, axis)));
                c2Axes2.Add(axis);
            }
            if (c2Mats.Count > 0)
            {
                AddClass(classes, "C<sub>2</sub>", 2, "Rotation", c2Axes2, c2Mats);
            }
        }

        /// <summary>
        /// Td puts both C3 turns into one class, with two elements per C3 axis.
        /// </summary>
        private void BuildTdRotationClasses(Dictionary<string, List<SymmetryElement>> classes, List<Vector3> c3Axes, List<Vector3> c2Axes)
        {
            List<Matrix4x4> c3Mats = new List<Matrix4x4>();
            List<Vector3> c3Axes2 = new List<Vector3>();
            foreach (Vector3 axis in c3Axes)
            {
                c3Mats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(120f, axis)));
                c3Axes2.Add(axis);
                c3Mats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(240f, axis)));
                c3Axes2.Add(axis);
            }
            if (c3Mats.Count > 0) AddClass(classes, "C<sub>3</sub>", 3, "Rotation", c3Axes2, c3Mats);
            List<Matrix4x4> c2Mats = new List<Matrix4x4>();
            List<Vector3> c2Axes2 = new List<Vector3>();
            foreach (Vector3 axis in c2Axes)
            {
                c2Mats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(180f, axis)));
                c2Axes2.Add(axis);
            }
            if (c2Mats.Count > 0) AddClass(classes, "C<sub>2</sub>", 2, "Rotation", c2Axes2, c2Mats);
        }

        /// <summary>
        /// The S4 elements are built on the C2 axes, with 90° and 270° per axis, and every detected
        /// plane goes into σd.
        /// </summary>
        private void AppendTdImproperElements(Dictionary<string, List<SymmetryElement>> classes, List<Vector3> c2Axes, List<Vector3> listOfMirrorAxes)
        {
            List<Matrix4x4> s4Mats = new List<Matrix4x4>();
            List<Vector3> s4Axes = new List<Vector3>();
            foreach (Vector3 axis in c2Axes)
            {
                s4Mats.Add(BuildImproperRotationMatrix(90f, axis));
                s4Axes.Add(axis);
                s4Mats.Add(BuildImproperRotationMatrix(270f, axis));
                s4Axes.Add(axis);
            }
            if (s4Mats.Count > 0) AddClass(classes, "S<sub>4</sub>", 4, "ImproperRotation", s4Axes, s4Mats);
            List<Matrix4x4> mirrorMats = new List<Matrix4x4>();
            List<Vector3> mirrorAxes = new List<Vector3>();
            foreach (Vector3 axis in listOfMirrorAxes)
            {
                mirrorMats.Add(BuildMirrorMatrix(axis));
                mirrorAxes.Add(axis);
            }
            if (mirrorMats.Count > 0) AddClass(classes, "σ<sub>d</sub>", 1, "Mirror", mirrorAxes, mirrorMats);
        }

        /// <summary>
        /// Th adds inversion, S6 (60°) and S6^5 (300°) about every C3 axis as separate classes, and
        /// all detected planes as σh.
        /// </summary>
        private void AppendThImproperElements(Dictionary<string, List<SymmetryElement>> classes, List<Vector3> c3Axes, List<Vector3> listOfMirrorAxes)
        {
            AddClass(classes, "i", 1, "Inversion", Vector3.zero, new List<Matrix4x4> { BuildImproperRotationMatrix(180f, Vector3.up) });
            List<Matrix4x4> s6Mats = new List<Matrix4x4>();
            List<Vector3> s6Axes = new List<Vector3>();
            List<Matrix4x4> s65Mats = new List<Matrix4x4>();
            List<Vector3> s65Axes = new List<Vector3>();
            foreach (Vector3 axis in c3Axes)
            {
                s6Mats.Add(BuildImproperRotationMatrix(60f, axis));
                s6Axes.Add(axis);
                s65Mats.Add(BuildImproperRotationMatrix(300f, axis));
                s65Axes.Add(axis);
            }
            if (s6Mats.Count > 0)
            {
                AddClass(classes, "S<sub>6</sub>", 6, "ImproperRotation", s6Axes, s6Mats);
                AddClass(classes, "S<sub>6</sub><sup>5</sup>", 6, "ImproperRotation", s65Axes, s65Mats);
            }
            List<Matrix4x4> mirrorMats = new List<Matrix4x4>();
            List<Vector3> mirrorAxes = new List<Vector3>();
            foreach (Vector3 axis in listOfMirrorAxes)
            {
                mirrorMats.Add(BuildMirrorMatrix(axis));
                mirrorAxes.Add(axis);
            }
            if (mirrorMats.Count > 0) AddClass(classes, "σ<sub>h</sub>", 1, "Mirror", mirrorAxes, mirrorMats);
        }

        /// <summary>
        /// O: C3 with both turns per axis, C4 with 90° and 270°, C2 as the 180° turn about the C4
        /// axes, and C2' from slot 2, which holds only axes whose highest order is 2, so the C4
        /// axes do not reappear there.
        /// </summary>
        private void BuildORotationClasses(Dictionary<string, List<SymmetryElement>> classes, List<Vector3> c3Axes, List<Vector3> c4Axes, List<Vector3> c2PrimeAxes)
        {
            List<Matrix4x4> mats = new List<Matrix4x4>();
            List<Vector3> axes = new List<Vector3>();
            foreach (Vector3 axis in c3Axes)
            {
                mats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(120f, axis)));
                axes.Add(axis);
                mats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(240f, axis)));
                axes.Add(axis);
            }
            if (mats.Count > 0) AddClass(classes, "C<sub>3</sub>", 3, "Rotation", axes, mats);
            List<Matrix4x4> c4Mats = new List<Matrix4x4>();
            List<Vector3> c4Axes2 = new List<Vector3>();
            List<Matrix4x4> c24Mats = new List<Matrix4x4>();
            List<Vector3> c24Axes = new List<Vector3>();
            foreach (Vector3 axis in c4Axes)
            {
                c4Mats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(90f, axis)));
                c4Axes2.Add(axis);
                c4Mats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(270f, axis)));
                c4Axes2.Add(axis);
                c24Mats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(180f, axis)));
                c24Axes.Add(axis);
            }
            if (c4Mats.Count > 0) AddClass(classes, "C<sub>4</sub>", 4, "Rotation", c4Axes2, c4Mats);
            if (c24Mats.Count > 0) AddClass(classes, "C<sub>2</sub>", 2, "Rotation", c24Axes, c24Mats);
            List<Matrix4x4> c2PrimeMats = new List<Matrix4x4>();
            List<Vector3> c2PrimeAxes2 = new List<Vector3>();
            foreach (Vector3 axis in c2PrimeAxes)
            {
                c2PrimeMats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(180f, axis)));
                c2PrimeAxes2.Add(axis);
            }
            if (c2PrimeMats.Count > 0) AddClass(classes, "C<sub>2</sub>'", 2, "Rotation", c2PrimeAxes2, c2PrimeMats);
        }

        /// <summary>
        /// Oh adds inversion, S6 about the C3 axes and S4 about the C4 axes, and splits the
        /// detected planes into σh and σd.
        /// </summary>
        private void AppendOhImproperElements(Dictionary<string, List<SymmetryElement>> classes, List<Vector3> c3Axes, List<Vector3> c4Axes, List<Vector3> listOfMirrorAxes, float tol)
        {
            AddClass(classes, "i", 1, "Inversion", Vector3.zero, new List<Matrix4x4> { BuildImproperRotationMatrix(180f, Vector3.up) });
            List<Matrix4x4> s6Mats = new List<Matrix4x4>();
            List<Vector3> s6Axes = new List<Vector3>();
            foreach (Vector3 axis in c3Axes)
            {
                s6Mats.Add(BuildImproperRotationMatrix(60f, axis));
                s6Axes.Add(axis);
                s6Mats.Add(BuildImproperRotationMatrix(300f, axis));
                s6Axes.Add(axis);
            }
            if (s6Mats.Count > 0) AddClass(classes, "S<sub>6</sub>", 6, "ImproperRotation", s6Axes, s6Mats);
            List<Matrix4x4> s4Mats = new List<Matrix4x4>();
            List<Vector3> s4Axes = new List<Vector3>();
            foreach (Vector3 axis in c4Axes)
            {
                s4Mats.Add(BuildImproperRotationMatrix(90f, axis));
                s4Axes.Add(axis);
                s4Mats.Add(BuildImproperRotationMatrix(270f, axis));
                s4Axes.Add(axis);
            }
            if (s4Mats.Count > 0) AddClass(classes, "S<sub>4</sub>", 4, "ImproperRotation", s4Axes, s4Mats);
            List<Matrix4x4> shMats = new List<Matrix4x4>();
            List<Vector3> shAxes = new List<Vector3>();
            List<Matrix4x4> sdMats = new List<Matrix4x4>();
            List<Vector3> sdAxes = new List<Vector3>();
            foreach (Vector3 mirrorAxis in listOfMirrorAxes)
            {
                bool isC4 = false;
                foreach (Vector3 c4Axis in c4Axes)
                {
                    float dot = Mathf.Abs(Vector3.Dot(mirrorAxis, c4Axis));
                    // A plane normal parallel to a C4 axis (|dot| > 1 − tol) makes that plane σh;
                    // all others go to σd.
                    if (dot > 1f - tol) { isC4 = true; break; }
                }
                Matrix4x4 mirrorMat = BuildMirrorMatrix(mirrorAxis);
                if (isC4) { shMats.Add(mirrorMat); shAxes.Add(mirrorAxis); }
                else { sdMats.Add(mirrorMat); sdAxes.Add(mirrorAxis); }
            }
            if (shMats.Count > 0) AddClass(classes, "σ<sub>h</sub>", 1, "Mirror", shAxes, shMats);
            if (sdMats.Count > 0) AddClass(classes, "σ<sub>d</sub>", 1, "Mirror", sdAxes, sdMats);
        }

        /// <summary>
        /// Icosahedral tables from the detected C5, C3 and C2 lists; Ih adds the improper classes
        /// on top of the rotations.
        /// </summary>
        private Dictionary<string, List<SymmetryElement>> BuildIcosahedralFamilySection(Symbol pg, List<List<Vector3>> listOfRotationAxes, List<Vector3> listOfMirrorAxes)
        {
            Dictionary<string, List<SymmetryElement>> classes = new Dictionary<string, List<SymmetryElement>>();
            List<Vector3> c5Axes = listOfRotationAxes[5];
            List<Vector3> c3Axes = listOfRotationAxes[3];
            List<Vector3> c2Axes = listOfRotationAxes[2];
            AddClass(classes, "E", 1, "Identity", Vector3.zero, new List<Matrix4x4> { Matrix4x4.identity });

            BuildIcosahedralRotationClasses(classes, c5Axes, c3Axes, c2Axes);
            if (pg == Symbol.Ih) AppendIhImproperElements(classes, c5Axes, c3Axes, listOfMirrorAxes);

            LogSymmetryClasses(pg, classes);
            return classes;
        }

        /// <summary>
        /// C5 holds 72° and 288° per axis and C5^2 holds 144° and 216°, each class pairing a turn
        /// with its inverse; C3 and C2 follow the same pattern as in the other families.
        /// </summary>
        private void BuildIcosahedralRotationClasses(Dictionary<string, List<SymmetryElement>> classes, List<Vector3> c5Axes, List<Vector3> c3Axes, List<Vector3> c2Axes)
        {
            List<Matrix4x4> c5Mats = new List<Matrix4x4>();
            List<Vector3> c5Axes2 = new List<Vector3>();
            List<Matrix4x4> c52Mats = new List<Matrix4x4>();
            List<Vector3> c52Axes = new List<Vector3>();
            foreach (Vector3 axis in c5Axes)
            {
                c5Mats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(72f, axis)));
                c5Axes2.Add(axis);
                c5Mats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(288f, axis)));
                c5Axes2.Add(axis);
                c52Mats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(144f, axis)));
                c52Axes.Add(axis);
                c52Mats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(216f, axis)));
                c52Axes.Add(axis);
            }
            if (c5Mats.Count > 0)
            {
                AddClass(classes, "C<sub>5</sub>", 5, "Rotation", c5Axes2, c5Mats);
                AddClass(classes, "C<sub>5</sub><sup>2</sup>", 5, "Rotation", c52Axes, c52Mats);
            }
            List<Matrix4x4> c3Mats = new List<Matrix4x4>();
            List<Vector3> c3Axes2 = new List<Vector3>();
            foreach (Vector3 axis in c3Axes)
            {
                c3Mats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(120f, axis)));
                c3Axes2.Add(axis);
                c3Mats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(240f, axis)));
                c3Axes2.Add(axis);
            }
            if (c3Mats.Count > 0) AddClass(classes, "C<sub>3</sub>", 3, "Rotation", c3Axes2, c3Mats);
            List<Matrix4x4> c2Mats = new List<Matrix4x4>();
            List<Vector3> c2Axes2 = new List<Vector3>();
            foreach (Vector3 axis in c2Axes)
            {
                c2Mats.Add(Matrix4x4.Rotate(Quaternion.AngleAxis(180f, axis)));
                c2Axes2.Add(axis);
            }
            if (c2Mats.Count > 0) AddClass(classes, "C<sub>2</sub>", 2, "Rotation", c2Axes2, c2Mats);
        }

        /// <summary>
        /// Ih adds inversion, S10 (36°, 324°) and S10^3 (108°, 252°) about the C5 axes, S6 (60°,
        /// 300°) about the C3 axes, and all detected planes as one σ class.
        /// </summary>
        private void AppendIhImproperElements(Dictionary<string, List<SymmetryElement>> classes, List<Vector3> c5Axes, List<Vector3> c3Axes, List<Vector3> listOfMirrorAxes)
        {
            AddClass(classes, "i", 1, "Inversion", Vector3.zero, new List<Matrix4x4> { BuildImproperRotationMatrix(180f, Vector3.up) });
            List<Matrix4x4> s10Mats = new List<Matrix4x4>();
            List<Vector3> s10Axes = new List<Vector3>();
            List<Matrix4x4> s103Mats = new List<Matrix4x4>();
            List<Vector3> s103Axes = new List<Vector3>();
            foreach (Vector3 axis in c5Axes)
            {
                s10Mats.Add(BuildImproperRotationMatrix(36f, axis));
                s10Axes.Add(axis);
                s10Mats.Add(BuildImproperRotationMatrix(324f, axis));
                s10Axes.Add(axis);
                s103Mats.Add(BuildImproperRotationMatrix(108f, axis));
                s103Axes.Add(axis);
                s103Mats.Add(BuildImproperRotationMatrix(252f, axis));
                s103Axes.Add(axis);
            }
            if (s10Mats.Count > 0)
            {
                AddClass(classes, "S<sub>10</sub>", 10, "ImproperRotation", s10Axes, s10Mats);
                AddClass(classes, "S<sub>10</sub><sup>3</sup>", 10, "ImproperRotation", s103Axes, s103Mats);
            }
            List<Matrix4x4> s6Mats = new List<Matrix4x4>();
            List<Vector3> s6Axes = new List<Vector3>();
            foreach (Vector3 axis in c3Axes)
            {
                s6Mats.Add(BuildImproperRotationMatrix(60f, axis));
                s6Axes.Add(axis);
                s6Mats.Add(BuildImproperRotationMatrix(300f, axis));
                s6Axes.Add(axis);
            }
            if (s6Mats.Count > 0) AddClass(classes, "S<sub>6</sub>", 6, "ImproperRotation", s6Axes, s6Mats);
            List<Matrix4x4> mirrorMats = new List<Matrix4x4>();
            List<Vector3> mirrorAxes = new List<Vector3>();
            foreach (Vector3 axis in listOfMirrorAxes)
            {
                mirrorMats.Add(BuildMirrorMatrix(axis));
                mirrorAxes.Add(axis);
            }
            if (mirrorMats.Count > 0) AddClass(classes, "σ", 1, "Mirror", mirrorAxes, mirrorMats);
        }

        /// <summary>
        /// Linear table from the line direction. Only the inversion and σh entries carry a real
        /// transform; the C∞, σv, C2 and S∞ entries hold the identity matrix, and the two infinite
        /// classes use order 0.
        /// </summary>
        private Dictionary<string, List<SymmetryElement>> BuildLinearFamilySection(Symbol pg, Vector3 axis)
        {
            Dictionary<string, List<SymmetryElement>> classes = new Dictionary<string, List<SymmetryElement>>();
            AddClass(classes, "E", 1, "Identity", Vector3.zero, new List<Matrix4x4> { Matrix4x4.identity });
            AddClass(classes, "C<sub>∞</sub>", 0, "Rotation", axis, new List<Matrix4x4> { Matrix4x4.identity });
            AddClass(classes, "σ<sub>v</sub>", 1, "Mirror", axis, new List<Matrix4x4> { Matrix4x4.identity });
            if (pg == Symbol.Dinfh)
            {
                AddClass(classes, "C<sub>2</sub>", 2, "Rotation", Vector3.zero, new List<Matrix4x4> { Matrix4x4.identity });
                AddClass(classes, "i", 1, "Inversion", Vector3.zero, new List<Matrix4x4> { BuildImproperRotationMatrix(180f, Vector3.up) });
                AddClass(classes, "S<sub>∞</sub>", 0, "ImproperRotation", axis, new List<Matrix4x4> { Matrix4x4.identity });
                AddClass(classes, "σ<sub>h</sub>", 1, "Mirror", axis, new List<Matrix4x4> { BuildMirrorMatrix(axis) });
            }
            LogSymmetryClasses(pg, classes);
            return classes;
        }

        /// <summary>
        /// 回傳Schoenflies標準形式的點群符號字串
        /// </summary>
        public string IdentifyPointGroup(double tolerance = 0.05)
        {
            // Returns the enum name, for example "C2v", "Dinfh" or "Unknown"; the class table is
            // still stored as a side effect of the call.
            Symbol pg = IdentifyPointGroupSymbol(tolerance);
            return pg.ToString();
        }

        /// <summary>
        /// Plain sum of every entry of the array.
        /// </summary>
        private int SumArray(int[] arr)
        {
            int sum = 0;
            foreach (var a in arr) sum += a;
            return sum;
        }

        /// <summary>
        /// Produces seeds to test, not confirmed axes: the three world axes, the direction of each
        /// off-center atom, and for each pair of same-element atoms their difference, their cross
        /// product and the axes that the two mapping helpers propose. Pairs are visited once (j
        /// &gt; i), so the seed count grows with the square of the atom count, and every seed is
        /// later checked against all atoms.
        /// </summary>
        private List<Vector3> GenerateCandidateAxes()
        {
            // The world axes are included so that frame-aligned axes get tested even when no atom
            // pair proposes them.
            List<Vector3> listOfCandidateAxes = new List<Vector3> { Vector3.forward, Vector3.up, Vector3.right };

            for (int i = 0; i < _centeredAtoms.Count; i++)
            {
                // 原子方向軸
                if (_centeredAtoms[i].Position.sqrMagnitude > 0.001f) // 排除位於中心的原子
                    listOfCandidateAxes.Add(_centeredAtoms[i].Position.normalized);
                
                // 原子間軸
                for (int j = i + 1; j < _centeredAtoms.Count; j++)
                {
                    // Only same-element atoms can be exchanged by a symmetry operation, so mixed
                    // pairs add no seeds.
                    if (_centeredAtoms[i].Element == _centeredAtoms[j].Element)
                    {
                        Vector3 a = _centeredAtoms[i].Position;
                        Vector3 b = _centeredAtoms[j].Position;

                        Vector3 diff = a - b;

                        // 軸1. 差向量
                        if (diff.sqrMagnitude > 1e-8f) listOfCandidateAxes.Add(diff.normalized);
                        
                        // The cross product is the normal of the plane through the center and both
                        // atoms.
                        Vector3 mirrorAxis = Vector3.Cross(a, b);

                        // 軸2. cross product vector  
                        if (mirrorAxis.sqrMagnitude > 1e-8f) listOfCandidateAxes.Add(mirrorAxis.normalized);

                        // 軸3. 將 A 轉到 B 的 n 階旋轉軸候選 (n >= 2)，可能有多個。

                        List<(int, Vector3)> mappingAToB = RotationAxesMappingAToB(a, b);
                        foreach ((int n, Vector3 axis) in mappingAToB)  listOfCandidateAxes.Add(axis);

                        // 軸4. 將 A 轉到 B 的不當旋轉軸候選，可能有多個。

                        List<(int, Vector3)> mappingAToB2 = ImproperAxesMappingAToB(a, b);
                        foreach((int n, Vector3 axis) in mappingAToB2) listOfCandidateAxes.Add(axis);
                        
                    }
                }
            }
            return listOfCandidateAxes;
        }
        
        // 處理N-fold軸seed的函數
        private List<(int, Vector3)> RotationAxesMappingAToB(Vector3 A, Vector3 B, float tol = 0.0001f)
        {
            // Proposes proper n-fold axes (n from 2 to 8) that could carry A to B. Any such axis
            // lies in the plane through the origin perpendicular to A − B, spanned by the unit
            // midpoint and the unit cross product; axisSum is the cross component and
            // perpComponent the midpoint component.
            List<(int, Vector3)> result = new List<(int, Vector3)>();
            float rA = A.magnitude;
            // A rotation keeps the distance from the origin, so A and B must have equal length;
            // coincident points, opposite points (midpoint at the origin) and collinear points
            // give no seed.
            if (Mathf.Abs(B.magnitude - rA) > tol) return result;
            Vector3 diff = A - B;
            if (diff.sqrMagnitude < tol * tol) return result;
            Vector3 sum = (A + B) * 0.5f;
            float sumMag = sum.magnitude;
            if (sumMag < tol) return result;
            Vector3 cross = Vector3.Cross(A, B);
            if (cross.sqrMagnitude < tol) return result;
            Vector3 unitSum = sum / sumMag;
            Vector3 unitCross = cross.normalized;
            // |A − B| / (2|M|) with M the midpoint; the half-angle relation of the rotation gives
            // axisSum · tan(π/n) equal to this ratio.
            float perpDist = diff.magnitude * 0.5f / sumMag;
            float angle = Vector3.Angle(A, B) * Mathf.Deg2Rad;
            // A rotation by 2π/n moves a point through at least the angle between A and B, so n
            // cannot exceed 2π divided by that angle; the cap of 8 matches the highest order
            // scanned.
            int maxNByAngle = Mathf.FloorToInt((2f * Mathf.PI / angle) + 0.001f);
            int maxN = Mathf.Min(maxNByAngle, 8);
            for (int n = 2; n <= maxN; n++)
            {
                // Example with A = (1,0,0), B = (0,1,0): perpDist = 1 and maxN = 4. n = 2 gives
                // axisSum near 0 after the clamp and the axis (1,1,0)/√2, n = 3 gives 0.577 and
                // the axis (1,1,1)/√3, and n = 4 gives 1 and the z axis.
                float axisSum = perpDist / Mathf.Tan(Mathf.PI / n);
                axisSum = Mathf.Clamp01(axisSum);
                float perpComponent = Mathf.Sqrt(Mathf.Max(0f, 1f - axisSum * axisSum));
                Vector3 axisCandidate1 = perpComponent * unitSum + axisSum * unitCross;
                result.Add((n, axisCandidate1.normalized));
                // Negating the midpoint component gives a second axis with the same cross
                // component; at 0 or 1 the two coincide up to direction, so only one is added.
                if (axisSum > tol && axisSum < 1f - tol)
                {
                    Vector3 axisCandidate2 = -perpComponent * unitSum + axisSum * unitCross;
                    result.Add((n, axisCandidate2.normalized));
                }
            }
            return result;
        }

        // 處理nth-fold improper axis seed的函數
        private List<(int, Vector3)> ImproperAxesMappingAToB(Vector3 A, Vector3 B, float tol = 0.0001f)
        {
            // Proposes improper n-fold axes mapping A to B. An improper operation reverses the
            // component along its axis, so the axis is perpendicular to A + B and is sought in the
            // plane spanned by the unit difference and the unit cross product.
            List<(int, Vector3)> result = new List<(int, Vector3)>();
            float R = A.magnitude;
            if (Mathf.Abs(B.magnitude - R) > tol) return result;

            Vector3 sum = A + B;
            Vector3 diff = A - B;

            // Opposite points: the direction of A is returned as an order-2 seed; identical points
            // give nothing.
            if (sum.sqrMagnitude < tol * tol)
            {
                result.Add((2, A.normalized));
                return result;
            }
            if (diff.sqrMagnitude < tol * tol) return result;

            Vector3 cross = Vector3.Cross(A, B);
            // Nearly collinear but not opposite: the difference direction is offered as order 2,
            // the normal of the plane that exchanges A and B.
            if (cross.sqrMagnitude < tol)
            {
                if (sum.sqrMagnitude > tol)
                    result.Add((2, diff.normalized));
                return result;
            }

            Vector3 unitDiff = diff.normalized;
            Vector3 unitCross = cross.normalized;
            float angle = Vector3.Angle(A, B) * Mathf.Deg2Rad;
            // The angle is in radians. mag = cot(θ/2), and for an
            // improper n-fold map this is divided by tan(π/n); folds whose result exceeds 1 have
            // no axis and are skipped.
            float mag = 1f / Mathf.Tan(angle * 0.5f);
            // Caps n at 2π/(π − angle) and at 8, as in the proper case. Example A = (1,0,0), B =
            // (0,1,0): angle 90°, mag = 1, maxN = 4; n = 4 gives axisSum = 1 and the z axis, whose
            // S4 turns x into y and leaves points of the z = 0 plane there.
            int maxNByAngle = Mathf.FloorToInt((2f * Mathf.PI / (Mathf.PI - angle)) + 0.001f);
            int maxN = Mathf.Min(maxNByAngle, 8);
            for (int n = 2; n <= maxN; n++)
            {
                float axisSum = mag / Mathf.Tan(Mathf.PI / n);
                if (axisSum > 1f + tol) continue;
                axisSum = Mathf.Clamp01(axisSum);
                float perpComponent = Mathf.Sqrt(Mathf.Max(0f, 1f - axisSum * axisSum));
                Vector3 axisCandidate1 = perpComponent * unitDiff + axisSum * unitCross;
                result.Add((n, axisCandidate1.normalized));
                if (axisSum > tol && axisSum < 1f - tol)
                {
                    Vector3 axisCandidate2 = -perpComponent * unitDiff + axisSum * unitCross;
                    result.Add((n, axisCandidate2.normalized));
                }
            }
            return result;
        }

        // -- Helpers for 3D vector operations --

        private void AddUniqueToList(List<Vector3> list, Vector3 axis)
        {
            // 檢查軸是否已存在（以 dot product 判斷方向是否相同）
            foreach (Vector3 ax in list)
            {
                // Directions within about 8.1° of each other (|dot| > 0.99) count as the same
                // axis, as do opposite directions; the first direction seen is the one kept.
                if (Mathf.Abs(Vector3.Dot(ax, axis)) > 0.99f) return; 
            }
            list.Add(axis);
        }

        /// <summary>
        /// 判斷所有原子是否都位於通過中心的同一直線上
        /// </summary>
        /// <param name="tol">距離容許誤差</param>
        /// <param name="axis">直線方向</param>
        /// <returns>是否為直線分子</returns>
        private bool IsLinearMolecule(float tol, out Vector3 axis)
        {
            // The first atom farther than tol from the center fixes the direction; if every atom
            // lies within tol of the center there is no direction and the result is false. Each
            // atom must then lie within tol of that line.
            axis = Vector3.zero;
            foreach (AtomInfoStruct atom in _centeredAtoms)
            {
                if (atom.Position.magnitude > tol)
                {
                    axis = atom.Position.normalized;
                    break;
                }
            }
            if (axis == Vector3.zero) return false;
            foreach (AtomInfoStruct atom in _centeredAtoms)
            {
                if ((atom.Position - Vector3.Project(atom.Position, axis)).magnitude > tol) return false;
            }
            return true;
        }

        /// <summary>
        /// Every atom needs a same-element atom within tolerance of its negated position; the first
        /// failure returns false.
        /// </summary>
        private bool CheckInversionCenter(float tolerance)
        {
            foreach (AtomInfoStruct atom in _centeredAtoms)
            {
                if (!HasMatchingAtom(atom.Element, -atom.Position, tolerance)) return false;
            }
            return true;
        }

        /// <summary>
        /// Atoms on the axis within tolerance map onto themselves and are skipped; every other atom
        /// rotated by angleDegree must land on a same-element atom.
        /// </summary>
        private bool CheckRotationAxis(Vector3 axis, float angleDegree, float tolerance)
        {
            Quaternion q = Quaternion.AngleAxis(angleDegree, axis);
            foreach (AtomInfoStruct atom in _centeredAtoms)
            {
                if (Vector3.Distance(Vector3.Project(atom.Position, axis), atom.Position) < tolerance) continue;
                if (!HasMatchingAtom(atom.Element, q * atom.Position, tolerance)) return false;
            }
            return true;
        }

        /// <summary>
        /// Reflects each atom through the plane through the origin with this normal, p − 2(p·n)n.
        /// </summary>
        private bool CheckMirrorPlane(Vector3 planeNormal, float tolerance)
        {
            planeNormal.Normalize();
            foreach (AtomInfoStruct atom in _centeredAtoms)
            {
                float dot = Vector3.Dot(atom.Position, planeNormal);
                Vector3 mirrorPos = atom.Position - 2f * dot * planeNormal;
                if (!HasMatchingAtom(atom.Element, mirrorPos, tolerance)) return false;
            }
            return true;
        }

        /// <summary>
        /// Rotates each atom and then reflects it through the plane perpendicular to the axis; the
        /// reflection formula assumes a unit axis, which the candidate generator supplies.
        /// </summary>
        private bool CheckImproperAxis(Vector3 axis, float angleDegree, float tolerance)
        {
            Quaternion q = Quaternion.AngleAxis(angleDegree, axis);
            foreach (AtomInfoStruct atom in _centeredAtoms)
            {
                Vector3 rot = q * atom.Position;
                float dist = Vector3.Dot(rot, axis);
                Vector3 mirror = rot - 2f * dist * axis;
                if (!HasMatchingAtom(atom.Element, mirror, tolerance)) return false;
            }
            return true;
        }

        /// <summary>
        /// Linear scan for any atom of the same element within tolerance of targetPos; element
        /// strings are compared exactly.
        /// </summary>
        private bool HasMatchingAtom(string element, Vector3 targetPos, float tolerance)
        {
            foreach (AtomInfoStruct atom in _centeredAtoms)
            {
                if (atom.Element == element)
                {
                    if (Vector3.Distance(atom.Position, targetPos) <= tolerance) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Householder reflection I − 2nnᵀ in the 3×3 block; the normal is normalized first, and
        /// the fourth row and column stay as in the identity.
        /// </summary>
        internal static Matrix4x4 BuildMirrorMatrix(Vector3 normal)
        {
            normal = normal.normalized;

            // https://en.wikipedia.org/wiki/Transformation_matrix#Reflection_2
            Matrix4x4 mat = Matrix4x4.identity;
            mat.m00 = 1 - 2 * normal.x * normal.x;
            mat.m01 = -2 * normal.x * normal.y;
            mat.m02 = -2 * normal.x * normal.z;

            mat.m10 = -2 * normal.y * normal.x;
            mat.m11 = 1 - 2 * normal.y * normal.y;
            mat.m12 = -2 * normal.y * normal.z;

            mat.m20 = -2 * normal.z * normal.x;
            mat.m21 = -2 * normal.z * normal.y;
            mat.m22 = 1 - 2 * normal.z * normal.z;

            return mat;
        }

        public static Matrix4x4 BuildImproperRotationMatrix(float angleDeg, Vector3 axis)
        {
            Quaternion q = Quaternion.AngleAxis(angleDeg, axis);
            Matrix4x4 rot = Matrix4x4.Rotate(q);
            Matrix4x4 mirror = BuildMirrorMatrix(axis);

            // mirror · rot applies the rotation first and the reflection second to a column
            // vector; both share the same axis, so swapping the order gives the same matrix.
            return mirror * rot;
        }
    }
}
