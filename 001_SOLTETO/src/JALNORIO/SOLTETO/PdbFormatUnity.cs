/*
 * Parses PDB-style text from a TextReader into a Molecule. The Molecule holds atoms, CONECT bonds,
 * HELIX and SHEET ranges, BIOMT matrices, and a map from every other record name to its text.
 * ReadMolecule reads one line at a time and picks a handler by the trimmed first six columns. It
 * stops at ENDMDL, at END, or at the end of the stream. Atom parsing fills SerialToAtomIndex,
 * which CONECT parsing checks, so a CONECT line only bonds atoms whose ATOM or HETATM lines came
 * before it. Fields are cut from fixed 1-based columns, and numbers are read with the invariant
 * culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// Has no fields of its own. Each ReadMolecule call builds and returns a new Molecule, so one
    /// instance can serve several reads.
    /// </summary>
    public class PdbFormatUnity
    {
        /*
         * 內部資料結構
         */
        public class Molecule
        {
            /// <summary>
            /// Atoms in the order their lines were read. A position in this list is the atom index
            /// that SerialToAtomIndex stores, and 1024 is only the initial capacity.
            /// </summary>
            public readonly List<Atom> Atoms = new List<Atom>(1024);
            /// <summary>
            /// Holds each atom pair at most once, keyed by serial numbers rather than list indices,
            /// with SerialA the smaller serial.
            /// </summary>
            public readonly List<Bond> Bonds = new List<Bond>(1024);
            public string Title;
            /// <summary>
            /// HELIX and SHEET ranges in file order. Residue numbers are as written in the file, or
            /// 0 where a field did not parse.
            /// </summary>
            public readonly List<SecondaryStructureData> SecondaryStructures = new List<SecondaryStructureData>();
            /// <summary>
            /// One 4x4 matrix for every three BIOMT rows read under REMARK 350.
            /// </summary>
            public readonly List<Matrix4x4> BiomtMatrices = new List<Matrix4x4>();

            /// <summary>
            /// Can only be set, never cleared. ReadMolecule sets it at the start and again before
            /// returning.
            /// </summary>
            public bool ChainsPerceived { get; private set; }
            public void SetChainsPerceived() => ChainsPerceived = true;

            /// <summary>
            /// True only between BeginModify and EndModify. Every return path of ReadMolecule
            /// leaves it false.
            /// </summary>
            public bool IsModifying { get; private set; }
            public void BeginModify() => IsModifying = true;
            public void EndModify() => IsModifying = false;
            public int NumAtoms => Atoms.Count;
            /// <summary>
            /// ReadMolecule keys this by the trimmed record name, compared without case, so "Title"
            /// and "TITLE" share one entry.
            /// </summary>
            public readonly Dictionary<string, string> PairData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// A serial seen twice maps to the later atom, while the earlier atom stays in Atoms.
            /// </summary>
            public readonly Dictionary<int, int> SerialToAtomIndex = new Dictionary<int, int>(1024);
            public void ClearVirtualBondData()
            {
                // 最小版：CONECT 直接寫入 Bonds
                // 若未來要區分 virtual/real bonds，再擴充 Bond struct
            }

            public void ConnectTheDots()
            {
                // 最小版先不做推測連線
                // 這一個版本只保留 API 存在
                // 之後若需要，可再實作 distance-based stub
            }

            public void PerceiveBondOrders()
            {
                // 初版不做 bond order perception
                // 若本地 Geometonator 流程強依賴它，再補這一塊
            }

            public void AssignTypicalImplicitHydrogens()
            {
                // 最小版不補 implicit hydrogens
                // 若你後面要量子化學輸出或 valence 檢查，再做
            }
            public bool HasPairData(string key)
            {
                return PairData.ContainsKey(key);
            }

            public string GetPairData(string key)
            {
                // Returns null for a key that was never set.
                return PairData.TryGetValue(key, out string value) ? value : null;
            }

            public void SetPairData(string key, string value)
            {
                // Overwrites any earlier value. ReadMolecule does its own joining for repeated
                // records before calling this.
                PairData[key] = value;
            }
        }

        /// <summary>
        /// One ATOM or HETATM line. Position keeps the file's x, y and z in that order.
        /// </summary>
        public struct Atom
        {
            public int Serial;
            public bool IsHetatm;
            public string AtomName;
            public string ResName;
            public char ChainId;
            public string ResNumString;
            public char InsertionCode;
            public string SegName;
            public string Element;
            public int FormalCharge;
            public float Occupancy;
            public Vector3 Position;
            /// <summary>
            /// 1 for atoms before the first TER line, 2 after it, and so on, counting every record
            /// that starts with TER.
            /// </summary>
            public int ChainNum;
        }

        /// <summary>
        /// SerialA is always smaller than SerialB, since equal serials are skipped and the pair is
        /// stored as min and max.
        /// </summary>
        public struct Bond
        {
            public int SerialA;
            public int SerialB;
            public int Order; // 這一版先固定讀AIO原始寫法
        }

        public enum SecondaryStructureType
        {
            None,
            Helix,
            Strand
        }

        public struct SecondaryStructureData
        {
            public SecondaryStructureType Type;
            public char ChainId;
            public int StartResidue;
            public int EndResidue;
            /// <summary>
            /// Read from columns 39–40 of a HELIX line. Strands leave it at 0.
            /// </summary>
            public int HelixClass;
        }
        /*
         * 公開入口
         * 對應原始 ReadMolecule(...)
        */
        public bool ReadMolecule(
            TextReader reader,
            string title,
            out Molecule mol,
            out bool ateEnd,
            bool ignoreConect = false,
            bool disableBonding = false,
            bool singleBondsOnly = false)
        {
            // 對應 QS_ASSERT(!ateEnd || !reader.peek());
            // ateEnd 本來是 out 欄位，一進來先清掉
            mol = new Molecule();
            ateEnd = false;

            // mol is already assigned, so a null reader still hands back an empty Molecule along
            // with false.
            if (reader == null)
            {
                return false;
            }

            mol.Title = title ?? "";

            // 對應 setChainsPerceived()
            mol.SetChainsPerceived();

            // 對應 string qar_name = "Chain 1";
            int chainNum = 1;

            // 先把 molecule 標記成 modifying
            // 這一版我們就算幾乎不用 OpenBabel mol，也先保留語意
            mol.BeginModify();

            // 對應 Matrix<float,4,4> mat = id; int matrix_row = 0;
            Matrix4x4 currentMat = Matrix4x4.identity;
            // Carried between lines by ref, so the three rows of one matrix may sit on separate
            // REMARK lines, even with other lines between them.
            int matrixRow = 0;


            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrEmpty(line))
                {
                    // 對應 C++: if (line.size() == 0) continue;
                    continue;
                }

                // 對應: assert (line.size() >= 6);
                // A line shorter than the record-name field (a bare "END", as most files end) is
                // padded so that it is read as its record.
                if(line.Length < 6)
                {
                    line = line.PadRight(6);
                }

                // 這裡的想法是先讀前 6 欄作為 record name
                string record = line.Substring(0, 6).Trim();

                // 對應:
                //   if (Rrecord[1] == "ENDMDL")
                if (EqRecord(record, "ENDMDL"))
                {
                    // Checked before the END prefix test below, because "ENDMDL" also starts with
                    // "END". Breaking here leaves the lines after this model in the reader for a
                    // later call.
                    ateEnd = true;
                    break;
                }

                // 對應:
                //   if (Rrecord[1] == "END")
                if (StartsWithRecord(record, "END"))
                {
                    string endLine;
                    // After END, or any record starting with END other than ENDMDL, lines are read
                    // and dropped up to and including the next ENDMDL line, or to the end of the
                    // stream.
                    while ((endLine = reader.ReadLine()) != null)
                    {
                        if (endLine.Length >= 6 && endLine.Substring(0, 6).Trim().Equals("ENDMDL", StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }
                    }
                    ateEnd = true;
                    break;
                }

                // 對應:
                //   else if (Rrecord[1].find("TER") == 0)
                if (StartsWithRecord(record, "TER"))
                {
                    // 對應: qar_alt = '1' + ++chain_cnt;
                    // 這版 chainNum 直接表示第幾個 chain
                    chainNum++;
                }

                // 對應:
                //   else if (Rrecord[1].find("ATOM") == 0 || Rrecord[1] == "HETATM")
                else if (StartsWithRecord(record, "ATOM") || EqRecord(record, "HETATM"))
                {
                    // 對應: done = readAtomRecord(...);
                    if (!ParseAtomRecord(line, mol, chainNum))
                    {
                        // The line is skipped and reading continues. Lines shorter than 54
                        // characters, or with a non-numeric serial or coordinate, fail this way.
                        Debug.LogWarning("ReadMolecule: WARNING: Problems reading a ATOM/HETATM record.");
                    }
                }

                // 對應:
                //   else if (Rrecord[1] == "CONECT")
                else if (EqRecord(record, "CONECT"))
                {
                    // 對應: if (!ignoreConect) readConectRecord(...)
                    if (!ignoreConect)
                    {
                        // The result is ignored, so a CONECT line that names an atom not yet read
                        // just yields fewer bonds.
                        ParseConectRecord(line, mol);
                    }
                }

                // 對應 HELIX
                else if (StartsWithRecord(record, "HELIX"))
                {
                    ParseHelixRecord(line, mol);
                }

                // 對應 SHEET
                else if (StartsWithRecord(record, "SHEET"))
                {
                    ParseSheetRecord(line, mol);
                }

                // 對應最後那段:
                // else { ... pop_front(); strip blank; pin.SetPairData(key, value); }
                // 這是通用 PairData 收集
                // 範例: HEADER / TITLE / COMPND / SOURCE / WARNING / REMARK など
                else
                {
                    // 對應 REMARK 350 (BIOMT)
                    if (StartsWithRecord(record, "REMARK"))
                    {
                        // Columns 8–10 hold the remark number. Because no else follows, a BIOMT
                        // line parsed here is also stored in PairData below under the key REMARK.
                        if (line.Length >= 10 && line.Substring(7, 3) == "350")
                        {
                            if (line.Contains("BIOMT1") || line.Contains("BIOMT2") || line.Contains("BIOMT3"))
                            {
                                ParseBiomtRecord(line, mol, ref currentMat, ref matrixRow);
                            }
                        }
                    }

                    // 對應:
                    //   else if (Rrecord[1] == "CRYST1")
                    //     /* Do nothing */
                    if (!EqRecord(record, "CRYST1"))
                    {
                        // key 使用 trim 過的 record 名稱
                        string key = record;

                        // 對應: string dat(line.begin()+6, line.end());
                        string value = (line.Length > 6) ? line.Substring(6) : string.Empty;

                        if (!mol.HasPairData(key))
                        {
                            // The value is everything after column 6, left untrimmed, so spacing
                            // inside it is kept.
                            mol.SetPairData(key, value);
                        }
                        else
                        {
                            // 對應 C++:
                            // string pinned_dat(pin.GetPairData(key));
                            // pinned_dat += "\n";
                            // pinned_dat += dat;
                            // pin.SetPairData(key, pinned_dat);

                            string pinned = mol.GetPairData(key);
                            // Repeated records are joined with newlines, first line first. Two
                            // TITLE lines therefore give one "TITLE" entry holding both texts.
                            mol.SetPairData(key, pinned + "\n" + value);
                        }
                    }
                }
            }

            /*
             * 到這裡，逐行主迴圈結束
             */
            if (mol.NumAtoms == 0)
            {
                // Without atoms, neither the bond steps nor the trailing blank-line skip are
                // reached.
                mol.EndModify();
                // Returns ateEnd. An empty stream gives false, while a stream holding only "END"
                // gives true with no atoms, so true alone does not mean atoms were read.
                return ateEnd;
            }

            AssignBondsStub(mol);

            /*
                原始 PDB 程式在這裡會做：

                1. ConnectTheDots()
                2. PerceiveBondOrders()
                3. 若 singleBondsOnly，CorrectForPH()
                4. PerceiveChains()
                5. AssignPolarHydrogens()

                由於你目前的真正需求只是：
                - Unity mesh loader
                - 不依賴 OpenBabel

                所以最小版本建議直接略過這些 chemistry perception
            */

            mol.EndModify();

            /*
             * 後面保留與原始語意類似的收尾流程
             */
            mol.ClearVirtualBondData();

            // 原始邏輯:
            // if(!disableBonding)
            //   mol.ConnectTheDots();
            if (!disableBonding)
            {
                mol.ConnectTheDots();
            }

            // 原始邏輯:
            // if(!singleBondsOnly)
            //   PerceiveBondOrders(mol);
            // 以及 singleBondsOnly 時還有 ConvertSingleBondsToDouble / CorrectForPH
            // 最小版本這裡全部略過，保留結構
            if (!singleBondsOnly)
            {
                if (!disableBonding)
                {
                    mol.PerceiveBondOrders();
                }
            }

            mol.SetChainsPerceived();
            mol.AssignTypicalImplicitHydrogens();

            // 對應：
            //   m_pReadMol->EatEmptyLines(is);
            //   return !m_pReadMol->EndOfMoleculeData(is);
            EatTrailingBlankLines(reader);

            // 回傳語意：
            //   只要成功讀到一個 molecule，就 return true
            //   ateEnd 則另外表示是否已明確吃到檔尾分隔
            return true;
        }

        /*
         * 以 1-based 欄位位置取出固定寬度欄位字串，超出行尾則截短
         */
        private string GetRecordString(string line, int start1, int len)
        {
            int begin = start1 - 1;
            if (begin >= line.Length) return "";
            // Uses a 1-based start column. On a 25-character line, start1 22 with len 4 covers
            // 0-based 21–24. On a 23-character line only the 2 characters at 21–22 come back, and
            // a start past the end gives "".
            int take = Math.Min(len, line.Length - begin);
            return line.Substring(begin, take);
        }

        /*
         * 輔助方法: (英譯...主要是參考原代碼的思路)
         * Parse HELIX record: reads helix secondary structure, column extraction replicated from the C++ substr(col-1, len) method.
         * @param line: Source line string
         * @param mol: Where secondary structure data is stored
         */
        private void ParseHelixRecord(string line, Molecule mol)
        {
            // 38 characters reach the end-residue field at columns 34–37. The class field at 39–40
            // may still be missing, in which case its parse fails and leaves 0.
            if (line.Length < 38) return;
            char chain = GetRecordString(line, 20, 1).Length > 0 ? GetRecordString(line, 20, 1)[0] : ' ';
            int startRes = 0, endRes = 0, helixClass = 0;
            // Chain is at column 20, start residue at 22–25, end residue at 34–37. A failed
            // TryParse sets its target to 0.
            int.TryParse(GetRecordString(line, 22, 4).Trim(), out startRes);
            int.TryParse(GetRecordString(line, 34, 4).Trim(), out endRes);
            int.TryParse(GetRecordString(line, 39, 2).Trim(), out helixClass);

            mol.SecondaryStructures.Add(new SecondaryStructureData
            {
                Type = SecondaryStructureType.Helix,
                ChainId = chain,
                StartResidue = startRes,
                EndResidue = endRes,
                HelixClass = helixClass
            });
        }

        /*
         * 輔助方法: (英譯...主要是參考原代碼的思路)
         * Parse SHEET record: reads beta-sheet secondary structure information,
         * column extraction replicated from the C++ substr(col-1, len) method.
         * @param line: Source line string
         * @param mol: Provided molecule container
         */
        private void ParseSheetRecord(string line, Molecule mol)
        {
            // Needs 37 characters to reach the end-residue field. Chain is at column 22, start
            // residue at 23–26, end residue at 34–37.
            if (line.Length < 37) return;

            char chain = GetRecordString(line, 22, 1).Length > 0 ? GetRecordString(line, 22, 1)[0] : ' ';
            int startRes = 0, endRes = 0;
            int.TryParse(GetRecordString(line, 23, 4).Trim(), out startRes);
            int.TryParse(GetRecordString(line, 34, 4).Trim(), out endRes);

            mol.SecondaryStructures.Add(new SecondaryStructureData
            {
                Type = SecondaryStructureType.Strand,
                ChainId = chain,
                StartResidue = startRes,
                EndResidue = endRes
            });
        }

        /*
         * 輔助方法: (英譯...以適配unity的一些便捷方法)
         * Parse BIOMT record from REMARK 350 using int currentRow as a counter, constructing from a 3x4 region to 4x4 Matrix4x4
         * from floating point fields [ "REMARK 350   BIOMT1   1  1.0 0.0 0.0 0.0" ].
         * @param line: Source line string
         * @param mol: Provided molecule container
         */
        private void ParseBiomtRecord(string line, Molecule mol, ref Matrix4x4 currentMatrix, ref int currentRow)
        {
            // Fields are found by splitting on spaces, tabs and carriage returns, not by columns,
            // so the four numbers must be the fifth to eighth tokens.
            string[] parts = line.Split(new[] { ' ', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            
            // C++ 原邏輯: qar.substr(21/26/36/46, 8), m(r, 0~3)
            // parts[0]="REMARK", parts[1]="350", parts[2]="BIOMT1", parts[3]=序號, parts[4]~parts[6]=矩陣列, parts[7]=平移量
            
            if (parts.Length >= 8)
            {
                if (float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float m0) &&
                    float.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float m1) &&
                    float.TryParse(parts[6], NumberStyles.Float, CultureInfo.InvariantCulture, out float m2) &&
                    float.TryParse(parts[7], NumberStyles.Float, CultureInfo.InvariantCulture, out float tx))
                {
                    // Rows fill in the order lines arrive, since the 1/2/3 in the BIOMT label is
                    // not read. A line whose four numbers do not all parse leaves the row counter
                    // unchanged.
                    currentMatrix[currentRow, 0] = m0;
                    currentMatrix[currentRow, 1] = m1;
                    currentMatrix[currentRow, 2] = m2;
                    currentMatrix[currentRow, 3] = tx;

                    currentRow++;

                    // After the third row, the bottom row is set to 0 0 0 1 and the matrix is
                    // stored. Matrix4x4 is a struct, so resetting currentMatrix afterwards leaves
                    // the stored copy as it was.
                    if (currentRow == 3)
                    {
                        currentMatrix[3, 0] = 0f;
                        currentMatrix[3, 1] = 0f;
                        currentMatrix[3, 2] = 0f;
                        currentMatrix[3, 3] = 1f;

                        mol.BiomtMatrices.Add(currentMatrix);
                        
                        currentMatrix = Matrix4x4.identity;
                        currentRow = 0;
                    }
                }
            }
        }
        private bool ParseAtomRecord(string line, Molecule mol, int chainNum)
        {
            // Same slicing as GetRecordString, applied to the captured line.
            string GetRange(int start1, int len)
            {
                int begin = start1 - 1;
                if (begin >= line.Length) return "";
                int take = Math.Min(len, line.Length - begin);
                return line.Substring(begin, take);
            }
            /*
             * 基本長度檢查
             */
            if (line.Length < 54)
            {
                return false;
            }

            bool isHetatm = line.StartsWith("HETATM", StringComparison.OrdinalIgnoreCase);

            int serial;
            // Serial comes from columns 7–11. A blank or non-numeric serial rejects the whole
            // line.
            if (!int.TryParse(GetRange(7, 5).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out serial))
                return false;

            string atomName = GetRange(13, 4).Trim();

            // Residue name comes from columns 18–20, and a blank name becomes "UNK".
            string resName = GetRange(18, 3).Trim();
            if (string.IsNullOrWhiteSpace(resName))
                resName = "UNK";

            char chainId = (GetRange(22, 1).Length > 0) ? GetRange(22, 1)[0] : ' ';
            // Residue number comes from columns 23–26 and is kept as untrimmed text.
            string resNum = GetRange(23, 4);

            char icode = (GetRange(27, 1).Length > 0) ? GetRange(27, 1)[0] : ' ';
            // A blank insertion code at column 27 is stored as '\0'.
            if (icode == ' ') icode = '\0';

            float x, y, z;
            // x comes from columns 31–38, y from 39–46 and z from 47–54. Each is trimmed and
            // parsed with the invariant culture.
            if (!TryParseFloat(GetRange(31, 8), out x)) return false;
            if (!TryParseFloat(GetRange(39, 8), out y)) return false;
            if (!TryParseFloat(GetRange(47, 8), out z)) return false;

            float occupancy = 1.0f;
            // Columns 55–60 are read only when the line has at least 60 characters. A missing or
            // unparsable field leaves 1. Values outside (0, 1] are replaced by 1, so 0.00 and 1.50
            // become 1 while 0.50 is kept.
            if (line.Length >= 60)
            {
                float occ;
                if (TryParseFloat(GetRange(55, 6), out occ))
                {
                    occupancy = occ;

                    if (occupancy <= 0f || occupancy > 1f)
                        occupancy = 1f;
                }
            }

            string segName = "";
            // Segment name comes from columns 73–76, only on lines of at least 76 characters. Four
            // blanks become "".
            if (line.Length >= 76)
            {
                segName = GetRange(73, 4);
                if (segName == "    ") segName = "";
            }

            string element = "";
            bool hasExplicitElementColumn = false;

            // PDB columns 77–78 (1-based)
            if (line.Length >= 78)
            {
                element = GetRange(77, 2);
                element = element.Trim();

                if (element.Length == 1 && char.IsLetter(element[0]))
                {
                    element = element.ToUpperInvariant();
                    hasExplicitElementColumn = true;
                }
                else if (element.Length == 2 &&
                         char.IsLetter(element[0]) &&
                         char.IsLetter(element[1]))
                {
                    element =
                        char.ToUpperInvariant(element[0]).ToString() +
                        char.ToLowerInvariant(element[1]);

                    hasExplicitElementColumn = true;
                }
            }

            if (!hasExplicitElementColumn)
            {
                element = GuessElementFromAtomName(atomName);
            }

            int formalCharge = 0;

            // PDB columns 79–80 (1-based)
            if (line.Length >= 80)
            {
                // Charge comes from columns 79–80 in digit-then-sign form, so "2-" gives -2 and
                // "1+" gives 1. Other forms, such as "+1" or a lone digit, leave 0.
                string chargeText = GetRange(79, 2).Trim();

                if (chargeText.Length == 2 &&
                    char.IsDigit(chargeText[0]))
                {
                    if (chargeText[1] == '+' || chargeText[1] == '-')
                    {
                        int magnitude = chargeText[0] - '0';
                        formalCharge =
                            (chargeText[1] == '+') ? magnitude : -magnitude;
                    }
                }
            }

            Atom atom = new Atom
            {
                Serial = serial,
                IsHetatm = isHetatm,
                AtomName = atomName,
                ResName = resName,
                ChainId = chainId,
                ResNumString = resNum,
                InsertionCode = icode,
                SegName = segName,
                Element = element,
                FormalCharge = formalCharge,
                Occupancy = occupancy,
                Position = new Vector3(x, y, z),
                ChainNum = chainNum
            };

            int atomIndex = mol.Atoms.Count;
            mol.Atoms.Add(atom);
            // Registers the serial once the atom is added, so CONECT lines read later can find it.
            mol.SerialToAtomIndex[serial] = atomIndex;

            return true;
        }

        /*
         * 基本解析 int 時容錯使用
         */
        private bool ReadIntegerFromRecord(string line, int column1Based, out int target)
        {
            // target is 0 whenever false is returned.
            target = 0;

            int index = column1Based - 1;

            if (index < 0 || index >= line.Length)
                return false;

            // Reads at most five characters, the width of a CONECT serial field, and fewer near
            // the end of the line.
            int length = Math.Min(5, line.Length - index);

            string text = line.Substring(index, length);

            if (string.IsNullOrWhiteSpace(text))
                return false;

            return int.TryParse(
                text.Trim(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out target);
        }




        /*
         * 解析 CONECT record，建立 bonds
         * 重複出現的同一個 serial 代表 bond order 疊加
         */
        private bool ParseConectRecord(string line, Molecule mol)
        {
            int serial1;
            // The first serial, at columns 7–11, must belong to an atom already read. Otherwise no
            // bond is made from this line.
            if (!ReadIntegerFromRecord(line, 7, out serial1))
                return false;

            if (!mol.SerialToAtomIndex.ContainsKey(serial1))
                return false;

            // Start columns of the four bonded-atom fields, each five characters wide.
            int[] cols =
            {
                12,
                17,
                22,
                27
            };

            int[] values = new int[5];
            bool[] valid = new bool[5];

            for (int i = 0; i < 4; i++)
            {
                valid[i] =
                    ReadIntegerFromRecord(
                        line,
                        cols[i],
                        out values[i]);
            }

            // A CONECT line with no partner field is accepted without adding bonds.
            if (!valid[0])
                return true;

            // The loop stops at the first blank or unparsable field, so fields after a gap are
            // never read.
            for (int i = 0; i < 4 && valid[i]; i++)
            {
                int serial2 = values[i];

                // An unknown partner ends the line with false, but bonds already added from
                // earlier fields of this line stay.
                if (!mol.SerialToAtomIndex.ContainsKey(serial2))
                    return false;

                int repeat = 0;

                // Equal neighbouring serials raise the order, and i skips past the repeats.
                // "CONECT 1 2 2 3" gives bond 1–2 with order 2 and bond 1–3 with order 1.
                while (
                    i + repeat + 1 < 4 &&
                    valid[i + repeat + 1] &&
                    values[i + repeat] == values[i + repeat + 1])
                {
                    repeat++;
                }

                int order = repeat + 1;
                i += repeat;

                int a = serial1;
                int b = serial2;

                // A self-reference is skipped only after i has moved past its repeats.
                if (a == b)
                    continue;

                int minSerial =
                    Math.Min(a, b);

                int maxSerial =
                    Math.Max(a, b);

                // Ordering the pair as min and max lets the listing from either atom find the same
                // bond.
                int found =
                    FindBondIndex(
                        mol.Bonds,
                        minSerial,
                        maxSerial);

                if (found < 0)
                {
                    mol.Bonds.Add(
                        new Bond
                        {
                            SerialA = minSerial,
                            SerialB = maxSerial,
                            Order = order
                        });
                }
                else
                {
                    Bond existing =
                        mol.Bonds[found];

                    // Both ends list each bond, so a second listing keeps the higher order
                    // instead of adding up (a single bond listed from each atom stays order 1).
                    existing.Order = Math.Max(existing.Order, order);
                    // Bond is a struct, so the changed copy has to be written back into the list.
                    mol.Bonds[found] =
                        existing;
                }
            }

            return true;
        }

        /*
         *  PDB 雖然其實是「固定欄位格式」，但老檔案裡經常有一些相容性問題，所以你原始程式才會有這幾個 helper
         */
        /*
         * 解決  `record` 一開始要做的「逐行判斷」
         */
        private bool EqRecord(string record, string expected)
        {
            // Case-insensitive match against the whole trimmed record name.
            return record.Equals(expected, StringComparison.OrdinalIgnoreCase);
        }

        private bool StartsWithRecord(string record, string expectedPrefix)
        {
            // Prefix match, so "END" also catches "ENDMDL". This is why ReadMolecule tests ENDMDL
            // first.
            return record.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /*
         *  數值欄位解析
         *  這是 PDB parser 最容易出 bug 的地方
         *  PDB 坐標欄位是固定寬度，不是「看起來有數字就好」。
         *  所以一定要用欄位切片
         */
        /* 這些是固定格式數值欄位：
         * serial number
         * coordinates
         * occupancy
         * formal charge
         * 我們會：
         * 先把欄位切出來
         * 嚴格 Trim()
         * TryParse
         * 失敗就直接讓該行解析失敗
         * 這裡要注意，不要用 float.Parse 直接硬做。
         */
        /*
         * 字格數取得to float的方法簡化
         */
        private bool TryParseFloat(string s, out float v)
        {
            // Trims, then parses with the invariant culture, so the decimal mark is '.' in any
            // locale. A blank field fails.
            return float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /*
         * 在 list<bond> 查詢是否已存在bond
         */
        private int FindBondIndex(List<Bond> bonds, int serialMin, int serialMax)
        {
            // Linear scan, so each CONECT entry costs time in proportion to the bonds stored so
            // far. Callers pass the serials already in min, max order.
            for (int i = 0; i < bonds.Count; i++)
            {
                if (bonds[i].SerialA == serialMin && bonds[i].SerialB == serialMax)
                {
                    return i;
                }
            }
            return -1;
        }

        /*
         * 猜測的 element 名稱 stub
         */
        private string GuessElementFromAtomName(string atomName)
        {
            if (string.IsNullOrWhiteSpace(atomName))
                return "";

            string s = atomName.Trim();

            /*
             * 跳過前面如 1H / 2HB / 3O 這種甲原子編號
             */
            int i = 0;
            // Leading digits are skipped, so "1HB" yields "H". A name made only of digits yields
            // "".
            while (i < s.Length && char.IsDigit(s[i]))
                i++;

            if (i >= s.Length)
                return "";

            char c0 = s[i];
            char c1 = (i + 1 < s.Length) ? s[i + 1] : '\0';

            if (!char.IsLetter(c0))
                return "";

            // A second letter counts only when it is lowercase, so "Cl" gives "Cl" but the
            // upper-case name "CA" gives "C".
            if (char.IsLetter(c1) && char.IsLower(c1))
            {
                return "" + char.ToUpperInvariant(c0) + char.ToLowerInvariant(c1);
            }

            return char.ToUpperInvariant(c0).ToString();
        }
        /*
         * 原始程式的註解是在說 AIO 檔老版本會有 atoms 沒有 bond data 的狀況，所以要先猜一組 bonds。
         * 這個 stub 版本先什麼都不做，方便你先驗證 parser + 資料接口
         * 
         * 後面你要做量子化學封裝時，才把它換成：
         *   按照距離關係 推測連接的 原子鍵
         */
        private void AssignBondsStub(Molecule mol)
        {
        }

        /*
         * 對應原始：
         *   m_pReadMol->EatEmptyLines(is);
         * 只是用來吃掉尾端空白行，對 mesh 結構與 bond 建立沒有幫助。
         */
        private void EatTrailingBlankLines(TextReader reader)
        {
            while (true)
            {
                // Only lines that begin with a line break are consumed. A line holding spaces or
                // any other character ends the loop and stays in the reader.
                int ch = reader.Peek();
                if (ch == -1)
                    break;
                if (ch == '\n' || ch == '\r')
                {
                    reader.ReadLine();
                    continue;
                }
                break;
            }
        }
    }
}
