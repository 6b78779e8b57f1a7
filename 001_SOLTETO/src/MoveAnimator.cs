/*
 * Slides a transform along X from a start point toward a target over a set time, with an easing
 * curve shaping the progress. InitializeAndPlay stores the transform and both points and then
 * starts the coroutine. Starting again, or calling StopAnimation, cancels any slide still running.
 */
using UnityEngine;

public class MoveAnimator : MonoBehaviour
{
    [Header("動畫設定")]
    public float animationDuration = 4f;
    public AnimationCurve easeCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    public Transform ghostTransform;
    public Vector3 initialPos;
    public Vector3 finalPos;

    private bool isAnimating = false;

    public void InitializeAndPlay(Transform ghost,Vector3 targetPos, Vector3 initialPoint)
    {
        ghostTransform = ghost;
        finalPos = targetPos;
        initialPos = initialPoint;
        PlayAnimation();
    }

    private void PlayAnimation()
    {
        if (ghostTransform == null)
        {
            Debug.LogWarning("GhostTransform is null!");
            return;
        }

        StopAllCoroutines();
        StartCoroutine(AnimateMove());
    }

    private System.Collections.IEnumerator AnimateMove()
    {
        isAnimating = true;

        float elapsed = 0f;

        // With a duration of 4 and 0.02 s per frame, t grows by 0.005 a frame. A duration of zero
        // or less skips the loop and jumps straight to finalPos.
        while (elapsed < animationDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / animationDuration);
            float curveValue = easeCurve.Evaluate(t);

            // X 位移從 0 插到 finalPos.x - initialPos.x
            float x = Mathf.Lerp(0f, finalPos.x - initialPos.x, curveValue);
            // Inside the loop only X moves. Y and Z stay at initialPos until the assignment after
            // the loop sets the whole finalPos.
            Vector3 offset = new Vector3(x, 0f, 0f);

            // 應用到 Transform
            ghostTransform.localPosition = initialPos + offset;

            yield return null;
        }

        // 結束時確保到最終位置
        ghostTransform.localPosition = finalPos;
        isAnimating = false;
    }

    public void StopAnimation()
    {
        StopAllCoroutines();
        isAnimating = false;
    }
}
