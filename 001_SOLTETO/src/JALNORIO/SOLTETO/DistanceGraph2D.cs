/*
 * Draws a two-axis chart into a CPU pixel buffer that a RawImage displays. The chart shows the
 * distance between two time-sampled positions against the left axis and an integer bond-type step
 * track against the right axis, over a time axis along the bottom. Plot is the only public entry
 * point. It sizes the texture, samples the callbacks, repaints the buffer layer by layer and
 * rebuilds the TextMeshPro labels, then uploads the buffer once with Apply. Bottom tick values
 * come from BuildTimeTickSet and GenerateNiceTicks, and FormatNumber formats their labels.
 * FilterTicksByPixelGap thins every set of major ticks before they are drawn and labelled.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// Keeps the inspector settings, the texture, its pixel buffer and the spawned labels between
    /// calls. Each Plot call redraws everything from scratch, so no drawing state carries over
    /// except the texture object itself.
    /// </summary>
    public class DistanceGraph2D : MonoBehaviour
    {
        [Header("UI")]
        [SerializeField] private RawImage graphImage;
        /// <summary>
        /// If either this or labelPrefab is missing, SpawnAxisLabel returns early, so ticks are
        /// still drawn but no text appears.
        /// </summary>
        [SerializeField] private RectTransform labelRoot;
        [SerializeField] private TextMeshProUGUI labelPrefab;

        // === 調整旗標 ===
        [SerializeField] private bool timeThousandSeparators = false; // 千分位
        /// <summary>
        /// FormatNumber checks the SI flag first, so it wins over thousand separators.
        /// timeFallbackFormat is used only when both flags are off.
        /// </summary>
        [SerializeField] private bool timeUseSIPrefix = false;        // SI 前綴 (k/M/μ...)
        /// <summary>
        /// When false, the bottom ticks point Inward, upward into the plot area. Plot never asks
        /// for Cross.
        /// </summary>
        [SerializeField] private bool bottomMajorTicksOutward = false; // 底部 major 是否向外
        [SerializeField] private bool bottomMinorTicksOutward = false; // 底部 minor 是否向外

        [Header("Canvas Size")]
        [SerializeField] private int width = 800;
        [SerializeField] private int height = 380;
        /// <summary>
        /// The same inset applies on all four sides. With the defaults the plot area spans x
        /// 40..760 and y 40..340, and tick lengths are capped at margin-2 so outward ticks stay on
        /// the canvas.
        /// </summary>
        [SerializeField][Range(10, 160)] private int margin = 40;

        [Header("Background & Axes")]
        [SerializeField] private Color backgroundColor = new Color(0.10f, 0.10f, 0.10f, 1f);
        [SerializeField] private Color axisColor = new Color(0.90f, 0.90f, 0.90f, 1f);
        /// <summary>
        /// DrawThickLine draws thickness/2 extra lines on each side, so a thickness of 2 gives a
        /// 3-pixel-wide axis.
        /// </summary>
        [SerializeField] private int axisThickness = 2;

        [Header("Grid")]
        [SerializeField] private int gridStepY = 4;
        [SerializeField] private int gridStepX = 5;
        [SerializeField] private Color gridColor = new Color(1f, 1f, 1f, 0.10f);

        [Header("Distance Line (Left Axis)")]
        [SerializeField] private Color distanceLineColor = new Color(1f, 0.25f, 0.25f, 1f);
        [SerializeField] private int distanceLineThickness = 2;

        [Header("BondType (Right Axis)")]
        [SerializeField] private bool drawBondTypeTrack = true;
        [SerializeField] private Color bondTrackColor = new Color(0.8f, 0.8f, 0.8f, 1f);
        /// <summary>
        /// With 6 the track is 7 pixels wide, since half = 3 gives offsets -3..3.
        /// </summary>
        [SerializeField] private int bondTrackThickness = 6;

        [Header("Ticks & Labels (General)")]
        [SerializeField] private int tickLength = 14;
        [SerializeField] private int tickThickness = 3;
        [SerializeField] private Color tickColor = new Color(1f, 0f, 0f, 1f);

        /// <summary>
        /// A label's distance from its axis is labelOffset + tickLength + labelExtraOutside, which
        /// is 22 + 14 + 26 = 62 pixels with the defaults.
        /// </summary>
        [SerializeField] private float labelOffset = 22f;

        [SerializeField] private float labelExtraOutside = 26f;

        /// <summary>
        /// This is the minimum spacing, measured along the axis, between major ticks that
        /// FilterTicksByPixelGap keeps. Minor ticks are not filtered.
        /// </summary>
        [SerializeField][Range(20, 200)] private int minLabelPixelGap = 60;

        [Header("Minor Tick Style")]
        [SerializeField] private int minorTickLength = 8;
        [SerializeField] private int minorTickThickness = 2;
        [SerializeField] private Color minorTickColor = new Color(1f, 1f, 1f, 0.6f);

        [Header("Distance Axis Options (Left)")]
        [SerializeField] private bool useIntegerDistanceTicks = true;
        [SerializeField][Range(3, 12)] private int distanceTicks = 8;

        [Header("Time Axis (Bottom)")]
        [SerializeField] private bool showTimeTicks = true;
        /// <summary>
        /// Passed to GenerateNiceTicks as maxCount, raised to at least 2. The chosen step is the
        /// smallest nice value that is at least span/(count-1).
        /// </summary>
        [SerializeField][Range(2, 50)] private int timeTargetTickCount = 11;
        /// <summary>
        /// When true, tMin and tMax are added as major ticks even when they are not multiples of
        /// the nice step.
        /// </summary>
        [SerializeField] private bool timeIncludeHardEnds = true;
        [SerializeField] private string timeFallbackFormat = "0.###";

        [Header("Key Points (sortedKeysFrame)")]
        [SerializeField] private bool showKeyPoints = true;
        [SerializeField] private Color keyPointFill = new Color(1f, 0.9f, 0.2f, 1f);
        [SerializeField] private Color keyPointOutline = new Color(1f, 1f, 1f, 1f);
        [SerializeField][Range(2, 12)] private int keyPointRadius = 5;
        /// <summary>
        /// The outline is a larger filled disc of radius baseR + width, drawn under the fill. The
        /// visible ring is therefore this many pixels wide.
        /// </summary>
        [SerializeField][Range(0, 4)] private int keyPointOutlineWidth = 2;

        private Texture2D _texture2D;
        /// <summary>
        /// Row-major with index y*width+x, where y = 0 is the bottom row, the order
        /// Texture2D.SetPixels expects. It is reallocated together with the texture, so its length
        /// always matches width*height.
        /// </summary>
        private Color[] _pixels;
        /// <summary>
        /// Holds the labels created by the last Plot. They are destroyed at the start of the next
        /// label pass so they do not pile up.
        /// </summary>
        private readonly List<TextMeshProUGUI> _spawned = new List<TextMeshProUGUI>();

        // ================= Texture & Draw =================
        private void EnsureTexture()
        {
            // The texture is created only on first use or after a size change. Otherwise the same
            // texture and buffer are reused, and Fill overwrites the buffer each Plot.
            if (_texture2D == null || _texture2D.width != width || _texture2D.height != height)
            {
                _texture2D = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp
                };
                // Reallocated with the texture so SetPixelSafe's index y*width+x stays within
                // bounds after a resize.
                _pixels = new Color[width * height];

                graphImage.texture = _texture2D;
                RectTransform rt = graphImage.rectTransform;
                // The rect is given the same size in local units as the texture has in pixels.
                // PixelToLocalInParent depends on this 1:1 mapping to place labels.
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            }
        }
        private void Fill(Color c) { for (int i = 0; i < _pixels.Length; i++) _pixels[i] = c; }
        /// <summary>
        /// Nothing drawn into _pixels is visible until this upload. Plot calls it once, at the end.
        /// </summary>
        private void Apply() { _texture2D.SetPixels(_pixels); _texture2D.Apply(); }
        private void SetPixelSafe(int x, int y, Color c)
        {
            // Clips silently, so lines, ticks and circles that extend past the canvas are cut off
            // instead of wrapping to another row.
            if (x < 0 || x >= width || y < 0 || y >= height) return;
            _pixels[y * width + x] = c;
        }

        /// <summary>
        /// Draws the four sides of the plot frame at the margin inset.
        /// </summary>
        private void DrawAxes()
        {
            DrawThickLine(margin, margin, width - margin, margin, axisColor, axisThickness);       // bottom
            DrawThickLine(margin, height - margin, width - margin, height - margin, axisColor, axisThickness); // top
            DrawThickLine(margin, margin, margin, height - margin, axisColor, axisThickness);    // left
            DrawThickLine(width - margin, margin, width - margin, height - margin, axisColor, axisThickness); // right
        }

        private void DrawGrid()
        {
            // Both loops include i = 0 and i = step count, so the grid reaches the frame edges.
            // Each position is linearly interpolated and rounded.
            for (int i = 0; i <= gridStepY; i++)
            {
                int y = Mathf.RoundToInt(Mathf.Lerp(margin, height - margin, i / (float)gridStepY));
                DrawThickLine(margin, y, width - margin, y, gridColor, 1);
            }
            for (int i = 0; i <= gridStepX; i++)
            {
                int x = Mathf.RoundToInt(Mathf.Lerp(margin, width - margin, i / (float)gridStepX));
                DrawThickLine(x, margin, x, height - margin, gridColor, 1);
            }
        }

        /// <summary>
        /// Draws a thick line as parallel one-pixel lines offset along the unit normal (-dy,
        /// dx)/len. For example, a horizontal line with thickness 2 has normal (0,1) and offsets
        /// -1, 0 and 1, giving three rows.
        /// </summary>
        private void DrawThickLine(int startX, int startY, int endX, int endY, Color color, int lineThickness = 2)
        {
            int dx = endX - startX, dy = endY - startY;
            // Clamping the length to at least 1 avoids a division by zero for a zero-length line.
            // In that case nx and ny are 0, so every copy lands on the same pixels.
            float len = Mathf.Max(1f, Mathf.Sqrt(dx * dx + dy * dy));
            float nx = (-dy) / len, ny = dx / len;

            // Integer division, so odd and even thicknesses produce 2*half+1 lines. Both 2 and 3
            // give 3 lines.
            int half = Mathf.Max(0, lineThickness / 2);
            for (int i = -half; i <= half; i++)
            {
                int ox = Mathf.RoundToInt(nx * i), oy = Mathf.RoundToInt(ny * i);
                DrawLine(startX + ox, startY + oy, endX + ox, endY + oy, color);
            }
        }
        /// <summary>
        /// Integer Bresenham for all eight directions. The endpoint is included, and every pixel
        /// goes through SetPixelSafe.
        /// </summary>
        private void DrawLine(int startX, int startY, int endX, int endY, Color color)
        {
            int dx = Mathf.Abs(endX - startX), sx = startX < endX ? 1 : -1;
            int dy = -Mathf.Abs(endY - startY), sy = startY < endY ? 1 : -1;
            // err combines the x error (dx) with the negated y error (dy). Checking e2 against
            // each decides whether x, y or both advance, so diagonal steps move both coordinates.
            int err = dx + dy;

            while (true)
            {
                SetPixelSafe(startX, startY, color);
                if (startX == endX && startY == endY) break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; startX += sx; }
                if (e2 <= dx) { err += dx; startY += sy; }
            }
        }

        // ================= Ticks & Labels =================
        private void ClearLabels()
        {
            // The null check relies on Unity's overloaded equality, so labels that were already
            // destroyed elsewhere are skipped.
            for (int i = 0; i < _spawned.Count; i++)
                if (_spawned[i] != null) Destroy(_spawned[i].gameObject);
            _spawned.Clear();
        }

        /// <summary>
        /// Samples the two position callbacks over the time range, draws everything into the buffer
        /// and rebuilds the labels. yMinOverride and yMaxOverride replace the automatic distance
        /// range. timeAxisKeys sets the time range from its first and last entries and also
        /// supplies the key-point times.
        /// </summary>
        public void Plot(
            System.Func<float, Vector3> getPosA,
            System.Func<float, Vector3> getPosB,
            System.Func<float, int> getBondType,
            int samples = 200,
            float? yMinOverride = null,
            float? yMaxOverride = null,
            IList<float> timeAxisKeys = null)
        {
            if (graphImage == null) { Debug.LogError("[DistanceGraph2D] graphImage 未綁定"); return; }
            // At least two samples are needed so that u = i/(samples-1) never divides by zero and
            // the polyline has a segment.
            if (samples < 2) samples = 2;
            EnsureTexture();

            // 時間軸
            float tMin = 0f, tMax = 1f;
            // The range comes from the first and last entries in the order given, not from their
            // minimum and maximum. A null or empty list keeps 0..1.
            if (timeAxisKeys != null && timeAxisKeys.Count > 0) { tMin = timeAxisKeys[0]; tMax = timeAxisKeys[timeAxisKeys.Count - 1]; }
            // A reversed or zero-length range is widened to one unit past tMin. For example, keys
            // {5} give 5..6.
            if (tMax <= tMin) tMax = tMin + 1f;

            // 取樣
            float[] tNorm = new float[samples];
            float[] distances = new float[samples];
            int[] bondTypes = new int[samples];
            float distanceMin, distanceMax;

            for (int i = 0; i < samples; i++)
            {
                // u runs from 0 to 1 inclusive. With the default of 200 samples it advances by
                // 1/199, and tNorm keeps it for the x mapping.
                float u = i / (float)(samples - 1);
                float t = Mathf.Lerp(tMin, tMax, u);
                tNorm[i] = u;

                Vector3 a = getPosA(t);
                Vector3 b = getPosB(t);
                distances[i] = Vector3.Distance(a, b);
                // Without a bond callback every sample is type 0, which places the track along the
                // bottom edge.
                bondTypes[i] = (getBondType != null) ? getBondType(t) : 0;
            }

            // 距離軸範圍
            distanceMax = MathfExt.Max(distances);
            distanceMin = MathfExt.Min(distances);
            // The automatic range is widened outward to whole numbers. For example, distances from
            // 2.3 to 7.8 give an axis of 2..8.
            float distanceAxisMin = yMinOverride ?? Mathf.Floor(distanceMin);
            float distanceAxisMax = yMaxOverride ?? Mathf.Ceil(distanceMax);
            // Constant data would otherwise give an empty range. For example, all distances of 4.0
            // give an axis of 4..5.
            if (Mathf.Approximately(distanceAxisMin, distanceAxisMax)) distanceAxisMax = distanceAxisMin + 1f;

            // 清畫布 & 軸線
            Fill(backgroundColor);
            DrawGrid();
            DrawAxes();

            // 內部繪圖區（四邊同 margin）
            int xPixelMin = margin;
            int xPixelMax = width - margin;
            int yPixelMin = margin;
            int yPixelMax = height - margin;

            // BondType 底帶
            if (drawBondTypeTrack)
                DrawBondTypeTrack(tNorm, bondTypes, xPixelMin, xPixelMax, yPixelMin, yPixelMax);

            // 距離折線
            int prevX = 0, prevY = 0; bool hasPrev = false;
            for (int i = 0; i < samples; i++)
            {
                // With the defaults, tNorm 0 maps to x 40 and tNorm 1 maps to x 760.
                int px = Mathf.RoundToInt(Mathf.Lerp(xPixelMin, xPixelMax, tNorm[i]));
                // InverseLerp clamps to 0..1, so distances outside an overridden range are pinned
                // to the bottom or top edge of the plot area.
                float normD = Mathf.InverseLerp(distanceAxisMin, distanceAxisMax, distances[i]);
                int py = Mathf.RoundToInt(Mathf.Lerp(yPixelMin, yPixelMax, normD));

                if (hasPrev) DrawThickLine(prevX, prevY, px, py, distanceLineColor, distanceLineThickness);
                prevX = px; prevY = py; hasPrev = true;
            }

            // KEY POINTS
            if (showKeyPoints && timeAxisKeys != null && timeAxisKeys.Count > 0)
            {
                // A copy is made so the caller's list is not reordered. Near-duplicates within
                // 1e-6 are removed by walking backward, so RemoveAt never shifts an entry that has
                // not been visited yet.
                var keys = new List<float>(timeAxisKeys);
                keys.Sort();
                for (int i = keys.Count - 1; i > 0; i--)
                    if (Mathf.Abs(keys[i] - keys[i - 1]) < 1e-6f) keys.RemoveAt(i);

                // The fill radius is never below 2, whatever the inspector value.
                int baseR = Mathf.Max(2, keyPointRadius);
                int outlineR = (keyPointOutlineWidth > 0) ? (baseR + keyPointOutlineWidth) : baseR;

                foreach (float t in keys)
                {
                    // If the keys were not given in ascending order, some keys can fall outside
                    // tMin..tMax. InverseLerp clamps those to the left or right edge.
                    float nt = Mathf.InverseLerp(tMin, tMax, t);

                    // The distance is evaluated exactly at the key time rather than taken from the
                    // nearest sample, so the dot can sit slightly off the polyline between
                    // samples.
                    Vector3 a = getPosA(t);
                    Vector3 b = getPosB(t);
                    float d = Vector3.Distance(a, b);

                    int px = Mathf.RoundToInt(Mathf.Lerp(xPixelMin, xPixelMax, nt));
                    float normD = Mathf.InverseLerp(distanceAxisMin, distanceAxisMax, d);
                    int py = Mathf.RoundToInt(Mathf.Lerp(yPixelMin, yPixelMax, normD));

                    // The larger outline disc is drawn first, and the fill drawn over it leaves
                    // only the outer ring visible.
                    if (keyPointOutlineWidth > 0)
                        DrawCircle(px, py, outlineR, keyPointOutline, filled: true);

                    DrawCircle(px, py, baseR, keyPointFill, filled: true);
                }
            }

            // ======= 顯示刻度/標籤 =======
            ClearLabels();

            // 距離軸（左）— major 外側
            if (useIntegerDistanceTicks &&
                Mathf.Approximately(distanceAxisMin, Mathf.Round(distanceAxisMin)) &&
                Mathf.Approximately(distanceAxisMax, Mathf.Round(distanceAxisMax)) &&
                distanceAxisMax > distanceAxisMin)
            {
                // One tick per integer in the range. For example, an axis of 2..8 gives seven
                // candidate ticks before gap filtering.
                var ticks = new List<double>();
                int from = Mathf.RoundToInt(distanceAxisMin);
                int to = Mathf.RoundToInt(distanceAxisMax);
                for (int v = from; v <= to; v++) ticks.Add(v);

                DrawMajorTicks(
                    axisSide: AxisSide.Left,
                    tickValues: ticks,
                    mapValueToPixel: (double v) =>
                    {
                        // Uses the same mapping as the polyline, so the ticks line up with the
                        // plotted values.
                        float t = Mathf.InverseLerp(distanceAxisMin, distanceAxisMax, (float)v);
                        int py = Mathf.RoundToInt(Mathf.Lerp(yPixelMin, yPixelMax, t));
                        return new Vector2(margin, py);
                    },
                    formatLabel: (double v) => v.ToString("0"),
                    direction: TickDirection.Outward
                );
            }
            else
            {
                var ticks = new List<double>();
                // ticksN intervals produce ticksN+1 evenly spaced values, including both ends,
                // labelled with up to three decimals.
                int ticksN = Mathf.Max(1, distanceTicks);
                for (int i = 0; i <= ticksN; i++)
                    ticks.Add(Mathf.Lerp(distanceAxisMin, distanceAxisMax, i / (float)ticksN));

                DrawMajorTicks(
                    axisSide: AxisSide.Left,
                    tickValues: ticks,
                    mapValueToPixel: (double v) =>
                    {
                        float t = Mathf.InverseLerp(distanceAxisMin, distanceAxisMax, (float)v);
                        int py = Mathf.RoundToInt(Mathf.Lerp(yPixelMin, yPixelMax, t));
                        return new Vector2(margin, py);
                    },
                    formatLabel: (double v) => v.ToString("0.###"),
                    direction: TickDirection.Outward
                );
            }

            // BondType（右）— 固定 {0,1,2,3} — major 外側
            {
                // The right axis is fixed at 0..3 whatever the sampled bond types are.
                var bondMajors = new List<double> { 0, 1, 2, 3 };
                DrawMajorTicks(
                    axisSide: AxisSide.Right,
                    tickValues: bondMajors,
                    mapValueToPixel: (double v) =>
                    {
                        // v/3 matches MapBondTypeToYPixel, so the tick for 2 sits two thirds of
                        // the way up, level with a track at type 2.
                        float u = (float)(v / 3);
                        int py = Mathf.RoundToInt(Mathf.Lerp(yPixelMin, yPixelMax, u));
                        return new Vector2(width - margin, py);
                    },
                    formatLabel: (double v) => v.ToString("0"),
                    direction: TickDirection.Outward
                );
            }

            // 時間軸（下）— 同時呼叫 Minor 與 Major 兩段
            if (showTimeTicks)
            {
                // The tick set is built over the real time range, so the labels show time values
                // rather than the normalised 0..1.
                var ts = BuildTimeTickSet(tMin, tMax, timeTargetTickCount, timeIncludeHardEnds);

                // Minor ticks are drawn before the majors, so a major tick is painted over any
                // minor tick that lands on the same pixels.
                DrawMinorTicks(
                    axisSide: AxisSide.Bottom,
                    tickValues: ts.Minor,
                    mapValueToPixel: (double v) =>
                    {
                        // Bottom ticks map against tMin..tMax. The tMax <= tMin check in Plot keeps the
                        // span non-zero here.
                        float t = (float)((v - tMin) / (tMax - tMin));
                        // Example: with time 0..10, v = 2.5 gives t = 0.25 and x = 40 + 0.25*720 =
                        // 220.
                        int px = Mathf.RoundToInt(Mathf.Lerp(xPixelMin, xPixelMax, t));
                        return new Vector2(px, margin);
                    },
                    direction: bottomMinorTicksOutward ? TickDirection.Outward : TickDirection.Inward
                );

                DrawMajorTicks(
                    axisSide: AxisSide.Bottom,
                    tickValues: ts.Major,
                    mapValueToPixel: (double v) =>
                    {
                        float t = (float)((v - tMin) / (tMax - tMin));
                        int px = Mathf.RoundToInt(Mathf.Lerp(xPixelMin, xPixelMax, t));
                        return new Vector2(px, margin);
                    },
                    formatLabel: (double v) => FormatNumber(v, ts.MajorStep,
                                                            timeThousandSeparators, timeUseSIPrefix,
                                                            timeFallbackFormat),
                    direction: bottomMajorTicksOutward ? TickDirection.Outward : TickDirection.Inward
                );
            }

            // This single upload makes all the layers above visible together.
            Apply();
        }

        // ================= Generic draw: Major =================
        private void DrawMajorTicks(
            AxisSide axisSide,
            IList<double> tickValues,
            System.Func<double, Vector2> mapValueToPixel,
            System.Func<double, string> formatLabel,
            TickDirection direction)
        {
            // An empty or null list draws nothing and spawns no labels.
            if (tickValues == null || tickValues.Count == 0) return;

            // Capped at margin-2 so an outward tick cannot run past the canvas edge. The defaults
            // keep 14.
            int len = Mathf.Min(tickLength, margin - 2);

            var mapped = new List<(double v, Vector2 px)>();
            foreach (var v in tickValues)
                mapped.Add((v, mapValueToPixel(v)));

            // Only the ticks that survive filtering get a mark and a label. Filtering sorts the
            // list by pixel position, so labels are spawned in screen order.
            mapped = FilterTicksByPixelGap(axisSide, mapped);

            foreach (var item in mapped)
            {
                double v = item.v;
                Vector2 px = item.px;
                // The mappers already return rounded pixel coordinates, so the int cast does not
                // change them.
                int axisX = (int)px.x, axisY = (int)px.y;

                DrawOneTick(axisSide, axisX, axisY, len, tickColor, tickThickness, direction);

                string label = formatLabel(v);
                SpawnAxisLabel(axisSide, label, axisX, axisY);
            }
        }

        // ================= Generic draw: Minor =================
        private void DrawMinorTicks(
            AxisSide axisSide,
            IList<double> tickValues,
            System.Func<double, Vector2> mapValueToPixel,
            TickDirection direction)
        {
            // Minor ticks skip gap filtering and labels, so every value in the list is drawn.
            if (tickValues == null || tickValues.Count == 0) return;

            int len = Mathf.Min(minorTickLength, margin - 2);
            foreach (var v in tickValues)
            {
                Vector2 px = mapValueToPixel(v);
                int axisX = (int)px.x, axisY = (int)px.y;
                DrawOneTick(axisSide, axisX, axisY, len, minorTickColor, minorTickThickness, direction);
            }
        }

        // ================= Small helpers =================
        private void DrawOneTick(AxisSide side, int axisX, int axisY, int len, Color col, int thick, TickDirection dir)
        {
            // half is used only by Cross, which centres the tick on the axis.
            int half = len / 2;

            // Directions are relative to the plot area. Because y grows upward, Bottom Inward
            // extends to y + len, into the plot, while Bottom Outward extends to y - len, into the
            // margin.
            switch (side)
            {
                case AxisSide.Left:
                    if (dir == TickDirection.Inward) DrawThickLine(axisX, axisY, axisX + len, axisY, col, thick);
                    else if (dir == TickDirection.Outward) DrawThickLine(axisX - len, axisY, axisX, axisY, col, thick);
                    else DrawThickLine(axisX - half, axisY, axisX + half, axisY, col, thick);
                    break;

                case AxisSide.Right:
                    if (dir == TickDirection.Inward) DrawThickLine(axisX, axisY, axisX - len, axisY, col, thick);
                    else if (dir == TickDirection.Outward) DrawThickLine(axisX, axisY, axisX + len, axisY, col, thick);
                    else DrawThickLine(axisX - half, axisY, axisX + half, axisY, col, thick);
                    break;

                case AxisSide.Bottom:
                    if (dir == TickDirection.Inward) DrawThickLine(axisX, axisY, axisX, axisY + len, col, thick);
                    else if (dir == TickDirection.Outward) DrawThickLine(axisX, axisY - len, axisX, axisY, col, thick);
                    else DrawThickLine(axisX, axisY - half, axisX, axisY + half, col, thick);
                    break;

                case AxisSide.Top:
                    if (dir == TickDirection.Inward) DrawThickLine(axisX, axisY, axisX, axisY - len, col, thick);
                    else if (dir == TickDirection.Outward) DrawThickLine(axisX, axisY, axisX, axisY + len, col, thick);
                    else DrawThickLine(axisX, axisY - half, axisX, axisY + half, col, thick);
                    break;
            }
        }

        /// <summary>
        /// 以「該軸方向」的像素距離過濾刻度（保留端點）
        /// </summary>
        private List<(double v, Vector2 px)> FilterTicksByPixelGap(
            AxisSide axisSide,
            List<(double v, Vector2 px)> mappedTicks)
        {
            // Lists of two or fewer entries are returned unchanged, since both endpoints are
            // always kept.
            if (mappedTicks == null || mappedTicks.Count <= 2) return mappedTicks;

            bool isVerticalAxis = (axisSide == AxisSide.Left || axisSide == AxisSide.Right);

            // Sorts the caller's list in place by the coordinate along the axis: y for Left and
            // Right, x for Bottom and Top.
            mappedTicks.Sort((a, b) =>
            {
                float ka = isVerticalAxis ? a.px.y : a.px.x;
                float kb = isVerticalAxis ? b.px.y : b.px.x;
                return ka.CompareTo(kb);
            });

            var filtered = new List<(double v, Vector2 px)>();
            filtered.Add(mappedTicks[0]);

            float lastKey = isVerticalAxis ? filtered[0].px.y : filtered[0].px.x;

            // Interior ticks are kept only if they lie at least minLabelPixelGap from the last
            // kept tick. Example: integer ticks 0..10 spaced 30 px apart, with a gap of 60, keep
            // 0, 2, 4, 6, 8 and then 10.
            for (int i = 1; i < mappedTicks.Count - 1; i++)
            {
                float curKey = isVerticalAxis ? mappedTicks[i].px.y : mappedTicks[i].px.x;
                if (Mathf.Abs(curKey - lastKey) >= minLabelPixelGap)
                {
                    filtered.Add(mappedTicks[i]);
                    lastKey = curKey;
                }
            }

            // The last tick is always appended, even when it lies closer than the gap to the
            // previously kept one.
            filtered.Add(mappedTicks[mappedTicks.Count - 1]);
            return filtered;
        }

        // ================= BondType Track =================
        private void DrawBondTypeTrack(
            IList<float> normalizedTimeSamples, IList<int> bondTypeSamples,
            int xPixelMinimum, int xPixelMaximum, int yPixelMinimum, int yPixelMaximum)
        {
            // Assumes bondTypeSamples has at least as many entries as normalizedTimeSamples, since
            // both are read with the same index.
            int MapSampleIndexToXPixel(int sampleIndex)
            {
                float normalized = normalizedTimeSamples[sampleIndex];
                return Mathf.RoundToInt(Mathf.Lerp(xPixelMinimum, xPixelMaximum, normalized));
            }
            int MapBondTypeToYPixel(float rawBondTypeValue)
            {
                // Values are clamped into 0..3, except that exactly 15 is placed at 1.5, halfway
                // up the axis.
                float clampedValue = Mathf.Approximately(rawBondTypeValue, 15f)
                    ? 1.5f
                    : Mathf.Clamp(rawBondTypeValue, 0f, 3f);
                float normalizedY = Mathf.InverseLerp(0f, 3f, clampedValue);
                return Mathf.RoundToInt(Mathf.Lerp(yPixelMinimum, yPixelMaximum, normalizedY));
            }

            // Only counts are checked here. The two lists are expected to come from the same
            // sampling loop.
            if (normalizedTimeSamples == null || bondTypeSamples == null || normalizedTimeSamples.Count == 0) return;

            int previousX = MapSampleIndexToXPixel(0);
            int previousY = MapBondTypeToYPixel(bondTypeSamples[0]);
            // Draws the lead-in from the left edge to the first sample. In Plot, tNorm[0] is 0, so
            // this covers only the first column.
            DrawThickLine(xPixelMinimum, previousY, previousX, previousY, bondTrackColor, bondTrackThickness);

            for (int i = 1; i < normalizedTimeSamples.Count; i++)
            {
                int currentX = MapSampleIndexToXPixel(i);
                int currentY = MapBondTypeToYPixel(bondTypeSamples[i]);
                // When the level changes, the track runs horizontally at the old level up to the
                // new sample and then jumps vertically, drawing a step rather than a slope.
                // Example: types 0, 0, 2 stay flat along the bottom, then rise two thirds of the
                // way up.
                if (currentY != previousY)
                {
                    DrawThickLine(previousX, previousY, currentX, previousY, bondTrackColor, bondTrackThickness);
                    DrawThickLine(currentX, previousY, currentX, currentY, bondTrackColor, bondTrackThickness);
                    previousX = currentX; previousY = currentY;
                }
                else
                {
                    DrawThickLine(previousX, previousY, currentX, previousY, bondTrackColor, bondTrackThickness);
                    previousX = currentX;
                }
            }
        }

        // ================= Label helpers (UI) =================
        private Vector2 PixelToLocalInParent(Vector2 pixel)
        {
            // Converts a texture pixel with a bottom-left origin into an offset from the image
            // centre. The 1:1 rect sizing makes one pixel one local unit. Example: pixel (40, 40)
            // on 800×380 becomes (-360, -150).
            float localX = pixel.x - width * 0.5f;
            float localY = pixel.y - height * 0.5f;
            return new Vector2(localX, localY);
        }
        private Vector2 GraphAnchoredPos()
        {
            return graphImage.rectTransform.anchoredPosition;
        }
        private void DrawCircle(int centerX, int centerY, int radius, Color color, bool filled = false)
        {
            // The scan is limited to the circle's bounding box, clamped to the canvas, so a circle
            // near an edge draws only its visible part.
            int r2 = radius * radius;
            int minX = Mathf.Max(0, centerX - radius);
            int maxX = Mathf.Min(width - 1, centerX + radius);
            int minY = Mathf.Max(0, centerY - radius);
            int maxY = Mathf.Min(height - 1, centerY + radius);

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    int dx = x - centerX;
                    int dy = y - centerY;
                    int d2 = dx * dx + dy * dy;

                    if (filled)
                    {
                        if (d2 <= r2) SetPixelSafe(x, y, color);
                    }
                    else
                    {
                        // The outline keeps pixels with |d² - r²| ≤ r, roughly those within half a
                        // pixel of the radius. For r = 5 that is squared distances 20..30.
                        if (Mathf.Abs(d2 - r2) <= radius) SetPixelSafe(x, y, color);
                    }
                }
            }
        }

        private void SpawnAxisLabel(AxisSide axisSide, string labelText, int axisPixelX, int axisPixelY)
        {
            // Both the parent and the prefab are required. Without them the label is skipped
            // silently and nothing is tracked.
            if (!labelRoot || !labelPrefab) return;

            var tmp = Instantiate(labelPrefab, labelRoot);
            tmp.text = labelText;

            RectTransform rt = tmp.rectTransform;

            // Labels are placed past the full major tick length, not the capped length used when
            // drawing. With the defaults that is 14 + 26 pixels, plus labelOffset.
            float outside = tickLength + labelExtraOutside;

            switch (axisSide)
            {
                case AxisSide.Left:
                    {
                        tmp.alignment = TextAlignmentOptions.Right; // Right|Middle
                        // The pivot is right-middle, so the text ends at the computed point and
                        // grows leftward, away from the axis.
                        Vector2 pLocal = PixelToLocalInParent(new Vector2(axisPixelX, axisPixelY));
                        pLocal.x -= (labelOffset + outside);
                        rt.pivot = new Vector2(1f, 0.5f);
                        rt.anchoredPosition = pLocal + GraphAnchoredPos();
                    }
                    break;
                case AxisSide.Right:
                    {
                        tmp.alignment = TextAlignmentOptions.Left;  // Left|Middle
                        Vector2 pLocal = PixelToLocalInParent(new Vector2(axisPixelX, axisPixelY));
                        pLocal.x += (labelOffset + outside);
                        rt.pivot = new Vector2(0f, 0.5f);
                        rt.anchoredPosition = pLocal + GraphAnchoredPos();
                    }
                    break;
                case AxisSide.Bottom:
                    {
                        tmp.alignment = TextAlignmentOptions.Center;       // Center|Middle
                        // Uses margin rather than axisPixelY, so bottom labels always line up
                        // along the bottom axis.
                        Vector2 pLocal = PixelToLocalInParent(new Vector2(axisPixelX, margin));
                        pLocal.y -= (labelOffset + outside);
                        rt.pivot = new Vector2(0.5f, 1f);
                        rt.anchoredPosition = pLocal + GraphAnchoredPos();
                        // Moves each bottom label to the end of labelRoot's child order, placing
                        // it after the siblings already there.
                        rt.SetAsLastSibling();
                    }
                    break;
                case AxisSide.Top:
                    {
                        tmp.alignment = TextAlignmentOptions.Center;       // Center|Middle
                        Vector2 pLocal = PixelToLocalInParent(new Vector2(axisPixelX, height - margin));
                        pLocal.y += (labelOffset + outside);
                        rt.pivot = new Vector2(0.5f, 0f);
                        rt.anchoredPosition = pLocal + GraphAnchoredPos();
                    }
                    break;
            }

            _spawned.Add(tmp);
        }


        // ================= Helpers for time ticks =================
        private enum AxisSide
        {
            Left,
            Right,
            Bottom,
            Top
        }

        private enum TickDirection
        {
            Inward,
            Outward,
            /// <summary>
            /// Cross draws a tick centred on the axis. Plot never requests it.
            /// </summary>
            Cross
        }

        /// <summary>
        /// Holds the major values, the minor values and the major step. FormatNumber uses the step
        /// to choose the decimal places of the major labels.
        /// </summary>
        private struct TimeTickSet
        {
            public List<double> Major;
            public List<double> Minor;
            public double MajorStep; // 主刻度步長
        }

        /// <summary>
        /// Normalises the range, builds the nice major ticks, then fills each gap between
        /// consecutive majors with minor ticks at one fifth of the major step.
        /// </summary>
        private TimeTickSet BuildTimeTickSet(double min, double max, int targetCount, bool includeHardEnds)
        {
            var result = new TimeTickSet
            {
                Major = new List<double>(),
                Minor = new List<double>(),
                MajorStep = 1.0
            };

            // A reversed range is swapped so every later comparison assumes min ≤ max.
            if (max < min) { (min, max) = (max, min); }
            // A zero-width range gets two identical majors and no minors, so no step is computed
            // from a zero span.
            if (System.Math.Abs(max - min) < 1e-12)
            {
                result.Major.Add(min); result.Major.Add(max);
                result.MajorStep = 1.0;
                return result;
            }

            double step;
            var major = GenerateNiceTicks(min, max,
                Mathf.Max(2, targetCount),
                out step,
                includeHardEnds: includeHardEnds);

            result.MajorStep = step;
            result.Major = major;

            // Five subdivisions give four minor ticks inside each interval between majors that are
            // one full step apart.
            int mNum = 5;
            double minorStepD = step / mNum;

            for (int i = 0; i < major.Count - 1; i++)
            {
                double v0 = major[i];
                double v1 = major[i + 1];

                // Starts at the first multiple of the minor step strictly above v0. The tiny bias
                // pushes past v0 when v0 is itself a multiple, so no minor duplicates a major.
                // Example: v0 = 1 with step 0.2 starts at 1.2.
                double startMinor = System.Math.Ceiling((v0 + 1e-12) / minorStepD) * minorStepD;

                double v = startMinor;
                while (v < v1 - 1e-12)
                {
                    // Rounding to 12 decimals removes the drift from repeated addition, for
                    // example 0.6000000000000001 becomes 0.6.
                    double rv = System.Math.Round(v, 12);
                    if (rv > min - 1e-9 && rv < max + 1e-9)
                        result.Minor.Add(rv);
                    v += minorStepD;
                }
            }

            return result;
        }

        /// <summary>
        /// Chooses a 1, 2, 2.5, 5 or 10 step scaled by a power of ten, then lists its multiples
        /// inside min..max, optionally bracketed by the exact ends. niceStep returns the chosen
        /// step for formatting and minor-tick spacing.
        /// </summary>
        private static List<double> GenerateNiceTicks(double min, double max, int maxCount, out double niceStep, bool includeHardEnds = true)
        {
            if (max < min) { (min, max) = (max, min); }
            double span = max - min;
            // A zero span returns the two ends with a step of 1, so Log10 is never called on zero.
            if (span <= 0)
            {
                niceStep = 1.0;
                return new List<double> { min, max };
            }

            // Example: span=10 with maxCount=11 gives roughStep=1, pow10=1 and niceStep=1. span=7
            // gives roughStep 0.7, pow10 0.1, and of 0.1,0.2,0.25,0.5,1 only 1 fits, so niceStep
            // is 1.
            double roughStep = span / System.Math.Max(2, maxCount - 1);
            double pow10 = System.Math.Pow(10, System.Math.Floor(System.Math.Log10(roughStep)));
            double[] steps = { 1 * pow10, 2 * pow10, 2.5 * pow10, 5 * pow10, 10 * pow10 };
            niceStep = steps[0];
            // Picks the smallest of 1, 2, 2.5, 5 or 10 times pow10 that is at least roughStep;
            // 10×pow10 always fits, since roughStep is below it.
            foreach (var s in steps) { if (roughStep <= s) { niceStep = s; break; } }

            // start and end are the step multiples at or just outside the range. Only the
            // candidates inside the range survive the check below.
            double start = System.Math.Floor(min / niceStep) * niceStep;
            double end = System.Math.Ceiling(max / niceStep) * niceStep;

            var ticks = new List<double>();
            // The half-step slack lets the loop reach end despite floating-point accumulation.
            for (double v = start; v <= end + 0.5 * niceStep; v += niceStep)
            {
                double rv = System.Math.Round(v, 12);
                if (rv >= min - 1e-9 && rv <= max + 1e-9)
                    ticks.Add(rv);
            }

            if (includeHardEnds)
            {
                // Example: min 0.3 and max 7.3 give step 1 and nice ticks 1..7. The hard ends then
                // add 0.3 at the front and 7.3 at the back.
                if (ticks.Count == 0 || System.Math.Abs(ticks[0] - min) > 1e-9) ticks.Insert(0, min);
                if (System.Math.Abs(ticks[ticks.Count - 1] - max) > 1e-9) ticks.Add(max);
            }
            return ticks;
        }

        private static string FormatNumber(double value, double step, bool thousandSep, bool useSIPrefix, string fallbackFormat)
        {
            if (useSIPrefix)
            {
                // Picks an SI prefix from the value's power of a thousand, clamped to pico..tera.
                // A zero value keeps the empty middle prefix.
                double abs = System.Math.Abs(value);
                string[] prefixes = { "p", "n", "μ", "m", "", "k", "M", "G", "T" };
                int mid = 4; int idx = mid;
                if (abs > 0)
                {
                    // Example: value 2500 gives Log10 ≈ 3.4, exp3 = 1 and prefix "k". Its step is
                    // divided by the same scale, so a step of 500 becomes 0.5, giving one decimal
                    // and the label "2.5k".
                    int exp3 = (int)System.Math.Floor(System.Math.Log10(abs) / 3.0);
                    idx = System.Math.Max(0, System.Math.Min(prefixes.Length - 1, exp3 + mid));
                }
                double scale = System.Math.Pow(10, (idx - mid) * 3);
                double scaled = value / scale;
                int dec = ChooseDecimals(step / scale);
                string fmt = $"N{dec}";
                return scaled.ToString(fmt) + prefixes[idx];
            }
            // The "N" format adds group separators. Both it and the fallback follow the current
            // culture's number formatting.
            if (thousandSep)
            {
                int dec = ChooseDecimals(step);
                string fmt = $"N{dec}";
                return value.ToString(fmt);
            }
            // Used when neither flag is set. The default "0.###" shows at most three decimals and
            // no separators.
            return value.ToString(fallbackFormat);
        }

        private static int ChooseDecimals(double step)
        {
            // Zero or negative steps fall back to whole numbers. dec is 0 for steps of 1 or more.
            // Example: step 0.2 gives dec=1, step 0.05 dec=2, and a 2.5 mantissa one more (0.25: 2).
            if (step <= 0) return 0;
            double abs = System.Math.Abs(step);
            // The small bias absorbs Log10 rounding. Without it a step of 0.1 could give a value
            // just above 1 and ceil to 2 decimals.
            int dec = (int)System.Math.Ceiling(-System.Math.Log10(abs) - 1e-9);
            dec = System.Math.Max(0, dec);

            // mant is the step's leading value between 1 and 10. For example, 0.25 gives 2.5,
            // which takes the branch that returns at least one decimal.
            double mant = abs / System.Math.Pow(10, System.Math.Floor(System.Math.Log10(abs)));
            if (mant > 2.1 && mant < 2.6) return System.Math.Max(1, dec + 1);
            // Other steps are capped at six decimals.
            return System.Math.Min(6, dec);
        }
    }
}
