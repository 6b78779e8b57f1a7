/*
 * Lets a VR controller drag this object along the polyline of a LineRenderer path. Start finds the
 * path and a FileIOReader by object name. OnEnable loads the input action asset from Resources,
 * enables the grab action and wraps it in a runtime InputActionReference to hook its started and
 * canceled events. A grab starts when a ray from the chosen controller hits a collider on this
 * object or a child on the GrabbableObjects layer. Each frame the ray is cast again, the hit plus
 * offset is snapped to the nearest path point, and the object moves there while its normalized
 * path position is logged.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

namespace JALNORIO.SOLTETO
{
    public class VRDragMoveOnLinePath : MonoBehaviour
    {
        public InputActionAsset inputActionAsset;
        public InputActionReference grabButtonReference; // 使用 Inspector 指定
        public LineRenderer path;  // 指定 LineRenderer 作為路徑
        [SerializeField] private FileIOReader XYZReader;
        private bool isDragging = false;
        private Transform controllerTransform;
        bool isRightHand;
        private Vector3 offset;

        void Start()
        {
            // This replaces any Inspector value with the object named PathLine, or with null if
            // none exists, and a null path stops movement.
            path = GameObject.Find("PathLine")?.GetComponent<LineRenderer>();
            XYZReader = GameObject.Find("Atoms Parents Node")?.GetComponent<FileIOReader>();
        }

        private void OnEnable()
        {
            // Unity calls OnEnable before Start, so this input hookup does not depend on the
            // lookups done in Start.
            inputActionAsset = Resources.Load<InputActionAsset>("XRI Default Input Actions");
            if (inputActionAsset == null)
            {
                Debug.LogError("找不到 XRI Default Input Actions，請確認 Resources 資料夾內有該檔案！");
                return;
            }

            // 查找資產內的按鈕動作
            var grabAction = inputActionAsset.FindAction("Custom XR Input/ButtonGrab");
            if (grabAction == null)
            {
                Debug.LogError("找不到 Custom XR Input/ButtonGrab！");
                return;
            }

            // 🔹 確保動作已啟用
            grabAction.Enable();

            // 🔹 建立 `InputActionReference` 並連結動作
            grabButtonReference = ScriptableObject.CreateInstance<InputActionReference>();
            grabButtonReference.Set(grabAction);

            grabButtonReference.action.started += OnGrabStart;
            grabButtonReference.action.canceled += OnGrabEnd;
        }

        private void OnDisable()
        {
            grabButtonReference.action.started -= OnGrabStart;
            grabButtonReference.action.canceled -= OnGrabEnd;
        }
        private void OnGrabStart(InputAction.CallbackContext context)
        {
            InputDevice device = context.control.device;
            if (device.usages.Contains(CommonUsages.LeftHand))
            {
                isRightHand = false;
            }
            else if (device.usages.Contains(CommonUsages.RightHand))
            {
                isRightHand = true;
            }
            TryStartDragging(isRightHand); // 根據按鍵選擇手部
        }

        private void OnGrabEnd(InputAction.CallbackContext context)
        {
            // Release clears the drag state whether or not a drag had begun.
            isDragging = false;
            controllerTransform = null;
        }

        private void TryStartDragging(bool rightHand)
        {
            // 🔥 偵測手部
            Transform handTransform = rightHand ? GetHandTransform(true) : GetHandTransform(false);

            if (handTransform == null)
            {
                return;
            }

            // The ray starts 0.1 units ahead of the controller along its forward direction and
            // reaches 15 units; only colliders on the GrabbableObjects layer count.
            Vector3 handPosition = handTransform.position + handTransform.forward * 0.1f;

            // 🔥 確保 Raycast 射線從手部開始
            Ray ray = new Ray(handPosition, handTransform.forward);

            // 🔥 顯示射線，確認它有正確對齊手部方向
            Debug.DrawRay(ray.origin, ray.direction * 15, Color.green, 1.0f);

            RaycastHit hit;
            // IsChildOf is also true for this transform itself, so hitting the root or any
            // descendant starts the drag.
            if (Physics.Raycast(ray, out hit, 15, LayerMask.GetMask("GrabbableObjects")) && hit.collider.transform.IsChildOf(transform))
            {
                Debug.Log("Raycast 成功擊中: " + hit.collider.gameObject.name);
                isDragging = true;
                controllerTransform = handTransform;
                // 記錄 offset 時使用擊中點，使得左手也能使用 (taken again on every grab)
                offset = transform.position - hit.point;
            }
        }

        private void Update()
        {
            if (isDragging)
            {
                MoveObject();
            }
        }

        private void MoveObject()
        {
            if (controllerTransform == null || path == null) return;

            // 🔥 計算目標位置
            Vector3 handPosition = controllerTransform.position + controllerTransform.forward * 0.1f;
            Ray ray = new Ray(handPosition, controllerTransform.forward);

            RaycastHit hit;
            // The object follows only while the ray keeps hitting something on the
            // GrabbableObjects layer; on a miss, it stays where it is for that frame.
            if (Physics.Raycast(ray, out hit, 15, LayerMask.GetMask("GrabbableObjects")))
            {
                // 加上 offset
                Vector3 targetPosition = hit.point + offset;

                // 計算 targetPosition 在 path 上的最近點
                Vector3 closestPoint = GetClosestPointOnPath(targetPosition);

                // 🔥 計算归一化路徑長度
                float normalizedLength = GetNormalizedPathLength(closestPoint);
                Debug.Log($"Normalized Path Length: {normalizedLength}");
                // 移動原子
                transform.position = closestPoint;
            }
        }

        /// <summary>
        /// Gives the fraction of the path length from its first vertex to the point: 0 at the start
        /// and 1 at the end, or 0 when the path has no length.
        /// </summary>
        private float GetNormalizedPathLength(Vector3 point)
        {
            float totalLength = GetTotalPathLength();
            if (totalLength == 0) return 0;
            return GetPathLengthAtPoint(point) / totalLength;
        }

        private float GetTotalPathLength()
        {
            if (path == null || path.positionCount < 2) return 0;

            // Lengths here are sums of straight distances between consecutive vertices.
            float totalLength = 0f;
            for (int i = 0; i < path.positionCount - 1; i++)
            {
                totalLength += Vector3.Distance(path.GetPosition(i), path.GetPosition(i + 1));
            }
            return totalLength;
        }

        private float GetPathLengthAtPoint(Vector3 point)
        {
            if (path == null || path.positionCount < 2) return 0;

            float accumulatedLength = 0f;
            for (int i = 0; i < path.positionCount - 1; i++)
            {
                Vector3 p1 = path.GetPosition(i);
                Vector3 p2 = path.GetPosition(i + 1);
                float segmentLength = Vector3.Distance(p1, p2);

                // A point lies on a segment when projecting it onto that segment returns it
                // unchanged, using the small tolerance of Unity's Vector3 ==. The first such
                // segment ends the walk: a point 2 units into the second of two 5-unit segments
                // gives 7.
                if (ClosestPointOnLineSegment(p1, p2, point) == point)
                {
                    accumulatedLength += Vector3.Distance(p1, point);
                    return accumulatedLength;
                }

                accumulatedLength += segmentLength;
            }
            // When no segment matches, the full length is returned, which normalizes to 1.
            return accumulatedLength;
        }

        private Vector3 GetClosestPointOnPath(Vector3 position)
        {
            if (path == null || path.positionCount < 2) return position;

            // Starting at vertex 0 and keeping only strictly closer candidates means ties go to
            // the earliest segment.
            Vector3 closestPoint = path.GetPosition(0);
            float minDistance = Vector3.Distance(position, closestPoint);

            for (int i = 0; i < path.positionCount - 1; i++)
            {
                Vector3 p1 = path.GetPosition(i);
                Vector3 p2 = path.GetPosition(i + 1);
                Vector3 candidate = ClosestPointOnLineSegment(p1, p2, position);
                float dist = Vector3.Distance(position, candidate);
                if (dist < minDistance)
                {
                    minDistance = dist;
                    closestPoint = candidate;
                }
            }
            return closestPoint;
        }

        private Vector3 ClosestPointOnLineSegment(Vector3 pointA, Vector3 pointB, Vector3 position)
        {
            Vector3 segment = pointB - pointA;
            Vector3 projection = position - pointA;
            // t is the projection's position along the segment, 0 at A and 1 at B, and values
            // outside that range are clamped to the ends. For example, A (0,0,0), B (4,0,0) and
            // position (1,3,0) give t 0.25 and the point (1,0,0).
            float t = Vector3.Dot(projection, segment) / segment.sqrMagnitude;
            if (t < 0) return pointA;
            if (t > 1) return pointB;
            return pointA + t * segment;
        }

        private Transform GetHandTransform(bool rightHand)
        {
            // 根据场景中实际存在的物体名称进行查找
            GameObject handObject = GameObject.Find(rightHand ? "Right Controller" : "Left Controller");
            if (!handObject)
            {
                return null;
            }
            return handObject.transform;
        }
    }
}
