/*
 * Stores a table of bond lengths keyed by pairs of atomic numbers, with one value per bond order:
 * single, aromatic, double and triple. The constructor fills the whole table in code and nothing
 * else is computed here. Every key puts the smaller atomic number first, so a caller has to order
 * the pair the same way; a lookup with (8, 6) finds nothing even though (6, 8) is present. A value
 * of 0.00 means that bond order has no listed length for the pair.
 */
using UnityEngine;
using System.Collections.Generic;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// 化學數值資料庫卡
    /// </summary>
    [CreateAssetMenu(fileName = "BondLengthData", menuName = "Chemistry/BondLengthData")]
    [System.Serializable]
    public class BondLengthDataSO : ScriptableObject
    {
        /// <summary>
        /// Key is (atom_a, atom_b) as atomic numbers. The value tuple is read positionally as
        /// single, aromatic, double, triple. The field is public and mutable, so other code can add
        /// or overwrite pairs after construction. Unity's serializer does not store Dictionary
        /// fields, so the asset file holds none of this data and the table exists only as the
        /// constructor builds it.
        /// </summary>
        public Dictionary<(int atom_a, int atom_b), (float single_bond_len, float aromatic_bond_len, float double_bond_len, float triple_bond_len)> bondLengths;

        /// <summary>
        /// The constructor runs whenever an instance is created, including when Unity loads the
        /// asset, so the table is rebuilt on every load. Dictionary.Add throws on a duplicate key,
        /// so a new pair must not repeat an existing one in either order.
        /// </summary>
        public BondLengthDataSO()
        {
            /* Periodic Table Bond Length Initialization */
            bondLengths = new Dictionary<(int atom_a, int atom_b), (float single_bond_len, float aromatic_bond_len, float double_bond_len, float triple_bond_len)>();

            // region-H
            bondLengths.Add((1, 1), (0.74f, 0.00f, 0.00f, 0.00f));   // H–H
            // All hydrogen rows list only a single-bond length. A request for a double bond such
            // as H–O (1, 8) returns 0.00, not a length.
            bondLengths.Add((1, 6), (1.10f, 0.00f, 0.00f, 0.00f));   // H–C
            bondLengths.Add((1, 7), (0.98f, 0.00f, 0.00f, 0.00f));   // H–N
            bondLengths.Add((1, 8), (0.94f, 0.00f, 0.00f, 0.00f));   // H–O
            bondLengths.Add((1, 9), (0.92f, 0.00f, 0.00f, 0.00f));   // H–F
            bondLengths.Add((1, 14), (1.45f, 0.00f, 0.00f, 0.00f));   // H–Si
            bondLengths.Add((1, 15), (1.38f, 0.00f, 0.00f, 0.00f));   // H–P
            bondLengths.Add((1, 16), (1.32f, 0.00f, 0.00f, 0.00f));   // H–S
            bondLengths.Add((1, 17), (1.27f, 0.00f, 0.00f, 0.00f));   // H–Cl
            bondLengths.Add((1, 35), (1.42f, 0.00f, 0.00f, 0.00f));   // H–Br
            bondLengths.Add((1, 53), (1.61f, 0.00f, 0.00f, 0.00f));   // H–I

            // region-C
            bondLengths.Add((6, 6), (1.54f, 1.39f, 1.34f, 1.21f));   // C–C
            // C–N has single, double and triple values but no aromatic value. For example, (6, 7)
            // gives double 1.26 and triple 1.15, while its aromatic field is 0.00.
            bondLengths.Add((6, 7), (1.46f, 0.00f, 1.26f, 1.15f));   // C–N
            bondLengths.Add((6, 8), (1.43f, 0.00f, 1.21f, 1.13f));   // C–O
            bondLengths.Add((6, 9), (1.41f, 0.00f, 0.00f, 0.00f));   // C–F
            bondLengths.Add((6, 14), (1.94f, 0.00f, 0.00f, 0.00f));   // C–Si
            bondLengths.Add((6, 15), (1.87f, 0.00f, 0.00f, 0.00f));   // C–P
            bondLengths.Add((6, 16), (1.81f, 0.00f, 0.00f, 0.00f));   // C–S
            bondLengths.Add((6, 17), (1.76f, 0.00f, 0.00f, 0.00f));   // C–Cl
            bondLengths.Add((6, 35), (1.91f, 0.00f, 0.00f, 0.00f));   // C–Br
            bondLengths.Add((6, 53), (2.10f, 0.00f, 0.00f, 0.00f));   // C–I

            // region-N
            bondLengths.Add((7, 7), (1.40f, 1.30f, 1.20f, 1.10f));   // N–N
            // N–O lists only single and double. Reading its triple slot gives 0.00.
            bondLengths.Add((7, 8), (1.36f, 0.00f, 1.15f, 0.00f));   // N–O
            bondLengths.Add((7, 9), (1.34f, 0.00f, 0.00f, 0.00f));   // N–F
            bondLengths.Add((7, 14), (1.87f, 0.00f, 0.00f, 0.00f));   // N–Si
            bondLengths.Add((7, 15), (1.80f, 0.00f, 0.00f, 0.00f));   // N–P
            bondLengths.Add((7, 16), (1.74f, 0.00f, 0.00f, 0.00f));   // N–S
            bondLengths.Add((7, 17), (1.69f, 0.00f, 0.00f, 0.00f));   // N–Cl
            bondLengths.Add((7, 35), (1.84f, 0.00f, 0.00f, 0.00f));   // N–Br
            bondLengths.Add((7, 53), (2.03f, 0.00f, 0.00f, 0.00f));   // N–I

            // region-O
            bondLengths.Add((8, 8), (1.48f, 0.00f, 1.21f, 0.00f));   // O–O
            // From oxygen onward every row except O–O lists single bonds only.
            bondLengths.Add((8, 9), (1.30f, 0.00f, 0.00f, 0.00f));   // O–F
            bondLengths.Add((8, 14), (1.83f, 0.00f, 0.00f, 0.00f));   // O–Si
            bondLengths.Add((8, 15), (1.76f, 0.00f, 0.00f, 0.00f));   // O–P
            bondLengths.Add((8, 16), (1.70f, 0.00f, 0.00f, 0.00f));   // O–S
            bondLengths.Add((8, 17), (1.65f, 0.00f, 0.00f, 0.00f));   // O–Cl
            bondLengths.Add((8, 35), (1.80f, 0.00f, 0.00f, 0.00f));   // O–Br
            bondLengths.Add((8, 53), (1.99f, 0.00f, 0.00f, 0.00f));   // O–I

            // region-F
            bondLengths.Add((9, 9), (1.28f, 0.00f, 0.00f, 0.00f));   // F–F
            bondLengths.Add((9, 14), (1.81f, 0.00f, 0.00f, 0.00f));   // F–Si
            bondLengths.Add((9, 15), (1.74f, 0.00f, 0.00f, 0.00f));   // F–P
            bondLengths.Add((9, 16), (1.68f, 0.00f, 0.00f, 0.00f));   // F–S
            bondLengths.Add((9, 17), (1.63f, 0.00f, 0.00f, 0.00f));   // F–Cl
            bondLengths.Add((9, 35), (1.78f, 0.00f, 0.00f, 0.00f));   // F–Br
            bondLengths.Add((9, 53), (1.97f, 0.00f, 0.00f, 0.00f));   // F–I

            // region-Si
            bondLengths.Add((14, 14), (2.34f, 0.00f, 0.00f, 0.00f));   // Si–Si
            bondLengths.Add((14, 15), (2.27f, 0.00f, 0.00f, 0.00f));   // Si–P
            bondLengths.Add((14, 16), (2.21f, 0.00f, 0.00f, 0.00f));   // Si–S
            bondLengths.Add((14, 17), (2.16f, 0.00f, 0.00f, 0.00f));   // Si–Cl
            bondLengths.Add((14, 35), (2.31f, 0.00f, 0.00f, 0.00f));   // Si–Br
            bondLengths.Add((14, 53), (2.50f, 0.00f, 0.00f, 0.00f));   // Si–I

            // region-P
            bondLengths.Add((15, 15), (2.20f, 0.00f, 0.00f, 0.00f));   // P–P
            bondLengths.Add((15, 16), (2.14f, 0.00f, 0.00f, 0.00f));   // P–S
            bondLengths.Add((15, 17), (2.09f, 0.00f, 0.00f, 0.00f));   // P–Cl
            bondLengths.Add((15, 35), (2.24f, 0.00f, 0.00f, 0.00f));   // P–Br
            bondLengths.Add((15, 53), (2.43f, 0.00f, 0.00f, 0.00f));   // P–I

            // region-S
            bondLengths.Add((16, 16), (2.08f, 0.00f, 0.00f, 0.00f));   // S–S
            bondLengths.Add((16, 17), (2.03f, 0.00f, 0.00f, 0.00f));   // S–Cl
            bondLengths.Add((16, 35), (2.18f, 0.00f, 0.00f, 0.00f));   // S–Br
            bondLengths.Add((16, 53), (2.37f, 0.00f, 0.00f, 0.00f));   // S–I

            // region-Cl
            bondLengths.Add((17, 17), (2.00f, 0.00f, 0.00f, 0.00f));   // Cl–Cl
            bondLengths.Add((17, 35), (2.13f, 0.00f, 0.00f, 0.00f));   // Cl–Br
            bondLengths.Add((17, 53), (2.32f, 0.00f, 0.00f, 0.00f));   // Cl–I

            // region-Br
            bondLengths.Add((35, 35), (2.28f, 0.00f, 0.00f, 0.00f));   // Br–Br
            bondLengths.Add((35, 53), (2.47f, 0.00f, 0.00f, 0.00f));   // Br–I

            // region-I
            bondLengths.Add((53, 53), (2.66f, 0.00f, 0.00f, 0.00f));   // I–I
        }
    }
}
