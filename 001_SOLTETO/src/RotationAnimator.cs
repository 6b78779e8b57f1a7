/*
 * Turns a transform about an axis through a pivot over a set time, with a curve easing the angle
 * from zero to a target. InitializeAndPlay stores the axis, pivot, start offset and angle, then
 * restarts the coroutine. IsAnimating stays true until the final pose is written, so callers can
 * wait on it or leave the pose alone while it runs.
 */
using UnityEngine;

public class RotationAnimator : MonoBehaviour
{
    [Header("動畫設定")]
    public float animationDuration = 4f;
    public AnimationCurve easeCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    public Transform ghostTransform;
    public Vector3 axisDirection;
    public Vector3 centroidLocal;
    public Vector3 initialPos;
    public Quaternion initialLocalRotation;
    public float targetAngle;
    public bool hasInitialRotation;

    private bool isAnimating = false;
    public bool IsAnimating => isAnimating;
    public void InitializeAndPlay(Transform ghost, Vector3 axis, Vector3 centralPos, Vector3 initialPoint, float angleInDegrees)
    {
        ghostTransform = ghost;
        targetAngle = angleInDegrees;
        axisDirection = axis;
        centroidLocal = centralPos;
        initialPos = initialPoint;

        // 儲存初始 localRotation（只在第一次記錄）
        if (!hasInitialRotation)
        {
            // This is recorded only while hasInitialRotation is false. A caller that clears the
            // flag gets the current rotation recorded again.
            initialLocalRotation = ghostTransform.localRotation;
            hasInitialRotation = true;
        }

        PlayAnimation();
    }
    public void PlayAnimation()
    {
        if (ghostTransform == null)
        {
            Debug.LogWarning("GhostTransform is null!");
            return;
        }

        StopAllCoroutines(); // 確保不會重複執行動畫
        StartCoroutine(AnimateLocalRotation());
    }
    private System.Collections.IEnumerator AnimateLocalRotation()
    {
        isAnimating = true;

        float elapsed = 0f;

        while (elapsed < animationDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / animationDuration);
            float curveValue = easeCurve.Evaluate(t);

            float angle = Mathf.Lerp(0f, targetAngle, curveValue);
            // The angle is absolute from zero each frame, not added to the last rotation, so every
            // call starts again from no rotation about the new axis.
            ghostTransform.localRotation = Quaternion.AngleAxis(angle, axisDirection);

            // Position is centroid + rot·(initialPos − centroid), which keeps the pivot still.
            // With initialPos zero, centroid (1,0,0) and 180° about up, the position becomes
            // (2,0,0), and a child at (1,0,0) still lands at (1,0,0).
            ghostTransform.localPosition = centroidLocal + ghostTransform.localRotation * (initialPos - centroidLocal);

            yield return null;
        }

        ghostTransform.localRotation = Quaternion.AngleAxis(targetAngle, axisDirection);
        ghostTransform.localPosition = centroidLocal + ghostTransform.localRotation * (initialPos - centroidLocal);

        isAnimating = false;
    }

    public void StopAnimation()
    {
        StopAllCoroutines();
        isAnimating = false;
    }
}
