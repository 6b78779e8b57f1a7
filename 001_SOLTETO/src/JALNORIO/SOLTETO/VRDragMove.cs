/*
 * Lets a VR controller grab this object with a ray and drag it while keeping it inside a sphere.
 * The grab action's started event picks the hand from the device usages and finds that controller
 * object by name. Dragging begins only if a ray from the controller hits this object; the canceled
 * event ends the drag. While dragging, Update keeps the offset between object and controller
 * recorded at grab time and clamps the result into the boundary sphere.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

namespace JALNORIO.SOLTETO
{
    public class VRDragMove : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned before the component is enabled, because OnEnable and OnDisable
        /// subscribe through it directly.
        /// </summary>
        public InputActionReference grabButtonReference; // 使用 Inspector 指定
        public SphereCollider boundary; // 指定移動範圍

        private bool isDragging = false;
        private Transform controllerTransform;
        private Vector3 offset;
        bool isLeftHand;
        private void OnEnable()
        {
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
            // If neither usage is present, the flag keeps its value from the previous grab.
            if (device.usages.Contains(CommonUsages.LeftHand))
            {
                isLeftHand = true;
            }
            else if (device.usages.Contains(CommonUsages.RightHand))
            {
                isLeftHand = false;
            }
            TryStartDragging(isLeftHand); // 根據按鍵選擇手部
        }

        private void OnGrabEnd(InputAction.CallbackContext context)
        {
            // Releasing without an active drag does nothing.
            if (isDragging)
            {
                isDragging = false;
                controllerTransform = null;
            }
        }


        private void TryStartDragging(bool leftHand)
        {

            Transform handTransform = leftHand ? GetHandTransform(true) : GetHandTransform(false);
            Debug.Log("handTransform: " + handTransform); // 檢查手部 Transform

            if (handTransform == null)
            {
                
                return;
            }

            Ray ray = new Ray(handTransform.position, handTransform.forward);
            Debug.DrawRay(handTransform.position, handTransform.forward * 10, Color.red, 0.1f);

            RaycastHit hit;
            // The ray has no length limit and no layer mask, and its first hit must be this object
            // itself, so anything in front of it blocks the grab.
            if (Physics.Raycast(ray, out hit) && hit.transform == transform)
            {
                isDragging = true;
                controllerTransform = handTransform;
                // The offset is in world space and fixed for the whole drag, so the object follows
                // the controller's movement but not its rotation.
                offset = transform.position - controllerTransform.position;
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
            if (controllerTransform == null) return;

            Vector3 targetPosition = controllerTransform.position + offset;
            transform.position = ClampPositionWithinSphere(targetPosition);
        }

        private Vector3 ClampPositionWithinSphere(Vector3 position)
        {
            if (boundary == null)
                return position;

            SphereCollider sphereCol = boundary;
            if (sphereCol == null)
                return position;

            // 取得世界座標中心點
            Vector3 center = sphereCol.transform.position + sphereCol.center;
            // The sphere's radius is scaled by the largest axis of its transform's world scale.
            float radius = sphereCol.radius * Mathf.Max(
                sphereCol.transform.lossyScale.x,
                sphereCol.transform.lossyScale.y,
                sphereCol.transform.lossyScale.z
            );


            Vector3 direction = position - center;
            // A target outside the sphere is pulled back onto its surface along the line from the
            // centre: with radius 1, a target 3 units out lands 1 unit out in the same direction.
            if (direction.sqrMagnitude > radius * radius)
            {
                direction = direction.normalized * radius;
                position = center + direction;
            }



            return position;
        }


        private Vector3 ClampPositionWithinBounds(Vector3 position)
        {
            if (boundary == null) return position;

            Bounds bounds = boundary.bounds;
            position.x = Mathf.Clamp(position.x, bounds.min.x, bounds.max.x);
            position.y = Mathf.Clamp(position.y, bounds.min.y, bounds.max.y);
            position.z = Mathf.Clamp(position.z, bounds.min.z, bounds.max.z);

            return position;
        }

        private Transform GetHandTransform(bool leftHand)
        {
            // Controllers are looked up by scene object name on every grab, so a scene without
            // objects of exactly these names cannot start a drag.
            GameObject handObject = GameObject.Find(leftHand ? "Left Controller" : "Right Controller");

            if (!handObject)
            {
                return null;
            }

            return handObject.transform;
        }


    }

}
