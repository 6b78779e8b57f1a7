/*
 * Lets the mouse rotate (left button) and drag (right or middle button) a root transform on
 * whichever display the cursor is over, and carries linked transforms along with it. Update first
 * resolves the active camera and screen position, which the rotation, movement and hit-test code
 * all read. A press over the root re-bakes each linked pose relative to the root, and
 * SyncLinkedObjects reapplies those poses on frames where the root moved.
 */
using UnityEngine;
using System.Collections.Generic;

public class MoleculeMouseController : MonoBehaviour
{
    [Header("主控物件 (請放入綠色鏡子)")]
    public Transform moleculeRoot; 

    [Header("多螢幕相機清單 (把兩台相機都拖進來)")]
    public Camera[] displayCameras; 

    // 目前滑鼠所在的相機與座標
    private Camera _activeCamera;
    private Vector2 _activeScreenPos;

    // 動畫狀態記憶化
    private bool _isRotating = false;
    private Vector3 _lastMousePosRot;
    private Vector2 _rotationVelocity = Vector2.zero;

    private bool _isMoving = false;
    private Vector3 _targetPosition;
    private Vector3 _moveVelocity = Vector3.zero;
    private Vector3 _dragOffset;
    /// <summary>
    /// Rotation pivot in the root's local space, so it moves and turns with the root.
    /// </summary>
    private Vector3 _localCenterOffset; 

    private Plane _dragPlane;

    [Header("虛擬連動清單 (維持獨立，但完美同步)")]
    public List<LinkedTransform> linkedObjects = new List<LinkedTransform>(); 

    [Header("點擊判定用 Collider")]
    public Collider clickTargetCollider; 

    [Header("【左鍵】旋轉設定")]
    public float rotateSpeed = 600f;       
    public float rotateSmoothFactor = 10f; 

    [Header("【右鍵/中鍵】平移設定")]
    public float moveSmoothTime = 0.1f;    

    void Start()
    {
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = 120; 
        
        if (moleculeRoot != null) 
        {
            _targetPosition = moleculeRoot.position;
            CalculateLocalCenterOffset();
        }
    }

    // 🔥 多螢幕核心防呆管理器
    private bool ResolveMouseScreen()
    {
        Vector3 globalMousePos = Input.mousePosition;
        
        // 偵測滑鼠在哪一台螢幕
        Vector3 relMouse = Display.RelativeMouseAt(globalMousePos);
        int currentMouseDisplay;

        // A zero result from RelativeMouseAt is treated as no per-display information, falling
        // back to display 0 and the raw mouse position.
        if (relMouse != Vector3.zero)
        {
            currentMouseDisplay = (int)relMouse.z;
            _activeScreenPos = new Vector2(relMouse.x, relMouse.y);
        }
        else
        {
            currentMouseDisplay = 0; // 預設主螢幕
            _activeScreenPos = new Vector2(globalMousePos.x, globalMousePos.y);
        }

        // 檢查相機陣列，找出是哪一台相機負責當前這台螢幕
        if (displayCameras != null)
        {
            // The first non-null camera whose targetDisplay matches wins; otherwise Camera.main is
            // used, and false means that is null too.
            foreach (Camera cam in displayCameras)
            {
                if (cam != null && cam.targetDisplay == currentMouseDisplay)
                {
                    _activeCamera = cam; 
                    return true;
                }
            }
        }

        // 找備用相機
        _activeCamera = Camera.main;
        return _activeCamera != null; 
    }

    /// <summary>
    /// Replaces the root, hit collider and whole linked list, skipping null molecules, then
    /// captures offsets and the pivot from the current poses.
    /// </summary>
    public void InitializeGroup(Transform masterMirror, Collider mirrorCollider, params Transform[] molecules)
    {
        moleculeRoot = masterMirror;      
        clickTargetCollider = mirrorCollider; 

        linkedObjects.Clear();
        if (molecules != null)
        {
            foreach (var t in molecules)
            {
                if (t == null) continue;
                LinkedTransform link = new LinkedTransform();
                link.target = t;
                linkedObjects.Add(link);
            }
        }

        BakeRelativeOffsets();
        _targetPosition = moleculeRoot.position;
        CalculateLocalCenterOffset();
    }

    // 鎖定連接點
    public void BakeRelativeOffsets()
    {
        if (moleculeRoot == null) return;
        foreach (var link in linkedObjects)
        {
            if (link.target == null) continue;
            // Offsets are kept in root-local space, so root.rotation times the rotation offset
            // gives back the target's rotation at bake time.
            link.localPositionOffset = moleculeRoot.InverseTransformPoint(link.target.position);
            link.localRotationOffset = Quaternion.Inverse(moleculeRoot.rotation) * link.target.rotation;
        }
    }

    // 單向同步：鏡子帶分子
    public void SyncLinkedObjects()
    {
        if (moleculeRoot == null) return;
        foreach (var link in linkedObjects)
        {
            if (link.target == null) continue;
            // One-way: direct changes to a linked target are overwritten here unless
            // BakeRelativeOffsets runs first.
            link.target.position = moleculeRoot.TransformPoint(link.localPositionOffset);
            link.target.rotation = moleculeRoot.rotation * link.localRotationOffset;
        }
    }

    void Update()
    {
        if (moleculeRoot == null) return;

        ResolveMouseScreen();

        bool isActivelyManipulating = false;

        // Both handlers run every frame even without input, so easing and smoothing keep
        // advancing.
        if (HandleRotation()) isActivelyManipulating = true;
        if (HandleMovement()) isActivelyManipulating = true;

        if (isActivelyManipulating)
        {
            SyncLinkedObjects();
        }
    }

    private bool HandleRotation()
    {
        bool hasUpdate = false;
        Vector2 targetVelocity = Vector2.zero;

        if (Input.GetMouseButtonDown(0)) 
        {
            if (IsMouseOverThisMolecule()) 
            {
                _isRotating = true;
                _lastMousePosRot = _activeScreenPos; 
                BakeRelativeOffsets(); 
            }
        }
        else if (Input.GetMouseButtonUp(0)) 
        {
            _isRotating = false;
        }

        if (_isRotating && Input.GetMouseButton(0)) 
        {
            Vector3 currentMousePos = _activeScreenPos; 
            Vector3 delta = currentMousePos - _lastMousePosRot;
            
            // Vertical drag turns about the camera's right axis, horizontal drag about its up
            // axis, inverted; a 10 px rightward move at speed 600 and 1/120 s gives -50 degrees.
            targetVelocity.x = delta.y * rotateSpeed * Time.deltaTime; 
            targetVelocity.y = -delta.x * rotateSpeed * Time.deltaTime; 
            
            _lastMousePosRot = currentMousePos;
        }

        // At 120 fps the default factor 10 gives a blend of about 0.083, so a -50 target yields
        // about -4.2 on the first frame; after release the target is zero and the rotation coasts
        // down.
        _rotationVelocity = Vector2.Lerp(_rotationVelocity, targetVelocity, rotateSmoothFactor * Time.deltaTime);

        // Below a magnitude of 0.01 degrees per frame the rotation is treated as stopped.
        if (_rotationVelocity.sqrMagnitude > 0.0001f)
        {
            hasUpdate = true;
            Camera activeCam = _activeCamera;
            Vector3 cameraUp = activeCam != null ? activeCam.transform.up : Vector3.up;
            Vector3 cameraRight = activeCam != null ? activeCam.transform.right : Vector3.right;

            Vector3 worldCenterPivot = moleculeRoot.TransformPoint(_localCenterOffset);

            moleculeRoot.RotateAround(worldCenterPivot, cameraUp, _rotationVelocity.y);
            moleculeRoot.RotateAround(worldCenterPivot, cameraRight, _rotationVelocity.x);
        }

        return hasUpdate;
    }

    private bool HandleMovement()
    {
        bool hasUpdate = false;
        Camera activeCam = _activeCamera;
        if (activeCam == null) return false;

        if (Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)) 
        {
            if (IsMouseOverThisMolecule()) 
            {
                _isMoving = true;
                BakeRelativeOffsets(); 

                // The plane faces the camera and passes through the root, so dragging moves the
                // root parallel to the screen at its current depth.
                _dragPlane = new Plane(-activeCam.transform.forward, moleculeRoot.position);
                
                Ray ray = activeCam.ScreenPointToRay(_activeScreenPos);
                
                if (_dragPlane.Raycast(ray, out float rayDistance))
                {
                    Vector3 hitPointOnPlane = ray.GetPoint(rayDistance);
                    // This offset keeps the grabbed point under the cursor instead of snapping the
                    // root's origin to it.
                    _dragOffset = moleculeRoot.position - hitPointOnPlane;
                }
            }
        }
        else if (Input.GetMouseButtonUp(1) || Input.GetMouseButtonUp(2)) 
        {
            _isMoving = false;
        }

        if (_isMoving && (Input.GetMouseButton(1) || Input.GetMouseButton(2)))
        {
            Ray currentRay = activeCam.ScreenPointToRay(_activeScreenPos);
            
            if (_dragPlane.Raycast(currentRay, out float currentDistance))
            {
                _targetPosition = currentRay.GetPoint(currentDistance) + _dragOffset;
            }
        }
        else
        {
            // Without a drag the target is pinned to the current position and velocity zeroed, so
            // movement stops at release instead of coasting like rotation.
            _targetPosition = moleculeRoot.position;
            _moveVelocity = Vector3.zero;
        }

        if (Vector3.Distance(moleculeRoot.position, _targetPosition) > 0.001f || _moveVelocity.sqrMagnitude > 0.001f)
        {
            hasUpdate = true;
            // SmoothDamp reaches the target in roughly moveSmoothTime seconds, carrying
            // _moveVelocity across frames.
            moleculeRoot.position = Vector3.SmoothDamp(moleculeRoot.position, _targetPosition, ref _moveVelocity, moveSmoothTime);
        }

        return hasUpdate;
    }

    private bool IsMouseOverThisMolecule()
    {
        Camera activeCam = _activeCamera;
        if (activeCam == null) return false;

        Ray ray = activeCam.ScreenPointToRay(_activeScreenPos);
        
        if (clickTargetCollider != null) 
        {
            // Only the assigned collider is tested, up to 1000 units, so objects in front do not
            // block it.
            return clickTargetCollider.Raycast(ray, out RaycastHit mirrorHit, 1000f);
        }
        
        if (Physics.Raycast(ray, out RaycastHit hit))
        {
            // Otherwise the nearest physics hit must be the root or a descendant, so anything
            // closer blocks the click.
            if (hit.transform == moleculeRoot || hit.transform.IsChildOf(moleculeRoot))
            {
                return true;
            }
        }
        return false;
    }

    public void CalculateLocalCenterOffset()
    {
        Renderer[] renderers = moleculeRoot.GetComponentsInChildren<Renderer>();
        
        if (renderers.Length == 0)
        {
            _localCenterOffset = Vector3.zero;
            return;
        }

        Vector3 worldSum = Vector3.zero;
        foreach (var r in renderers)
        {
            // Uses transform positions, not bounds, including any renderer on the root; renderers
            // at (0,0,0) and (2,0,0) give a center of (1,0,0).
            worldSum += r.transform.position;
        }
        
        Vector3 worldCenter = worldSum / renderers.Length;
        // Nothing in Update recalculates this pivot.
        _localCenterOffset = moleculeRoot.InverseTransformPoint(worldCenter);
    }

    [System.Serializable]
    public class LinkedTransform
    {
        public Transform target;
        public Vector3 localPositionOffset;
        public Quaternion localRotationOffset;
    }
}
