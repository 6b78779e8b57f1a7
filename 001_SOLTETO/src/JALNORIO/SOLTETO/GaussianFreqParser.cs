/*
 * Reads a Gaussian frequency log into a ParseResult holding atoms and vibration modes. Parse only
 * loads the file and hands its text to ParseText, turning any exception into an error result.
 * ParseText takes the atoms from the last orientation table. It then walks every
 * normal-coordinates section, skipping those headed by Coord/Atom/Element and reading the rest in
 * column chunks, where each column becomes one VibrationMode whose displacements line up
 * one-to-one with the atoms list. Helpers split lines on spaces and tabs and parse numbers in the
 * invariant culture, turning bad tokens into 0 or -1 instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// 解析 Gaussian .log 檔中的振動（freq）資料。
    ///
    ///   - 原子座標取自最後一個 Standard/Input orientation 區塊
    ///   - 依序解析每個 normal coordinates 區塊中的振動模式，每個 chunk 的格式：
    ///       Frequencies --  255.0208  256.5131  274.9508
    ///       Red. masses --    1.3173    1.1513    1.5810
    ///       Frc consts  --    0.0521    0.0461    0.0726
    ///       IR Inten    --    7.3208    0.9406    7.8416
    ///       Atom  AN      X      Y      Z        X      Y      Z        X      Y      Z
    ///         1   6      ...
    ///   - 以 "Coord ... Atom ... Element" 為標題的 Modified 區塊會被略過
    /// </summary>
    public static class GaussianFreqParser
    {
        /// <summary>讀取檔案並解析。</summary>
        public static ParseResult Parse(string filePath, ChemicalElementsDataSO elementsData)
        {
            // The result starts with success false, so the catch only has to fill in error.
            ParseResult result = new ParseResult();
            try
            {
                string text = System.IO.File.ReadAllText(filePath);
                // Parse problems come back as a result, not as an exception; the catch turns a
                // read failure such as a missing file into success false with the exception
                // message appended.
                return ParseText(text, elementsData);
            }
            catch (Exception e)
            {
                result.success = false;
                result.error = "讀取檔案失敗: " + e.Message;
                return result;
            }
        }

        /// <summary>直接解析字串內容。</summary>
        public static ParseResult ParseText(string text, ChemicalElementsDataSO elementsData)
        {
            // Every early return below leaves success false and sets only error, and atoms may
            // already be filled when a later step fails.
            ParseResult result = new ParseResult();
            if (string.IsNullOrEmpty(text))
            {
                result.error = "檔案內容為空";
                return result;
            }

            // Converting CRLF and lone CR to LF makes the single split on '\n' give one entry per
            // line for any line-ending style.
            text = text.Replace("\r\n", "\n").Replace("\r", "\n");
            string[] lines = text.Split('\n');
            int totalLines = lines.Length;

            // ---- 1. 找最後一個 orientation 區塊 ----
            int lastOrientationLineIdx = -1;
            // Scanning from the end and breaking at the first match picks the last orientation
            // table in the file, whichever of the two headings it uses.
            for (int i = totalLines - 1; i >= 0; i--)
            {
                string line = lines[i];
                if (line.Contains("Standard orientation:") || line.Contains("Input orientation:"))
                {
                    lastOrientationLineIdx = i;
                    break;
                }
            }

            if (lastOrientationLineIdx < 0)
            {
                result.error = "找不到 Standard/Input orientation 區塊";
                return result;
            }

            // 解析 orientation 區塊，跳過 5 行 header
            int atomStartLine = lastOrientationLineIdx + 5;
            // Rows are read until the closing dashed line.
            for (int i = atomStartLine; i < totalLines; i++)
            {
                string trimmed = lines[i].Trim();
                if (trimmed.StartsWith("---"))
                    break;

                string[] tokens = SplitWhitespace(trimmed);
                // An atom row needs at least six tokens, with the atomic number at index 1 and X,
                // Y, Z at indices 3 to 5; shorter rows are skipped and do not end the table.
                if (tokens.Length < 6)
                    continue;

                // A non-integer atomic number becomes -1 and is passed to ResolveSymbol like any
                // other value; an unreadable coordinate becomes 0.
                int atomicNumber = ParseIntSafe(tokens[1]);
                string symbol = ResolveSymbol(atomicNumber, elementsData);
                float x = ParseFloatSafe(tokens[3]);
                float y = ParseFloatSafe(tokens[4]);
                float z = ParseFloatSafe(tokens[5]);

                // Positions keep the file's axis order, while mode displacements below have Y and
                // Z swapped.
                result.atoms.Add(new ParsedAtom
                {
                    element  = symbol,
                    position = new Vector3(x, y, z),
                });
            }

            // A heading followed directly by the closing dashes, or by short rows only, ends here
            // with no atoms.
            if (result.atoms.Count == 0)
            {
                result.error = "orientation 區塊沒有解析到任何原子";
                return result;
            }

            // ---- 2. 偵測是否為 Modified 格式 ----
            bool isModified = DetectModifiedFormat(lines);
            // The flag is decided once for the whole file and changes how the columns of every
            // standard chunk are read, not only the Modified sections.
            result.isModifiedFormat = isModified;

            // ---- 3. 逐一解析 normal coordinates 區塊 ----
            int k = 0;
            // Each pass either steps past a non-header line or consumes one normal-coordinates
            // section, leaving k on the line that ended it (often the next header) for the next
            // pass to handle.
            while (k < totalLines)
            {
                if (!lines[k].Contains("normal coordinates:"))
                {
                    k++;
                    continue;
                }

                // 往後掃找格式行 (Standard: "Atom  AN..." , Modified: "Coord 1 Atom ...")
                int j = k + 1;
                bool isModifiedHere = false;
                bool anyMatched = false;
                // This look-ahead only classifies the section; j is discarded afterwards and k
                // resumes right after the header line.
                for (; j < totalLines; j++)
                {
                    string t = lines[j].Trim();
                    if (t.StartsWith("Coord") && t.Contains("Atom") && t.Contains("Element"))
                    {
                        isModifiedHere = true;
                        anyMatched = true;
                        break;
                    }
                    if (t.StartsWith("Atom") && t.Contains("AN"))
                    {
                        isModifiedHere = false;
                        anyMatched = true;
                        break;
                    }
                    // 到下一個 "normal coordinates:" 或 "---" 就停
                    if (t.Contains("normal coordinates:") || t.StartsWith("---"))
                        break;
                }

                // A header with no recognized column heading before the next header or dashed line
                // is stepped over by one line.
                if (!anyMatched)
                {
                    k++;
                    continue;
                }

                // Moving past the header keeps the inner loops from stopping at once on this same
                // line.
                k++;
                // Modified sections are skipped up to the next header or Thermochemistry line, so
                // none of their modes are added.
                if (isModifiedHere)
                {
                    // Modified: 不解析，直接跳到區塊結束位置
                    for (; k < totalLines; k++)
                    {
                        string t = lines[k].Trim();
                        if (t.Contains("normal coordinates:") ||
                            t.StartsWith("Thermochemistry") ||
                            t.StartsWith("- Thermochemistry"))
                            break;
                    }
                    continue;
                }

                // Standard: 逐一解析 chunks
                while (k < totalLines)
                {
                    string t = lines[k].Trim();
                    if (t.Contains("normal coordinates:") ||
                        t.StartsWith("Thermochemistry") ||
                        t.StartsWith("- Thermochemistry") ||
                        (t.StartsWith("---") && !t.Contains("--")))
                        break;

                    // Lines before a chunk's Frequencies row, such as mode numbers, are stepped
                    // over here.
                    if (!t.StartsWith("Frequencies"))
                    {
                        k++;
                        continue;
                    }

                    // Frequencies 行之後依序為 Red. masses、Frc consts、IR Inten，
                    // 接著是 Atom header 與各原子的位移

                    if (k + 3 >= totalLines)
                        break;

                    // 前一行為各模式的對稱性標籤
                    string[] rowTokens = null;
                    // The line just above Frequencies is split into per-column labels; SafeGetStr
                    // gives "" for a column that lacks one.
                    if (k - 1 >= 0)
                    {
                        rowTokens = SplitWhitespace(lines[k - 1].Trim());
                    }

                    // The three rows are taken by position, so Red. masses, Frc consts and IR
                    // Inten must follow Frequencies directly and in this order.
                    float[] freqs = ParseValueLine(lines[k]);                 // Frequencies ...
                    float[] redMss = ParseValueLine(lines[k + 1]);            // Red. masses ...
                    float[] frcConsts = ParseValueLine(lines[k + 2]);         // Frc consts ...
                    float[] irInt = ParseValueLine(lines[k + 3]);             // IR Inten ...

                    // The column count comes from the Frequencies row alone; shorter rows below
                    // fall back to 0 through SafeGet.
                    int nCol = freqs.Length;
                    // A Frequencies line with no values after "--" is stepped over one line at a
                    // time.
                    if (nCol == 0) { k++; continue; }

                    List<VibrationMode> chunk = new List<VibrationMode>(nCol);
                    for (int c = 0; c < nCol; c++)
                    {
                        // Standard numbering carries on across chunks: with three columns per
                        // chunk and every mode kept, the first chunk gets 1, 2, 3 and the second
                        // 4, 5, 6. In a file detected as Modified, index is the rounded
                        // Frequencies value, frequency comes from the fourth row and IR intensity
                        // from the third.
                        chunk.Add(new VibrationMode
                        {
                            index        = isModified ? Mathf.RoundToInt(freqs[c]) : (result.modes.Count + c + 1),
                            symmetry     = SafeGetStr(rowTokens, c),
                            frequency    = isModified ? SafeGet(irInt, c) : freqs[c],
                            reducedMass  = SafeGet(redMss, c),
                            irIntensity  = isModified ? SafeGet(frcConsts, c) : SafeGet(irInt, c),
                            displacements = new List<Vector3>(result.atoms.Count),
                        });
                    }

                    // k now points past the four value rows; the loop below then advances to the
                    // first line starting with Atom, and the k++ after it lands on the first
                    // displacement row.
                    k += 4;

                    // 跳到 "Atom AN X Y Z X Y Z..." 標題
                    for (; k < totalLines && !lines[k].Trim().StartsWith("Atom"); k++) {}
                    k++; // 跳過標題

                    // 讀 displacement（每個原子一行）
                    int atomsRead = 0;
                    // At most one row per parsed atom is counted; a blank line, a new Frequencies
                    // row, a header or a dashed line ends the chunk early.
                    for (; k < totalLines && atomsRead < result.atoms.Count; k++)
                    {
                        string atomLine = lines[k].Trim();
                        if (string.IsNullOrEmpty(atomLine) ||
                            atomLine.StartsWith("Frequencies") ||
                            atomLine.Contains("normal coordinates:") ||
                            atomLine.StartsWith("---"))
                            break;

                        string[] tokens = SplitWhitespace(atomLine);
                        // 標準格式每原子行：Atom# AN X Y Z X Y Z ...（每個模式 3 欄）
                        int minTokens = 2 + nCol * 3;
                        // With 3 columns a row needs at least 11 tokens (two leading columns, then
                        // X Y Z per mode); shorter rows are skipped and do not count toward
                        // atomsRead.
                        if (tokens.Length >= minTokens)
                        {
                            for (int c = 0; c < nCol; c++)
                            {
                                // Column c's X, Y and Z sit at tokens 2+3c, 3+3c and 4+3c, so for
                                // c = 1 they are tokens 5, 6 and 7.
                                float dx = ParseFloatSafe(tokens[2 + c * 3]);
                                float dy = ParseFloatSafe(tokens[3 + c * 3]);
                                float dz = ParseFloatSafe(tokens[4 + c * 3]);
                                // File axes to Unity axes (y and z swapped, as ChemicalToUnity).
                                chunk[c].displacements.Add(new Vector3(dx, dz, dy));
                            }
                            atomsRead++;
                        }
                    }

                    // Every counted row adds to all columns, so a chunk's modes are either all
                    // kept or all dropped, and a chunk that stopped before covering every atom
                    // adds nothing.
                    for (int c = 0; c < chunk.Count; c++)
                    {
                        if (chunk[c].displacements.Count == result.atoms.Count)
                            result.modes.Add(chunk[c]);
                    }
                }
            }

            // Logs whose sections were all skipped or all incomplete end here, with atoms still
            // filled.
            if (result.modes.Count == 0)
            {
                result.error = "沒有解析到任何振動模式（請確認這是 freq 計算的輸出）";
                return result;
            }

            result.success = true;
            Debug.Log($"[GaussianFreqParser] 解析完成：{result.atoms.Count} atoms, " +
                      $"{result.modes.Count} modes" + (isModified ? "（modified 格式）" : "（標準格式）"));
            return result;
        }

        /// <summary>
        /// 偵測是否為 Gaussian "Modified 格式"。
        /// 判斷依據：第一個有數值的 Frequencies 行，其所有欄位是否皆為 >= 1 的整數。
        /// </summary>
        private static bool DetectModifiedFormat(string[] lines)
        {
            // Only the first Frequencies line that yields values decides. "Frequencies -- 1 2 3"
            // gives true, while 255.0208 or any value below 1, such as -12.0, gives false. A log
            // with no such line gives false.
            for (int i = 0; i < lines.Length; i++)
            {
                string t = lines[i].Trim();
                if (!t.StartsWith("Frequencies"))
                    continue;

                float[] vals = ParseValueLine(t);
                if (vals.Length == 0) continue;

                foreach (float v in vals)
                {
                    // A value within 0.001 of a whole number counts as an integer, so 3.0004
                    // passes and 3.002 fails.
                    if (Mathf.Abs(v - Mathf.Round(v)) >= 0.001f || v < 1)
                        return false;
                }
                return true;
            }
            return false;
        }

        private static string ResolveSymbol(int atomicNumber, ChemicalElementsDataSO elementsData)
        {
            // A missing element table and an unknown atomic number both log a warning and yield
            // "X", so the atom row is still kept.
            if (elementsData == null)
            {
                Debug.LogWarning("[GaussianFreqParser] ChemicalElementsDataSO 為 null，無法解析元素符號");
                return "X";
            }
            if (elementsData.TryGetByAtomicNumber(atomicNumber, out var el))
                return el.Symbol;
            Debug.LogWarning($"[GaussianFreqParser] 未知的原子序: {atomicNumber}");
            return "X";
        }

        /// <summary>從 log 行解析 value-line，例如 "Frequencies --  256.51  274.95"。</summary>
        private static float[] ParseValueLine(string line)
        {
            if (string.IsNullOrEmpty(line))
                return new float[0];

            // 找到 "--" 之後的數字
            int dashIdx = line.IndexOf("--", StringComparison.Ordinal);
            // A line without "--" gives an empty array, which callers treat as having no columns.
            if (dashIdx < 0)
                return new float[0];

            // Skipping the whole dash run from the first '-' means that for "Frequencies --
            // 256.51  274.95" pos lands on the spaces, and the rest splits into 256.51 and 274.95.
            int pos = dashIdx;
            while (pos < line.Length && line[pos] == '-') pos++;

            string[] tokens = SplitWhitespace(line.Substring(pos).Trim());
            float[] vals = new float[tokens.Length];
            for (int i = 0; i < tokens.Length; i++)
                vals[i] = ParseFloatSafe(tokens[i]);
            return vals;
        }

        private static string[] SplitWhitespace(string s)
        {
            // Only spaces and tabs separate tokens, and empty entries from repeated spaces are
            // dropped.
            return s.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static float ParseFloatSafe(string s)
        {
            // The invariant culture keeps '.' as the decimal mark whatever the system locale;
            // exponent forms are accepted, and unparsable text yields 0 instead of an exception.
            return float.TryParse(s,
                NumberStyles.Float | NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out float v) ? v : 0f;
        }

        private static int ParseIntSafe(string s)
        {
            // Returns -1 for an unparsable integer.
            return int.TryParse(s,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int v) ? v : -1;
        }

        private static float SafeGet(float[] arr, int i)
        {
            // A null array or an out-of-range index gives 0, so short value rows fill their
            // missing columns with 0.
            if (arr == null || i < 0 || i >= arr.Length)
                return 0f;
            return arr[i];
        }

        private static string SafeGetStr(string[] arr, int i)
        {
            if (arr == null || i < 0 || i >= arr.Length)
                return "";
            return arr[i];
        }

        // ---- 節點類型 ----
        public class ParsedAtom
        {
            /// <summary>
            /// Holds the element symbol, or "X" when it could not be resolved; position is in the
            /// file's axis order.
            /// </summary>
            public string element;
            public Vector3 position;
        }

        /// <summary>
        /// success becomes true only when atoms and at least one mode were read, and error then
        /// stays null; each mode's displacements index this atoms list in order.
        /// </summary>
        public class ParseResult
        {
            public bool success;
            public string error;
            public bool isModifiedFormat;       // 是否為 Modified 格式
            public List<ParsedAtom> atoms   = new List<ParsedAtom>();
            public List<VibrationMode> modes = new List<VibrationMode>();
        }
    }
}
