/*
 * Collapses and expands a panel. Start wires the button to TogglePanel, which flips isCollapsed
 * and shows panelContent only while expanded.
 */
using UnityEngine;
using UnityEngine.UI;

namespace JALNORIO.SOLTETO
{
public class PanelToggle : MonoBehaviour
{
    [SerializeField] private Button toggleButton;
    [SerializeField] private GameObject panelContent;
    private bool isCollapsed = false;

    void Start()
    {
        toggleButton.onClick.AddListener(TogglePanel);
    }

    public void TogglePanel()
    {
        isCollapsed = !isCollapsed;
        panelContent.SetActive(!isCollapsed);
    }
}
}
