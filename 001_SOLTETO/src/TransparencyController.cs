/*
 * Gives every renderer under this object its own copy of its shared material with a replacement
 * shader, in edit mode and play mode alike. It then writes the alpha field into each copy's color.
 */
using UnityEngine;

[ExecuteAlways]
public class TransparencyController : MonoBehaviour
{
    [Range(0, 1)]
    public float alpha = 0.5f;

    Renderer[] renderers;
    Material[] materials;

    void OnEnable()
    {
        CacheMaterials();
        ApplyAlpha();
    }

    void OnValidate()
    {
        ApplyAlpha();
    }

    void CacheMaterials()
    {
        renderers = GetComponentsInChildren<Renderer>(true);

        materials = new Material[renderers.Length];
        for (int i = 0; i < renderers.Length; i++)
        {
            materials[i] = new Material(renderers[i].sharedMaterial);
            SetupTransparentMaterial(materials[i]);
            renderers[i].material = materials[i];
        }
    }

    void ApplyAlpha()
    {
        // OnValidate can run before OnEnable has cached anything, and in that case this does
        // nothing.
        if (materials == null) return;

        foreach (var mat in materials)
        {
            if (mat == null) continue;

            Color c = mat.color;
            c.a = alpha;
            mat.color = c;
        }
    }

    void SetupTransparentMaterial(Material mat)
    {
        mat.shader = Shader.Find("ColliderVisualizer/SolidAndWire");
    }
}
