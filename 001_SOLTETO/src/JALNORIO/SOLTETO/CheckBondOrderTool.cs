/*
 * Looks up the bond type between two atom indices set in the Inspector for the active molecule,
 * after checking that both atoms exist. It also turns atom names that end in digits into 0-based
 * indices, and logs its two bond-order tables with 1-based atom numbers, the inverse of that
 * conversion.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JALNORIO.SOLTETO { 
    public class CheckBondOrderTool : MonoBehaviour
    {
        public static CheckBondOrderTool Instance { get; private set; }

        public Dictionary<(int, int), float> bondOrders_Molecule1 = new Dictionary<(int, int), float>();
        public Dictionary<(int, int), float> bondOrders_Molecule2 = new Dictionary<(int, int), float>();

        public int queryAtomAIndex = 0;
        public int queryAtomBIndex = 1;

        public void CheckBondOrder()
        {
            FileIOReader manager = FileIOReader.Instance;
            int moleculeIndex = manager.ActiveMoleculeIndex;
            MoleculeData data = manager.MoleculeDatas[moleculeIndex];

            int selctedAtomA = queryAtomAIndex;
            int selctedAtomB = queryAtomBIndex;
            // Atoms are matched by their index field, not their list position. The empty check
            // comes first because Min and Max throw on an empty sequence. The logged lowest and
            // highest indices only bound the valid values, since indices between them may be
            // absent.
            bool hasAtomA = data.MoleculeParsedAtomList.Any(a => a.index == selctedAtomA);
            bool hasAtomB = data.MoleculeParsedAtomList.Any(a => a.index == selctedAtomB);

            if (!hasAtomA || !hasAtomB)
            {
                if (data.MoleculeParsedAtomList.Count == 0)
                {
                    Debug.LogWarning("目前沒有任何原子資料可查詢。");
                    return;
                }

                int minIndex = data.MoleculeParsedAtomList.Min(a => a.index);
                int maxIndex = data.MoleculeParsedAtomList.Max(a => a.index);

                Debug.LogWarning($"無效的原子編號：A={selctedAtomA} 存在:{hasAtomA}，B={selctedAtomB} 存在:{hasAtomB}。有效索引大致範圍：{minIndex} ~ {maxIndex}");
                return;
            }

            // 用 bondTypes 查詢
            if (data.TryGetBondType(selctedAtomA, selctedAtomB, out float currentBondType))
            {
                Debug.Log($"查詢結果：Atom[{selctedAtomA}] - Atom[{selctedAtomB}] Bond Order = {currentBondType}");
            }
            else
            {
                Debug.Log($"Atom[{selctedAtomA}] - Atom[{selctedAtomB}] 沒有鍵型態（Bond Order = 0 或未設定）。");
            }
        }

        void Awake()
        {
            // Keeps the first instance across scene loads; later copies destroy their GameObject.
            if (Instance != null)
            {
                Destroy(gameObject);
            }
            else
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
            }
        }

        public int ExtractAtomIndex(string atomName)
        {
            // Takes the digits at the end of the name and subtracts one: "C12" gives 11 and "C1"
            // gives 0. A name without trailing digits, such as "C12a", or digits too large for an
            // int gives -1, and so does "C0".
            Match match = Regex.Match(atomName, @"(\d+)$");
            if (match.Success && int.TryParse(match.Groups[1].Value, out int parsedIndex))
            {
                // 轉成 0-based index 再回傳
                return parsedIndex - 1;
            }

            return -1; // 解析失敗時的預設值
        }

        public void PrintBondOrders()
        {
            Debug.Log("=== Molecule_1 Bond Orders ===");
            foreach (var entry in bondOrders_Molecule1)
            {
                // Adding 1 turns the stored 0-based keys into the numbering that ExtractAtomIndex
                // parses.
                Debug.Log($"Bond between Atom[{entry.Key.Item1 + 1}] and Atom[{entry.Key.Item2 + 1}] = {entry.Value}");
            }

            Debug.Log("=== Molecule_2 Bond Orders ===");
            foreach (var entry in bondOrders_Molecule2)
            {
                Debug.Log($"Bond between Atom[{entry.Key.Item1 + 1}] and Atom[{entry.Key.Item2 + 1}] = {entry.Value}");
            }
        }
    }
}
