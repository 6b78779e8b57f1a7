/*
 * A serializable bond between atomA and atomB whose type changes over time. timePoints marks the
 * segment boundaries and bondTypes gives each segment's type, which PreviewSegments formats as
 * text lines.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System;

namespace JALNORIO.SOLTETO
{
    [Serializable]
    public class SpecialBondEntry
    {
        public int atomA;

        public int atomB;

        public List<float> timePoints = new List<float>();

        public List<float> bondTypes = new List<float>();

        List<string> PreviewSegments
        {
            get
            {
                var list = new List<string>();

                if (timePoints == null || timePoints.Count < 2 ||
                    bondTypes == null || bondTypes.Count == 0)
                {
                    return list;
                }

                if (bondTypes.Count == 1)
                {
                    list.Add($"[{timePoints.First():0.###} ~ {timePoints.Last():0.###}]  type {bondTypes[0]}");
                    return list;
                }

                // n time points make n-1 segments, capped by the number of types. Times 0, 1, 2.5
                // with types 1, 2, 3 give "[0 ~ 1]  type 1" and "[1 ~ 2.5]  type 2".
                int segCount = Mathf.Min(timePoints.Count - 1, bondTypes.Count);
                for (int i = 0; i < segCount; i++)
                {
                    list.Add($"[{timePoints[i]:0.###} ~ {timePoints[i + 1]:0.###}]  type {bondTypes[i]}");
                }

                return list;
            }
        }
    }
}
