/*
 * Draws a smooth Catmull-Rom curve through the control points and slides a dot along it as
 * reaction-coordinate slider values arrive from the UI subject. Awake builds the handler table,
 * and OnEnable and OnDisable attach and detach this observer. Start samples the curve once into
 * pathPoints, draws it and caches its length. Each slider value becomes a distance that is walked
 * along the sampled polyline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class DotFollowPath : MonoBehaviour, IObserver
    {
        [SerializeField] private Subject _uiActionSubject;
        
        private Dictionary<UIDefinition.UiGeneralAction , Action<object>> _uiActionHandlers;
        private Dictionary<UIDefinition.UiButtonAction , Action<object>> _uiButtonActionHandlers;
        private Dictionary<UIDefinition.UiToggleAction, Action<object>> _uiToggleActionHandlers;

        
        
        
        
        
        [SerializeField] private LineRenderer lineRenderer;
        [SerializeField] private SpriteRenderer dotSpriteRenderer;

        // 控制點
        [SerializeField] private Transform[] _controlPointsList;
        
        /// <summary>
        /// Samples per segment; 3 control points with smoothness 10 give 2×10+1 = 21 path points.
        /// </summary>
        [SerializeField] private int smoothness = 10;
        
        
        private Vector3[] pathPoints;
        private float totalLength;

        private void Awake()
        {
            RegisterUIActionHandlers();
        }
        
        
        private void RegisterUIActionHandlers()
        {
            // Slider data must be a boxed float; any other payload type makes the unboxing cast
            // throw InvalidCastException.
            _uiActionHandlers = new Dictionary<UIDefinition.UiGeneralAction, Action<object>>()
            {
                { UIDefinition.UiGeneralAction.ReactionCoordinateSliderChanged ,                         value => HandleReactionCoordinateAnimationSlider((float)value) },
            };
        }
        
       void Start()
        { 
            // Fewer than two control points form no segment, so nothing is sampled or drawn.
            if (_controlPointsList.Length < 2) return;

            // 產生曲線上點並畫線
            pathPoints = GenerateSmoothCurve().ToArray();
            lineRenderer.positionCount = pathPoints.Length;
            lineRenderer.SetPositions(pathPoints);

            totalLength = CalculatePathLength(pathPoints);
        }


        

        
        
        

        // 被外部呼叫的百分比函式
        private void HandleReactionCoordinateAnimationSlider(float value)
        {
            // E.g. value 0.25 on a path of length 8 gives target distance 2; values outside 0–1
            // pin the dot to an end of the path.
            float targetDistance = Mathf.Lerp(0f, totalLength, Mathf.Clamp01(value));
            Vector3 pos = GetPointAlongPath(targetDistance);
            dotSpriteRenderer.transform.position = pos;
            
        }
        
        // 從起點走指定距離取得該位置
        private Vector3 GetPointAlongPath(float distance)
        {
            float acc = 0f;
            // Walks the segments, summing their lengths, until one reaches the target, then
            // interpolates inside it; e.g. segments of length 3 and 5 with distance 4 give t =
            // (4-3)/5 = 0.2 on the second segment.
            for (int i = 0; i < pathPoints.Length - 1; i++)
            {
                float segLength = Vector3.Distance(pathPoints[i], pathPoints[i + 1]);
                if (acc + segLength >= distance)
                {
                    float t = (distance - acc) / segLength;
                    return Vector3.Lerp(pathPoints[i], pathPoints[i + 1], t);
                }
                acc += segLength;
            }
            // fallback 為尾端
            return pathPoints[pathPoints.Length - 1];
        }

        private List<Vector3> GenerateSmoothCurve()
        {
            List<Vector3> points = new List<Vector3>();

            for (int i = 0; i < _controlPointsList.Length - 1; i++)
            {
                // At either end the missing outer neighbour is replaced by the endpoint itself, so
                // the curve still begins and ends on the end control points.
                Vector3 p0 = _controlPointsList[Mathf.Max(i - 1, 0)].position;
                Vector3 p1 = _controlPointsList[i].position;
                Vector3 p2 = _controlPointsList[i + 1].position;
                Vector3 p3 = _controlPointsList[Mathf.Min(i + 2, _controlPointsList.Length - 1)].position;

                // t stays below 1, so each segment's end point is added only as the next segment's
                // start; the final control point is appended after the loop.
                for (int j = 0; j < smoothness; j++)
                {
                    float t = j / (float)smoothness;
                    points.Add(CatmullRom(p0, p1, p2, p3, t));
                }
            }

            // 確保最後一個點也加入
            points.Add(_controlPointsList[_controlPointsList.Length - 1].position);
            return points;
        }

        private float CalculatePathLength(Vector3[] points)
        {
            float length = 0f;
            for (int i = 0; i < points.Length - 1; i++)
            {
                length += Vector3.Distance(points[i], points[i + 1]);
            }
            return length;
        }

        /// <summary>
        /// Uniform Catmull-Rom between p1 and p2, with p0 and p3 shaping the tangents; t = 0
        /// returns p1 and t = 1 returns p2.
        /// </summary>
        private Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            return 0.5f * ((2f * p1) +
                (-p0 + p2) * t +
                (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
                (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        #region Implement IObserver
        public void OnNotify(UIDefinition.UiGeneralAction action, object data = null)
        {
            if (_uiActionHandlers.TryGetValue(action, out var handler))
            {
                handler(data);
            }
            

        }

        public void OnNotify(UIDefinition.UiToggleAction action, object data = null)
        {
            
          
            
        }

        public void OnNotify(UIDefinition.UiButtonAction action, object data = null)
        {
            
        }
        
        /// <summary>
        /// Unity calls Awake before OnEnable, so the handlers exist before any notification can
        /// arrive.
        /// </summary>
        private void OnEnable()
        {
            _uiActionSubject.AddObserver(this);
        }
        
        private void OnDisable()
        {
            _uiActionSubject.RemoveObserver(this);
        }
        #endregion
        
    }
}
