/*
 * Feeds a recyclable scroll list with symmetry operations grouped by class, and forwards row
 * clicks to SymmetryGhostPlayer.Instance to show, highlight and animate them. ShowOperations is
 * the entry point: it rewrites infinite-order classes into finite samples, finds the principal
 * axes, assigns a colour per class, flattens the classes into rows and reloads the list. The
 * recycler then calls GetItemCount and SetCell, and SetCell hands each OperationCell its row plus
 * the action callbacks. Every callback finds its visual by the id from GetElementId, which is
 * built from the element's position in its class list, so that order must not change between
 * ShowOperations calls.
 */
using System.Collections.Generic;
using PolyAndCode.UI;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class OperationListDataSource : MonoBehaviour, IRecyclableScrollRectDataSource
    {
        [Header("Recycler")]
        public RecyclableScrollRect scrollRect; // 你的 Recycler

        /// <summary>
        /// Classes after ExpandInfiniteGroups, keyed by class name. The same key names the class's
        /// colour, its expanded state and its element ids.
        /// </summary>
        private Dictionary<string, List<PointGroup.SymmetryElement>> elements = new();
        /// <summary>
        /// Rebuilt by BuildRows: one header row per class, followed by that class's element rows
        /// only while the class is expanded.
        /// </summary>
        private List<OperationRow> rows = new(); // 攤平後給 Recycler 用的清單
        /// <summary>
        /// Survives the rebuilds in ToggleGroup, but ShowOperations clears it, so a new molecule
        /// starts with every class collapsed.
        /// </summary>
        private HashSet<string> expandedGroups = new();
        /// <summary>
        /// Passed unchanged to every player call that scales, shows or plays an element.
        /// </summary>
        private Vector3 centerOfMass;

        private readonly Dictionary<string, Color> groupColors = new();
        /// <summary>
        /// Header text that replaces the count-plus-name form for classes that ExpandInfiniteGroups
        /// sampled. Each expansion assigns a fresh dictionary.
        /// </summary>
        private Dictionary<string, string> infiniteHeaderOverrides = new();

        [Header("Class Colors")]
        [Tooltip("每個 class 依序套用這些顏色，用完循環。留空則自動用 HSV 平均分配。")]

        public Color[] classPalette;

        #region Recycler

        void Awake()
        {
            // The recycler queries GetItemCount and SetCell through this reference, so scrollRect
            // must be assigned before Awake runs.
            scrollRect.DataSource = this;
        }

        // 從 PointGroup project 進來時呼叫這個
        public void ShowOperations(Dictionary<string, List<PointGroup.SymmetryElement>> newElements, Vector3 newCenterOfMass)
        {
            // Expansion must run first, because ComputePrincipalAxes, the colours and the rows all
            // read the rewritten elements, and BuildRows also reads the header overrides that the
            // expansion fills.
            elements = ExpandInfiniteGroups(newElements);
            centerOfMass = newCenterOfMass;
            expandedGroups.Clear();

            ComputePrincipalAxes();
            AssignGroupColors();
            BuildRows(); // 把分類後的 Dictionary 攤平成 Recycler 需要的扁平清單

            // Reloaded only after rows are rebuilt, because the recycler immediately asks for the
            // new count and cells.
            scrollRect.ReloadData();
        }

        // 把 {類別名稱: [可見元素]} 攤平成帶 Header 的扁平清單
        private void BuildRows()
        {
            rows.Clear();
            foreach (var kvp in elements)
            {
                string header;
                // Sampled infinite classes show their fixed override text instead of a count.
                if (infiniteHeaderOverrides.TryGetValue(kvp.Key, out string romanHeader) )
                {
                    header = romanHeader;
                }
                else
                {
                    // Example: key "C2" holding 3 elements gives the header "3C2".
                    header = $"{kvp.Value.Count}{kvp.Key}";
                }

                rows.Add(new OperationRow
                {
                    IsHeader = true,
                    GroupName = kvp.Key,
                    HeaderName = header,
                    IsExpanded = expandedGroups.Contains(kvp.Key)
                });

                // Collapsed classes contribute only their header row, so the row count changes
                // with every toggle.
                if (expandedGroups.Contains(kvp.Key))
                    for (int i = 0; i < kvp.Value.Count; i++)
                    {
                        rows.Add(new OperationRow
                        {
                            IsHeader = false,
                            Element = kvp.Value[i],
                            GroupName = kvp.Key,
                            IndexInGroup = i
                        });
                    }
            }
        }

        // 這個元素在 SymmetryGhostPlayer 裡的唯一 key
        // 不能用 row.Element.Name，重複元素（如多個 C2）會 Name 相同導致 key 衝突
        private string GetElementId(string groupName, int indexInGroup)
        {
            // Example: group "C2", index 1 gives "C2_1".
            return $"{groupName}_{indexInGroup}";
        }

        #endregion

        #region Actions

        private void ToggleGroup(string groupName)
        {
            // groupName 要對應 Dictionary key（你的分類字串，例如 "C<sub>4v</sub>"）
            if (expandedGroups.Contains(groupName))
                expandedGroups.Remove(groupName);
            else
                expandedGroups.Add(groupName);

            // 這個操作會「重算 rows」並改變長度
            BuildRows();

            // 重新驅動 Recycler：它會逐一對 0..count-1 呼叫 SetCell
            scrollRect.ReloadData();
        }

        /// <summary>
        /// Clears every highlight, then highlights this element's visual if it already exists, or
        /// otherwise creates it with true as the fifth argument, where the eye toggles pass false.
        /// The operation then plays at normal speed.
        /// </summary>
        private void OnPlayClicked(OperationRow row)
        {
            var player = SymmetryGhostPlayer.Instance;
            string id = GetElementId(row.GroupName, row.IndexInGroup);
            bool onPrincipal = IsOnPrincipalAxis(row.Element);
            player.ClearHighlights();
            if (player.IsSymmetryVisualShown(id))
                player.SetHighlight(id, true);
            else
            {
                player.UpdateVisualScale(centerOfMass);
                player.ShowSymmetryVisual(row.Element, id, centerOfMass, onPrincipal, true, GetGroupColor(row.GroupName));
            }
            SymmetryGhostPlayer.Instance.SetSlowMotion(false);
            SymmetryGhostPlayer.Instance.PlayOperation(row.Element, centerOfMass);
        }

        /// <summary>
        /// Same steps as OnPlayClicked, except that slow motion is switched on before the operation
        /// plays.
        /// </summary>
        private void OnSlowPlayClicked(OperationRow row)
        {
            var player = SymmetryGhostPlayer.Instance;
            string id = GetElementId(row.GroupName, row.IndexInGroup);
            bool onPrincipal = IsOnPrincipalAxis(row.Element);
            player.ClearHighlights();
            if (player.IsSymmetryVisualShown(id))
                player.SetHighlight(id, true);
            else
            {
                player.UpdateVisualScale(centerOfMass);
                player.ShowSymmetryVisual(row.Element, id, centerOfMass, onPrincipal, true, GetGroupColor(row.GroupName));
            }
            var el = row.Element;
            SymmetryGhostPlayer.Instance.SetSlowMotion(true);
            SymmetryGhostPlayer.Instance.PlayOperation(el, centerOfMass);
        }

        /// <summary>
        /// Eye-icon toggle for one element. The reload at the end redraws the item's shown state
        /// and its header's all-shown toggle.
        /// </summary>
        private void ToggleElementVisual(OperationRow row)
        {
            var player = SymmetryGhostPlayer.Instance;
            string id = GetElementId(row.GroupName, row.IndexInGroup);
            if (player.IsSymmetryVisualShown(id))
            {
                player.HideSymmetryVisual(id);
            }
            else
            {
                player.UpdateVisualScale(centerOfMass);
                player.ShowSymmetryVisual(row.Element, id, centerOfMass, IsOnPrincipalAxis(row.Element), false, GetGroupColor(row.GroupName));
            }

            scrollRect.ReloadData();
        }

        /// <summary>
        /// Shows or hides every element of the class using the same ids the item rows use, so each
        /// item's eye state follows the header.
        /// </summary>
        private void OnHeaderToggleChanged(string groupName, bool isOn)
        {
            var player = SymmetryGhostPlayer.Instance;
            var ops = elements[groupName];

            if (isOn)
            {
                // Scale is updated once before the whole batch is shown.
                player.UpdateVisualScale(centerOfMass);
                for (int i = 0; i < ops.Count; i++)
                {
                    player.ShowSymmetryVisual(ops[i], GetElementId(groupName, i), centerOfMass, IsOnPrincipalAxis(ops[i]), false, GetGroupColor(groupName));
                }
            }
            else
            {
                for (int i = 0; i < ops.Count; i++)
                {
                    player.HideSymmetryVisual(GetElementId(groupName, i));
                }
            }

            scrollRect.ReloadData();
        }

        // Header 的 toggle：只有當這個類別裡的操作「全部都可見」才回 true
        private bool AreAllShownInGroup(string groupName)
        {
            var player = SymmetryGhostPlayer.Instance;
            var ops = elements[groupName];
            // An empty class reports its header toggle as off.
            if (ops.Count == 0) return false;

            for (int i = 0; i < ops.Count; i++)
            {
                if (!player.IsSymmetryVisualShown(GetElementId(groupName, i))) return false;
            }
            return true;
        }

        #endregion
        public int GetItemCount() => rows.Count; // rows 要扁平化後的 Dictionary 格式

        public void SetCell(ICell cell, int index)
        {
            // The cast requires the recycler's cell prefab to carry an OperationCell.
            var cellScript = (OperationCell)cell;
            var rowData = rows[index];

            // Header 的狀態看這個類別下是不是「每個元素都可見」
            bool headerToggleOn = rowData.IsHeader && AreAllShownInGroup(rowData.GroupName);
            bool isShown = !rowData.IsHeader && SymmetryGhostPlayer.Instance.IsSymmetryVisualShown(
                GetElementId(rowData.GroupName, rowData.IndexInGroup));

            cellScript.ConfigureCell(
                rowData, OnPlayClicked, OnSlowPlayClicked, ToggleGroup, ToggleElementVisual,
                OnHeaderToggleChanged,
                headerToggleOn, isShown);

        }

        /// <summary>
        /// Returns a unit vector perpendicular to axis. The fallback switches to right when axis is
        /// within about 25.8° of up (|dot| &gt; 0.9), which keeps the cross product away from zero
        /// length. Example: axis up gives fallback right, and Cross(up, right) gives (0, 0, -1).
        /// </summary>
        private Vector3 GetPerpendicular(Vector3 axis)
        {
            axis = axis.normalized;
            Vector3 fallback = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up;
            return Vector3.Cross(axis, fallback).normalized;
        }

        /// <summary>
        /// When some class holds an infinite-order rotation, returns a new dictionary in which
        /// infinite sets are replaced by finite samples about that axis and the header overrides
        /// are filled. Otherwise returns src unchanged.
        /// </summary>
        private Dictionary<string, List<PointGroup.SymmetryElement>> ExpandInfiniteGroups(
            Dictionary<string, List<PointGroup.SymmetryElement>> src)
        {
            // Reset before the early return, so no override from a previous molecule survives.
            infiniteHeaderOverrides = new();
            Vector3 principalAxis = Vector3.zero;
            bool hasPrincipal = false;
            foreach (var kvp in src)
            {
                foreach (var el in kvp.Value)
                {
                    // The first infinite-order rotation found sets the principal axis. Later ones
                    // that are not nearly parallel to it are skipped.
                    if (el.Order == 0 && el.Type == "Rotation")
                    {
                        if (principalAxis != Vector3.zero &&
                            Mathf.Abs(Vector3.Dot(el.Axis.normalized, principalAxis.normalized)) <= 0.99f)
                            continue;
                        principalAxis = el.Axis.normalized;
                        hasPrincipal = true;
                    }
                }
            }

            // With no infinite axis, the input dictionary itself is returned and the overrides
            // stay empty.
            if (!hasPrincipal) return src;

            string rotKey = null;
            string improperKey = null;
            string c2Key = null;
            var result = new Dictionary<string, List<PointGroup.SymmetryElement>>();

            foreach (var kvp in src)
            {
                var kept = new List<PointGroup.SymmetryElement>();
                foreach (var el in kvp.Value)
                {
                    // Infinite-order rotations and improper rotations are dropped here. Only their
                    // class key is remembered, so the class can be filled with samples after the
                    // loop.
                    if (el.Order == 0 && (el.Type == "Rotation" || el.Type == "ImproperRotation"))
                    {
                        if (el.Type == "Rotation") rotKey = kvp.Key;
                        else improperKey = kvp.Key;
                    }
                    else if (el.Type == "Rotation" && el.Axis == Vector3.zero)
                    {
                        // A rotation with a zero axis is dropped, and its class is later filled
                        // with sampled C2 axes perpendicular to the principal axis.
                        c2Key = kvp.Key;
                    }
                    else if (el.Type == "Mirror"
                             && kvp.Key.Contains("σ<sub>v</sub>")
                             && Mathf.Abs(Vector3.Dot(el.Axis.normalized, principalAxis)) > 0.99f)
                    {
                        if (!result.ContainsKey(kvp.Key)) result[kvp.Key] = new List<PointGroup.SymmetryElement>();
                        Vector3 perp = GetPerpendicular(principalAxis);
                        int sampleCount = InfiniteMirrorExamples;
                        for (int i = 0; i < sampleCount; i++)
                        {
                            float angle = i * 180f / sampleCount;
                            Vector3 axis = Quaternion.AngleAxis(angle, principalAxis) * perp;
                            var newEl = new PointGroup.SymmetryElement
                            {
                                Name = $"σv {angle:F0}°",
                                Type = "Mirror",
                                Order = 1,
                                Axis = axis,
                                Matrix = PointGroup.BuildMirrorMatrix(axis)
                            };
                            result[kvp.Key].Add(newEl);
                        }
                        infiniteHeaderOverrides[kvp.Key] = "∞σv";
                    }
                    else if (el.Type == "Mirror" && kvp.Key.Contains("σ<sub>h</sub>"))
                    {
                        // Mirrors in a class whose key contains the σh markup are dropped with no
                        // replacement.
                        continue;
                    }
                    else
                    {
                        kept.Add(el);
                    }
                }
                // Kept elements are appended after any sampled mirrors. A class with nothing kept
                // and nothing sampled gets no key in the result.
                if (kept.Count > 0)
                {
                    if (!result.ContainsKey(kvp.Key)) result[kvp.Key] = new List<PointGroup.SymmetryElement>();
                    result[kvp.Key].AddRange(kept);
                }
            }

            if (rotKey != null)
            {
                if (!result.ContainsKey(rotKey)) result[rotKey] = new List<PointGroup.SymmetryElement>();
                // i runs from 2 to 8, giving C2 through C8, each a rotation of 360/i about the
                // principal axis. For example, C3 turns 120°.
                int sampleCount= InfiniteRotationExamples;
                for (int i = 2; i <= sampleCount + 1; i++)
                {
                    var newEl = new PointGroup.SymmetryElement
                    {
                        Name = $"C{i}",
                        Type = "Rotation",
                        Order = i,
                        Axis = principalAxis,
                        Matrix = Matrix4x4.Rotate(Quaternion.AngleAxis(360f / i, principalAxis))
                    };
                    result[rotKey].Add(newEl);
                }
                infiniteHeaderOverrides[rotKey] = "2C∞";
            }

            if (improperKey != null)
            {
                if (!result.ContainsKey(improperKey)) result[improperKey] = new List<PointGroup.SymmetryElement>();
                // Same pattern as the rotations, giving S2 through S8, each built from 360/i about
                // the principal axis.
                int sampleCount= InfiniteImproperExamples;
                for (int i = 2; i <= sampleCount + 1; i++)
                {
                    var newEl = new PointGroup.SymmetryElement
                    {
                        Name = $"S{i}",
                        Type = "ImproperRotation",
                        Order = i,
                        Axis = principalAxis,
                        Matrix = PointGroup.BuildImproperRotationMatrix(360f / i, principalAxis)
                    };
                    result[improperKey].Add(newEl);
                }
                infiniteHeaderOverrides[improperKey] = "2S∞";
            }

            if (c2Key != null)
            {
                if (!result.ContainsKey(c2Key)) result[c2Key] = new List<PointGroup.SymmetryElement>();
                Vector3 perp = GetPerpendicular(principalAxis);
                // Eight half-turn axes perpendicular to the principal axis, at 22.5° steps from 0
                // to 157.5°.
                int sampleCount= InfiniteC2Examples;
                for (int i = 0; i < sampleCount; i++)
                {
                    float angle = i * 180f / sampleCount;
                    Vector3 axis = Quaternion.AngleAxis(angle, principalAxis) * perp;
                    var newEl = new PointGroup.SymmetryElement
                    {
                        Name = $"C2 {angle:F0}°",
                        Type = "Rotation",
                        Order = 2,
                        Axis = axis,
                        Matrix = Matrix4x4.Rotate(Quaternion.AngleAxis(180f, axis))
                    };
                    result[c2Key].Add(newEl);
                }
                infiniteHeaderOverrides[c2Key] = "∞C2";
            }

            return result;
        }
        #region Visualization


        /// <summary>
        /// Distinct directions of the highest proper rotation order. Opposite vectors count as one
        /// direction.
        /// </summary>
        private readonly List<Vector3> principalAxes = new();
        private int principalOrder;

        /// <summary>
        /// The rotation and improper counts give orders 2 through 8. The mirror and C2 counts are
        /// the number of evenly spaced directions across 180°.
        /// </summary>
        private const int InfiniteRotationExamples=7; // represented as "2C∞"
        private const int InfiniteImproperExamples=7; // represented as "2S∞" 
        private const int InfiniteMirrorExamples=8; // represented as "∞σv"
        private const int InfiniteC2Examples=8; // represented as "∞C2"
        /// <summary>
        /// Finds the highest order among rotations with a nonzero axis, then keeps each distinct
        /// axis of that order. Example: a set holding C3 and C2 axes gives order 3 with only the C3
        /// directions. After the expansion, the sampled C8 sets order 8.
        /// </summary>
        private void ComputePrincipalAxes()
        {
            principalAxes.Clear();
            principalOrder = 0;

            int maxOrder = 0;
            foreach (var kvp in elements)
                foreach (var el in kvp.Value)
                    if (el.Type == "Rotation" && el.Axis != Vector3.zero && el.Order > maxOrder)
                        maxOrder = el.Order;

            // With no rotation axis at all, the list stays empty, so IsOnPrincipalAxis returns
            // false for every element.
            if (maxOrder == 0) return;
            principalOrder = maxOrder;

            foreach (var kvp in elements)
                foreach (var el in kvp.Value)
                    if (el.Type == "Rotation" && el.Axis != Vector3.zero && el.Order == maxOrder)
                    {
                        Vector3 axis = el.Axis.normalized;
                        if (!principalAxes.Exists(p => Mathf.Abs(Vector3.Dot(p, axis)) > 0.99f))
                            principalAxes.Add(axis);
                    }
        }
        /// <summary>
        /// True only for a rotation of exactly principalOrder along a principal direction. For
        /// example, a C2 sharing a C4's axis returns false.
        /// </summary>
        private bool IsOnPrincipalAxis(PointGroup.SymmetryElement el)
        {
            if (el.Type != "Rotation") return false;
            if (el.Axis == Vector3.zero) return false;
            if (el.Order != principalOrder) return false;
            Vector3 axis = el.Axis.normalized;
            return principalAxes.Exists(p => Mathf.Abs(Vector3.Dot(p, axis)) > 0.99f);
        }

        private void AssignGroupColors()
        {
            groupColors.Clear();
            int colorIdx = 0;
            int total = elements.Count;

            foreach (var key in elements.Keys)
            {
                // A palette cycles by class index: with 3 colours and 5 classes, the classes get
                // colours 0, 1, 2, 0, 1. Without a palette, hues are spread evenly: 4 classes give
                // hues 0, 0.25, 0.5 and 0.75 at saturation 0.65.
                Color c = classPalette != null && classPalette.Length > 0
                    ? classPalette[colorIdx % classPalette.Length]
                    : Color.HSVToRGB(colorIdx / (float)Mathf.Max(total, 1), 0.65f, 1f);

                groupColors[key] = c;
                colorIdx++;
            }
        }

        private Color GetGroupColor(string groupName)
        {
            // Yellow is used for any class name that AssignGroupColors did not colour.
            return groupColors.TryGetValue(groupName, out Color c) ? c : Color.yellow;
        }
        #endregion
    }

}
