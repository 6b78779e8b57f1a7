// Stand-in for the Outline asset (third-party mesh outline): data only; while enabled the object counts as outlined.
using UnityEngine;

public class Outline : MonoBehaviour
{
    public Color OutlineColor = Color.white;
    public float OutlineWidth = 2f;
}
