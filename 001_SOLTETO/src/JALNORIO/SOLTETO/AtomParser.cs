using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class AtomParser
    {
        /// <summary>
        /// Parses unit cell parameters from a CIF file and returns a CellParameters struct.
        /// </summary>
        /// <param name="filePath">The file path of the CIF file.</param>
        /// <returns>A CellParameters struct containing the unit cell dimensions and angles.</returns>
        public static CellParameters ParseCellParameters(string filePath)
        {
            // Defaults to a 1×1×1 cube with 90° angles when the file leaves out cell entries. Each
            // found tag overrides its default, and if a tag appears more than once, the last one
            // wins.
            CellParameters currentParams = new CellParameters
            {
                A = 1f,
                B = 1f,
                C = 1f,
                Alpha = 90f,
                Beta = 90f,
                Gamma = 90f
            };

            // Matching is by prefix, so a tag such as "_cell_length_a_extra" would also match.
            // Lines are read as they are, without trimming, so indented tags are not matched.
            foreach (var line in File.ReadLines(filePath))
            {
                if (line.StartsWith("_cell_length_a")) currentParams.A = ParseCifValue(line);
                if (line.StartsWith("_cell_length_b")) currentParams.B = ParseCifValue(line);
                if (line.StartsWith("_cell_length_c")) currentParams.C = ParseCifValue(line);
                if (line.StartsWith("_cell_angle_alpha")) currentParams.Alpha = ParseCifValue(line);
                if (line.StartsWith("_cell_angle_beta")) currentParams.Beta = ParseCifValue(line);
                if (line.StartsWith("_cell_angle_gamma")) currentParams.Gamma = ParseCifValue(line);
            }

            return currentParams;
        }

        /// <summary>
        /// Parses the space group symmetry operations from a CIF file.
        /// </summary>
        /// <param name="filePath">The file path of the CIF file.</param>
        /// <returns>A list of strings representing symmetry operations (XYZ format).</returns>
        public static List<string> ParseSpaceGroupOperations(string filePath)
        {
            List<string> operations = new List<string>();

            using (StreamReader reader = new StreamReader(filePath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Detect the start of symmetry equivalent positions in the CIF structure
                    if (line.StartsWith("_space_group_symop_operation_xyz", true, null)
                        || line.StartsWith("_symmetry_equiv_pos_as_xyz", true, null))
                    {
                        // Read subsequent lines until the structure ends
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Each row after the symop tag is one operation. The list ends at a
                            // blank line, at a loop_, data_, save_ or stop_ keyword, or at any new
                            // tag. The outer loop then keeps scanning for a further symop block.
                            string operation = line.Trim();
                            if (string.IsNullOrEmpty(operation)
                                || operation.Equals("loop_", StringComparison.OrdinalIgnoreCase)
                                || operation.StartsWith("_")
                                || operation.StartsWith("data_", StringComparison.OrdinalIgnoreCase)
                                || operation.StartsWith("save_", StringComparison.OrdinalIgnoreCase)
                                || operation.StartsWith("stop_", StringComparison.OrdinalIgnoreCase))
                            {
                                break; // End when encountering a new CIF structure
                            }
                            
                            // If it's not a comment line, add it to the list
                            if (!operation.StartsWith("#"))
                            {
                                // A leading id column (_space_group_symop_id, e.g. 1 'x, y, z') is
                                // not part of the operation.
                                operation = Regex.Replace(operation, @"^\d+\s+", "");
                                // Remove leading and trailing quotes
                                if (operation.Length >= 2 && ((operation[0] == '\'' && operation[^1] == '\'') ||
                                                              (operation[0] == '"' && operation[^1] == '"')))
                                {
                                    // Example: 'x, y+1/2, -z' becomes x, y+1/2, -z.
                                    operation = operation[1..^1].Trim();
                                }
                                else // just in case
                                {
                                    // This branch also strips an unmatched quote that appears at
                                    // only one end of the text.
                                    operation = operation.Trim(new char[] { '\'', '"' }).Trim();
                                }
                                
                                // Check if it contains commas, if not, handle as space-separated format
                                if (operation.IndexOf(',') < 0)
                                {
                                    // Replace any number of consecutive spaces with a single space
                                    operation = Regex.Replace(operation, @"\s+", " ");
                                    // Example: "x y -z" becomes "x,y,-z". Text that splits into
                                    // any number of tokens other than three is kept as it is and
                                    // will probably fail later in ParseSiteSym.
                                    string[] tokens = operation.Split(' ');
                                    // Should only have 3 elements in XYZ format
                                    if (tokens.Length == 3)
                                        operation = string.Join(",", tokens);
                                }
                                
                                // Comment lines are skipped, but they do not end the block.
                                operations.Add(operation);
                            }
                            
                        }
                    }
                }
            }

            return operations;
        }

        /// <summary>
        /// Parses atomic site information from a CIF or POSCAR file and applies transformations
        /// based on given unit cell metrics.
        /// </summary>
        /// <param name="filePath">Full path of the structure input file.</param>
        /// <param name="isCif">Whether the file is in CIF format (false for VASP POSCAR).</param>
        /// <param name="unitVectors">The transformation matrix used to adjust atom positions into Cartesian space.</param>
        /// <returns>A list of parsed atoms containing element symbols and transformed coordinates.</returns>
        public static List<FileIOReader.RawAtomData> ParseAtomSites(string filePath, bool isCif, Matrix4x4 unitVectors)
        {
            // Split a CIF (STAR) data row into tokens while preserving single/double-quoted
            // strings as one token, e.g. 'O1' 'O-' 0.1175(2) stays as ["O1", "O-", "0.1175(2)"].
            List<string> SplitCifRow(string row)
            {
                // Quote characters are kept inside the token so that deQuote can remove them
                // later. A quote character that is never closed makes the rest of the row a single
                // token.
                var tokens = new List<string>();
                var sb = new StringBuilder();
                bool inSingle = false;
                bool inDouble = false;

                for (int idx = 0; idx < row.Length; idx++)
                {
                    char ch = row[idx];

                    if (ch == '\'' && !inDouble)
                    {
                        inSingle = !inSingle;
                        sb.Append(ch);
                    }
                    else if (ch == '"' && !inSingle)
                    {
                        inDouble = !inDouble;
                        sb.Append(ch);
                    }
                    else if (!inSingle && !inDouble && char.IsWhiteSpace(ch))
                    {
                        if (sb.Length > 0)
                        {
                            tokens.Add(sb.ToString());
                            sb.Clear();
                        }
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                }

                if (sb.Length > 0)
                    tokens.Add(sb.ToString());

                return tokens;
            }

            List<FileIOReader.RawAtomData> atomDataList = new List<FileIOReader.RawAtomData>();

            var lbHeaders = new List<string>();
            var lbHeaderIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // These contexts are reused for every row. The header index is shared between the
            // header-collection phase and the row lookups.
            var ctx = new ParserContext { headerIndex = lbHeaderIndex };

            var ctx2 = new DataRowParserContext();

            bool inLoop = false;
            bool headerReady = false;
            int lineNumber = 0;

            foreach (string fileLine in File.ReadLines(filePath))
            {
                lineNumber++;
                // Trimmed lines are used here, unlike the cell parser, so indented tags and rows
                // are still recognised.
                string line = fileLine?.Trim();
                if (string.IsNullOrEmpty(line)) continue;

                // Anisotropic displacement block ends the atom sites
                if (line.StartsWith("_atom_site_aniso_label", StringComparison.OrdinalIgnoreCase))
                    break;

                // End of the atom_site loop
                if (headerReady)
                {
                    // Once data rows have started, a new loop, a new data block or an unrelated
                    // tag ends the atom-site section. Only the first qualifying loop is ever read.
                    if (line.StartsWith("loop_", StringComparison.OrdinalIgnoreCase) ||
                        line.StartsWith("data_", StringComparison.OrdinalIgnoreCase))
                        break;
                    if (line.StartsWith("_") && !line.StartsWith("_atom_site_", StringComparison.OrdinalIgnoreCase))
                        break;
                }

                // Header line: start a new loop if needed and record its column index.
                if (line.StartsWith("_atom_site_", StringComparison.OrdinalIgnoreCase))
                {
                    // The first _atom_site_ tag starts a new header list. The column index of each
                    // tag is its position in the order the tags appear.
                    if (!inLoop)
                    {
                        inLoop = true;
                        headerReady = false;
                        lbHeaders.Clear();
                        ctx.headerIndex.Clear();
                    }

                    var headerMatch = Regex.Match(line, @"^(?<name>\S+)");
                    if (!headerMatch.Success)
                    {
                        continue;
                    }

                    string header = headerMatch.Groups["name"].Value;
                    ctx.headerIndex[header] = lbHeaders.Count; // Index Mapping
                    lbHeaders.Add(header);
                    Debug.Log($"[header add] index={lbHeaders.Count - 1}, name={header}");
                    Debug.Log("[headers so far] " +
                              string.Join(", ", lbHeaders.Select((n, i) => $"{i}:{n}")));
                }
                // Atom site block
                else if (inLoop && !line.StartsWith("_"))
                {
                    // First data row: headers are fully collected.
                    if (!headerReady)
                    {
                        // Fractional x, y and z are required. If any is missing, the whole loop is
                        // dropped, and later rows of that loop also end up here and are skipped
                        // one by one.
                        bool missingX = !ctx.headerIndex.ContainsKey("_atom_site_fract_x");
                        bool missingY = !ctx.headerIndex.ContainsKey("_atom_site_fract_y");
                        bool missingZ = !ctx.headerIndex.ContainsKey("_atom_site_fract_z");
                        if (missingX || missingY || missingZ)
                        {
                            Debug.LogWarning(
                                $"[ParseAtomSites] line {lineNumber}: atom_site loop skipped — " +
                                $"missing fract_x/y/z headers. Headers: {string.Join(", ", lbHeaders)}");
                            lbHeaders.Clear();
                            ctx.headerIndex.Clear();
                            inLoop = false;
                            headerReady = false;
                            continue;
                        }

                        headerReady = true;
                    }

                    // Split data row into tokens with quote support
                    ctx2.tokens = SplitCifRow(line);
                    // Rows must have exactly one token per header. Multi-line rows, or rows
                    // continued onto a second line, are dropped.
                    if (ctx2.tokens.Count != lbHeaders.Count)
                    {
                        Debug.LogWarning(
                            $"[ParseAtomSites] line {lineNumber}: column count mismatch " +
                            $"(data {ctx2.tokens.Count} != header {lbHeaders.Count}). Row skipped. " +
                            $"Raw: {line}");
                        continue;
                    }

                    // Token Value
                    float fractionalX = 0f, fractionalY = 0f, fractionalZ = 0f;

                    string rawX=null, rawY=null, rawZ=null;
                    int idxX=-1, idxY=-1, idxZ=-1;

                    bool okX = GetNumericFloatFromTokensGrab("_atom_site_fract_x", out fractionalX, out rawX, out idxX, ref ctx, ref ctx2);
                    bool okY = GetNumericFloatFromTokensGrab("_atom_site_fract_y", out fractionalY, out rawY, out idxY, ref ctx, ref ctx2);
                    bool okZ = GetNumericFloatFromTokensGrab("_atom_site_fract_z", out fractionalZ, out rawZ, out idxZ, ref ctx, ref ctx2);

                    bool drop = false;
                    if (!(okX && okY && okZ))
                    {
                        // Alignment diagnostics
                        if (ctx.headerIndex.TryGetValue("_atom_site_fract_x", out int xi) && xi + 1 < ctx2.tokens.Count)
                        {
                            // Heuristic: if the fract_x column holds a bare element symbol and the
                            // next token is numeric, the columns have probably shifted by one.
                            // Either way the row is dropped; only the warning text differs.
                            string prevTok = deQuote(ctx2.tokens[xi]);
                            bool prevWasLettersOnly = !string.IsNullOrEmpty(prevTok) && Regex.IsMatch(prevTok, @"^[A-Za-z]{1,2}$");
                            bool nextLooksNumeric = TryParseNumeric(deQuote(ctx2.tokens[xi + 1]), out _);
                            if (prevWasLettersOnly && nextLooksNumeric)
                            {
                                Debug.LogWarning(
                                    $"[ParseAtomSites] line {lineNumber}: " +
                                    $"data likely misaligned with headers (element slipped before fract_x). " +
                                    $"Expected numeric at col {xi} but got '{ctx2.tokens[xi]}'; " +
                                    $"next token '{ctx2.tokens[xi + 1]}' looks numeric. Row skipped. Raw: {line}");
                                drop = true;
                            }
                        }

                        if (!drop)
                        {
                            Debug.LogWarning(
                                $"[ParseAtomSites] line {lineNumber}: fract_x/y/z not numeric at expected columns " +
                                $"(x='{rawX}', y='{rawY}', z='{rawZ}'). Row skipped. Raw: {line}");
                            drop = true;
                        }
                    }

                    if (drop) continue;

                    // Element detection
                    string rawLabel = GetTokenValue("_atom_site_label", ref ctx, ref ctx2);
                    string rawType  = GetTokenValue("_atom_site_type_symbol", ref ctx, ref ctx2);
                    // The type symbol is preferred. Otherwise the leading letters of the label are
                    // used, so "Fe12" becomes "Fe". If the label is also missing, the element is
                    // empty.
                    string element = (!string.IsNullOrWhiteSpace(rawType) && rawType != "." && rawType != "?")
                        ? rawType
                        : Regex.Match(rawLabel ?? "", @"^[A-Za-z]{1,2}").Value;
                    if (!string.IsNullOrEmpty(element) && element.Equals("H", StringComparison.OrdinalIgnoreCase))
                    {
                        // Hydrogen is dropped when its label has a letter after its digits, for
                        // example "H1A" (skipped) versus "H1" (kept).
                        if (Regex.IsMatch(rawLabel ?? "", @"^[Hh]\w*?\d+[A-Za-z].*$"))
                            continue;
                    }

                    // Matrix Mult
                    Vector3 fractionalValues = new Vector3(fractionalX, fractionalY, fractionalZ);
                    // Maps fractional cell coordinates to Cartesian. For example, with a diagonal
                    // matrix of 5 on each axis, (0.5, 0, 0) becomes (2.5, 0, 0).
                    Vector3 transformedPosition = unitVectors.MultiplyPoint3x4(fractionalValues);

                    atomDataList.Add(new FileIOReader.RawAtomData
                    {
                        Element = element,
                        Position = transformedPosition
                    });
                }
                else if (inLoop && line.StartsWith("_") && !line.StartsWith("_atom_site_", StringComparison.OrdinalIgnoreCase))
                {
                    // An unrelated tag that arrives before any data row drops the collected
                    // headers, so a later _atom_site_ loop can start fresh.
                    Debug.LogWarning($"[ParseAtomSites] line {lineNumber}: atom_site headers found but no data rows; section reset.");
                    lbHeaders.Clear();
                    ctx.headerIndex.Clear();
                    inLoop = false;
                    headerReady = false;
                }
            }

            return atomDataList;
        }

        /// <summary>
        /// Returns symmetry operations as 4x4 transformation matrices.
        /// Each operation represents a symmetry transformation in terms of rotation and translation.
        /// </summary>
        /// <param name="siteSyms">A list of string-encoded symmetry operations (e.g., "x+1/2,−y+1/2,z").</param>
        /// <param name="unitVectors">The unit cell transformation matrix (lattice vectors).</param>
        /// <param name="sep">Separator used to split each operation into its X, Y, Z components (default: ',').</param>
        /// <returns>A list of 4x4 matrices representing the transformed symmetry operations (in Cartesian space).</returns>
        public static List<Matrix4x4> ParseSiteSym(List<string> siteSyms, Matrix4x4 unitVectors, char sep = ',')
        {
            List<Matrix4x4> matrices = new List<Matrix4x4>();

            foreach (string sitesym in siteSyms)
            {
                // Rows 0-2 start from zero so each operation fills only its own entries; row 3 stays
                // (0,0,0,1), so the matrix remains affine.
                Matrix4x4 siteSymMatrix = Matrix4x4.identity; // Identity matrix to prevent non-square matrices
                for (int r = 0; r < 3; r++) siteSymMatrix[r, r] = 0f;

                string[] operations = sitesym.Split(sep); // Split up by commas (or separator char)

                for (int idx = 0; idx < operations.Length; idx++)
                {
                    // Each comma-separated part fills one matrix row: index 0 for x, 1 for y and 2
                    // for z. More than three parts would write into row 3.
                    string element = operations[idx].Trim().ToLower();

                    while (!string.IsNullOrEmpty(element))
                    {
                        float sign = 1f;

                        // Handle sign (+ or -)
                        if (element[0] == '+' || element[0] == '-')
                        {
                            if (element[0] == '-')
                            {
                                sign = -1f;
                            }
                            element = element.Substring(1);
                        }

                        // This is an x/y/z
                        if (element.Length > 0 && "xyz".Contains(element[0]))
                        {
                            // Example: 'x' gives column 0, 'y' gives 1, 'z' gives 2. A repeated
                            // letter in one part overwrites the earlier entry instead of adding to
                            // it.
                            int coord = element[0] - 'x';
                            siteSymMatrix[idx, coord] = sign; // Insert sign value
                            element = element.Substring(1); // It gets removed
                        }
                        // This is a numeric value
                        else if (element.Length > 0 && (char.IsDigit(element[0]) || element[0] == '.'))
                        {
                            int i = 0;
                            while (i < element.Length && (char.IsDigit(element[i]) || element[i] == '/' || element[i] == '.'))
                            {
                                i++;
                            }

                            string numberStr = element.Substring(0, i);
                            element = element.Substring(i);

                            float value = ParseFraction(numberStr);
                            // The translation goes into column 3. A second constant in the same
                            // part replaces the first one.
                            siteSymMatrix[idx, 3] = sign * value; // Insert the fractional

                        }
                        else
                        {
                            // Any other character, such as a space inside a term or "*", aborts
                            // the entire parse.
                            throw new ArgumentException("Failed to parse symmetry of " + sitesym);
                        }
                    }
                }

                // Transform the matrix into the correct cartesian coordinates
                Matrix4x4 transformation = unitVectors * siteSymMatrix * unitVectors.inverse;
                matrices.Add(transformation);
            }

            // Matrices that allow you to apply each symmetry transformation
            return matrices;
        }

        /// <summary>
        /// Parses a fractional number from a string (e.g., "1/2" or "0.75") and converts it to a float.
        /// </summary>
        /// <param name="s">Input string representing a number or fraction.</param>
        /// <returns>The float value of the fraction or number.</returns>
        static float ParseFraction(string s)
        {
            // Handle fraction "1/2"
            if (s.Contains('/'))
            {
                string[] parts = s.Split('/');
                if (parts.Length == 2 &&
                    float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float numerator) &&
                    float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float denominator))
                {
                    // "1/0" does not throw here. Float division gives infinity.
                    return numerator / denominator;
                }
                else
                {
                    throw new FormatException("Invalid fraction format: " + s);
                }
            }

            // Normal floating-point value
            if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float result))
            {
                return result;
            }

            throw new FormatException("Invalid number format: " + s);
        }

        /// <summary>
        /// Extracts and parses numeric values from CIF lines such as:
        /// `_cell_length_a 5.428(1)` → returns 5.428
        /// </summary>
        /// <param name="line">The line containing a cell parameter.</param>
        /// <returns>The parsed float value or 1 if invalid.</returns>
        private static float ParseCifValue(string line)
        {
            // The count of 9 keeps later fields together. Only the second whitespace-separated
            // field (after a space or a tab) is used.
            var parts = line.Split(new[] { ' ', '\t' }, 9, StringSplitOptions.RemoveEmptyEntries);
            // A missing or unparseable value gives 1, the same as the default cell length. For
            // angles, this produces 1° instead of 90°.
            if (parts.Length < 2) return 1f;

            // The standard uncertainty in parentheses is removed. Commas become dots so that
            // decimal-comma files parse under the invariant culture.
            string valueString = Regex.Replace(parts[1], @"\(\d+\)", ""); // e.g. 5.428(1) -> 5.428
            valueString = valueString.Replace(",", ".");

            return float.TryParse(valueString, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : 1f;
        }

        // -------- helpers --------

        private static string GetTokenValue(string key, ref ParserContext ctx, ref DataRowParserContext ctx2)
        {
            if (!ctx.headerIndex.TryGetValue(key, out int i)) return null;
            if (i < 0 || i >= ctx2.tokens.Count) return null;
            string t = deQuote(ctx2.tokens[i]);
            // The CIF placeholders "." and "?" are reported as null, the same as a missing column.
            return (t == "." || t == "?") ? null : t;
        }

        private static bool GetNumericFloatFromTokensGrab(string key, out float v, out string rawToken, out int idx,
            ref ParserContext ctx, ref DataRowParserContext ctx2)
        {
            v = 0f; rawToken = null; idx = -1;
            if (!ctx.headerIndex.TryGetValue(key, out idx)) return false;
            if (idx < 0 || idx >= ctx2.tokens.Count)       return false;
            rawToken = ctx2.tokens[idx];
            string s = deQuote(rawToken);
            return s != null && TryParseNumeric(s, out v);
        }

        internal static string deQuote(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if ((s.StartsWith("'") && s.EndsWith("'")) || (s.StartsWith("\"") && s.EndsWith("\"")))
                return s.Substring(1, s.Length - 2);
            return s;
        }

        internal static bool TryParseNumeric(string token, out float value)
        {
            value = 0f;
            if (string.IsNullOrWhiteSpace(token)) return false;
            token = deQuote(token.Trim());
            // Accepts the number with an optional uncertainty in parentheses. Example: "0.1175(2)"
            // gives 0.1175. If the pattern does not match, the raw token is tried instead, so "."
            // and "?" still fail.
            var m = Regex.Match(token, @"^([+-]?(?:\d+\.?\d*|\.\d+)(?:[Ee][+-]?\d+)?)(?:\([^)]+\))?$");
            string core = m.Success ? m.Groups[1].Value : token;
            return float.TryParse(core, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private struct ParserContext
        {
            public Dictionary<string, int> headerIndex;
        }

        private struct DataRowParserContext
        {
            public List<string> tokens;
        }

        public struct CellParameters
        {
            public float A;
            public float B;
            public float C;
            public float Alpha;
            public float Beta;
            public float Gamma;
        }
    }
}
