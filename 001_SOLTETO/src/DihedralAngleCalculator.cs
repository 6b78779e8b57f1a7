/*
 * Returns the signed angle in degrees, from -180 to 180, between the planes p1-p2-p3 and p2-p3-p4
 * about their shared edge p2-p3.
 */
using UnityEngine;

public static class DihedralAngleCalculator
{
    /// <summary>
    /// 雙面角 (p2-p3 為共同邊)
    /// </summary>
    public static float DihedralDegrees(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4)
    {
        // 計算四點之間的相對位移與方向換算
        Vector3 b1 = p2 - p1;
        Vector3 b2 = p3 - p2;
        Vector3 b3 = p4 - p3;

        // 法向量一：由前面點與中心軸邊定義
        Vector3 n1 = Vector3.Cross(b1, b2);
        // 法向量二：由後面點與中心軸邊定義
        Vector3 n2 = Vector3.Cross(b2, b3);

        // 防呆：如果三點共線，或者點位重疊，計算角度會無效
        if (n1.sqrMagnitude < 1e-16f || n2.sqrMagnitude < 1e-16f || b2.sqrMagnitude < 1e-16f)
            return 0f;

        n1 = n1.normalized;
        n2 = n2.normalized;
        Vector3 b2n = b2.normalized;

        // 構造誘導軸，確保數值旋轉正確
        Vector3 m = Vector3.Cross(n1, b2n);

        // 求出純量角度
        float x = Vector3.Dot(n1, n2);
        // m lies in the plane normal to the edge and is perpendicular to n1, so n2 equals cos·n1
        // plus sin·m, and Atan2 recovers the sign.
        float angleRad = Mathf.Atan2(Vector3.Dot(m, n2), x);
        
        return angleRad * Mathf.Rad2Deg; // 送出度數
    }
}
