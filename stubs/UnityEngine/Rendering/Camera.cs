// Stand-in for UnityEngine.Camera, Display and QualitySettings (Unity engine): a camera pose, field of view and screen size so screen rays are real; a display list the host sets.
using System;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        [SerializeField] float m_FieldOfView = 60f;
        [SerializeField] float m_NearClipPlane = 0.3f;
        [SerializeField] int m_TargetDisplay;
        [SerializeField] int m_PixelWidth = 1920, m_PixelHeight = 1080;

        // The first enabled camera tagged "MainCamera" on an active object.
        public static Camera main
        {
            get
            {
                foreach (var cam in FindObjectsOfType<Camera>())
                    if (cam.enabled && cam.gameObject.activeInHierarchy && cam.CompareTag("MainCamera")) return cam;
                return null;
            }
        }

        public float fieldOfView { get => m_FieldOfView; set => m_FieldOfView = value; }
        public float nearClipPlane { get => m_NearClipPlane; set => m_NearClipPlane = value; }
        public int targetDisplay { get => m_TargetDisplay; set => m_TargetDisplay = value; }
        // Screen size in pixels (read-only in Unity; the host sets it here).
        public int pixelWidth { get => m_PixelWidth; set => m_PixelWidth = value; }
        public int pixelHeight { get => m_PixelHeight; set => m_PixelHeight = value; }
        public float aspect => m_PixelHeight > 0 ? (float)m_PixelWidth / m_PixelHeight : 1f;

        // Perspective ray from the near plane through screen point (x, y) (pixels, origin bottom-left).
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float tanHalf = MathF.Tan(m_FieldOfView * 0.5f * MathF.PI / 180f);
            float nx = 2f * pos.x / m_PixelWidth - 1f, ny = 2f * pos.y / m_PixelHeight - 1f;
            var dir = new Vector3(nx * tanHalf * aspect, ny * tanHalf, 1f);
            Quaternion rot = transform.rotation;
            return new Ray(transform.position + rot * (dir * m_NearClipPlane), rot * dir);
        }
    }

    public class Display
    {
        // Displays side by side from left to right; one by default (the host may set more).
        public static Display[] displays = { new Display() };
        static Display() => displays[0].Activate();

        public Display() : this(1920, 1080) { }
        public Display(int width, int height) { systemWidth = width; systemHeight = height; }

        public int systemWidth { get; }
        public int systemHeight { get; }
        public bool active { get; private set; }

        public void Activate() => active = true;

        // (x, y, display index) of a desktop mouse position in the display under it; zero when none is.
        public static Vector3 RelativeMouseAt(Vector3 inputMouseCoordinates)
        {
            float left = 0f;
            for (int i = 0; i < displays.Length; i++)
            {
                float x = inputMouseCoordinates.x - left, y = inputMouseCoordinates.y;
                if (x >= 0f && x < displays[i].systemWidth && y >= 0f && y < displays[i].systemHeight)
                    return new Vector3(x, y, i);
                left += displays[i].systemWidth;
            }
            return Vector3.zero;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}
