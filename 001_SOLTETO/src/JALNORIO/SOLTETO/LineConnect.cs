/*
 * Draws a smooth curve through a list of scene transforms into the attached LineRenderer and
 * regenerates it every frame, so the line follows the points as they move. Control points are
 * joined with Catmull-Rom segments. The line length is summed once, on the first frame that has at
 * least two points.
 */
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class LineConnect : MonoBehaviour
    {
        LineRenderer _lineRenderer;
        [SerializeField] private Transform[] _controlPointsList;
        /// <summary>
        /// Sets how many points are generated per segment between consecutive control points; with
        /// zero, only the final point is emitted.
        /// </summary>
        [SerializeField] private int smoothness = 10; // 曲线细分程度
        private bool getLength = true;

        void Start()
        {
            // The renderer is fetched once here, and Update expects a LineRenderer on the same
            // object.
            _lineRenderer = GetComponent<LineRenderer>();
        }

        void Update()
        {
            if (_controlPointsList.Length < 2)
                return;

            // 计算平滑曲线
            System.Collections.Generic.List<Vector3> curvePoints = GenerateSmoothCurve();
            _lineRenderer.positionCount = curvePoints.Count;
            _lineRenderer.SetPositions(curvePoints.ToArray());

            // 🔹 只在第一幀計算長度
            if (getLength)
            {
                getLength = false;
                //  計算長度
                GetLineLength();
            }

        }

        // Catmull-Rom 插值法，生成圆滑曲线
        System.Collections.Generic.List<Vector3> GenerateSmoothCurve()
        {
            System.Collections.Generic.List<Vector3> smoothPoints = new System.Collections.Generic.List<Vector3>();

            // Each segment runs from point i to point i+1. The outer neighbours are clamped to the
            // first and last points, so the curve still passes through both ends.
            for (int i = 0; i < _controlPointsList.Length - 1; i++)
            {
                Vector3 p0 = _controlPointsList[Mathf.Max(i - 1, 0)].position;
                Vector3 p1 = _controlPointsList[i].position;
                Vector3 p2 = _controlPointsList[i + 1].position;
                Vector3 p3 = _controlPointsList[Mathf.Min(i + 2, _controlPointsList.Length - 1)].position;

                for (int j = 0; j < smoothness; j++)
                {
                    // t runs from 0 up to just below 1, leaving each segment's end to the next
                    // segment. For example, 3 points with smoothness 10 give 20 samples plus the
                    // final point, 21 in all.
                    float t = (float)j / smoothness;
                    smoothPoints.Add(CatmullRom(p0, p1, p2, p3, t));
                }
            }

            // 加入最后一个控制点
            smoothPoints.Add(_controlPointsList[_controlPointsList.Length - 1].position);
            return smoothPoints;
        }

        float GetLineLength()
        {
            if (_lineRenderer.positionCount < 2)
                return 0f;

            float totalLength = 0f;
            Vector3[] positions = new Vector3[_lineRenderer.positionCount];
            _lineRenderer.GetPositions(positions);

            // The length is the sum of straight distances between consecutive line vertices, so it
            // approximates the curve more closely as smoothness rises.
            for (int i = 0; i < positions.Length - 1; i++)
            {
                totalLength += Vector3.Distance(positions[i], positions[i + 1]);
            }
            return totalLength;
        }



        // Catmull-Rom 插值公式
        Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;

            // For uniform Catmull-Rom, t=0 returns p1 and t=1 returns p2, with tangents taken from
            // p0 and p3.
            return 0.5f * ((2f * p1) + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }
    }
}
