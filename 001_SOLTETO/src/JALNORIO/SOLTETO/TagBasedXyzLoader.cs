/*
 * Reads a tag-structured molecule text file into the MoleculeData of a load context. Tag lines
 * switch the current block. Lines in the :ATOM and :BOND blocks go to TimeBasedXYZParser, while
 * mirror-overlap and chiral-carbon lines are parsed here into fields of the same data. The parser
 * is reset before the first line and FinalizeParse runs after the last, so each load is bracketed
 * by that pair of calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public sealed class TagBasedXyzLoader
    {
        private enum BlockState { None, Atom, Bond, MirrorOverlap, ChiralCarbon }
        public void Load(string filePath, MoleculeLoadContext moleculeLoadContext)
        {
            // A missing file is logged and returns before ResetData, leaving the parser state from
            // the previous load untouched.
            if (!File.Exists(filePath))
            {
                Debug.LogError($"[TagBasedXyzLoader] File not found: {filePath}");
                return;
            }
            var p = TimeBasedXYZParser.Instance;
            var data = moleculeLoadContext.Data;
            p.ResetData();
            // Stays 0 for every handler call made in this method.
            float timeTag = 0f;
            BlockState state = BlockState.None;
            // Starts null and is passed by ref to each bond line, so the parser can create it and
            // keep it across the lines of a bond block.
            List<(int A, int B, float renderDelay)> bondCache = null;
            foreach (string raw in File.ReadLines(filePath))
            {
                // Lines are trimmed, so indented tags are still recognised. Blank lines are
                // skipped without ending the current block.
                string line = (raw ?? "").Trim();
                if (string.IsNullOrEmpty(line))
                    continue;
                if (line.StartsWith(":ATOM", StringComparison.OrdinalIgnoreCase))
                {
                    p.HandleAtomHeader(timeTag, data);
                    state = BlockState.Atom;
                    continue;
                }

                if (line.StartsWith(":BOND", StringComparison.OrdinalIgnoreCase))
                {
                    p.HandleBondHeader(line, timeTag, data);
                    state = BlockState.Bond;
                    continue;
                }

                // Unlike the prefix tests above, these two tags are found anywhere in the line,
                // and the match is case-sensitive.
                if (line.Contains(":MIRROR_IMAGE_OVERLAPPING_ATOMS"))
                {
                    state = BlockState.MirrorOverlap;
                    continue;
                }

                if (line.Contains(":CHIRAL_CARBON"))
                {
                    state = BlockState.ChiralCarbon;
                    continue;
                }

                switch (state)
                {
                    // Lines before the first tag are ignored.
                    case BlockState.None:
                        continue;

                    case BlockState.Atom:
                        p.HandleAtomLine(line, timeTag, data);
                        continue;

                    case BlockState.Bond:
                        p.HandleBondLine(line, timeTag, data, ref bondCache);
                        continue;

                    case BlockState.MirrorOverlap:
                        {
                            string[] segs = line.Split(
                                default(char[]),
                                StringSplitOptions.RemoveEmptyEntries);
                            foreach (string seg in segs)
                            {
                                // Every integer token on the line is appended, duplicates
                                // included, and other tokens are skipped silently. The list is
                                // created only when missing, so entries already on data are kept.
                                if (int.TryParse(seg, out int idx))
                                {
                                    if (data.mirrorImageOverlappingAtoms == null)
                                    {
                                        data.mirrorImageOverlappingAtoms = new List<int>();
                                    }

                                    data.mirrorImageOverlappingAtoms.Add(idx);
                                }
                            }
                            break;
                        }
                    case BlockState.ChiralCarbon:
                        {
                            string[] segs = line.Split(
                                default(char[]),
                                StringSplitOptions.RemoveEmptyEntries);
                            if (segs.Length == 0)
                                break;

                            // 必須是恰好 5 個數字：1 個中心碳 + 4 個取代基
                            if (segs.Length != 5)
                            {
                                Debug.LogWarning(
                                    $"[TagBasedXyzLoader] CHIRAL_CARBON 需要 5 個編號" +
                                    $"（1 個中心碳 + 4 個取代基），實際 {segs.Length} 個：{line}");
                                break;
                            }

                            // Example: "3 1 2 4 5" stores chiralCarbons[3] = {1, 2, 4, 5}. A line
                            // with any other token count, or with a non-integer token, is logged
                            // and dropped.
                            int[] nums = new int[5];
                            bool parsedOk = true;
                            for (int s = 0; s < 5; s++)
                            {
                                if (!int.TryParse(segs[s], out nums[s]))
                                {
                                    Debug.LogWarning(
                                        $"[TagBasedXyzLoader] CHIRAL_CARBON " +
                                        $"無法解析為整數：{segs[s]}");
                                    parsedOk = false;
                                    break;
                                }
                            }
                            if (!parsedOk)
                                break;

                            if (data.chiralCarbons == null)
                            {
                                data.chiralCarbons = new Dictionary<int, int[]>();
                            }

                            int center = nums[0];
                            // A second line for the same center is logged and ignored, so the
                            // first definition wins.
                            if (data.chiralCarbons.ContainsKey(center))
                            {
                                Debug.LogWarning(
                                    $"[TagBasedXyzLoader] 碳 {center} 重複定義，保留先出現的那一組。");
                                break;
                            }

                            int[] subs = new int[4];
                            Array.Copy(nums, 1, subs, 0, 4);
                            data.chiralCarbons[center] = subs;
                            break;
                        }

                }
            }

            p.FinalizeParse(data);
        }
    }
}
