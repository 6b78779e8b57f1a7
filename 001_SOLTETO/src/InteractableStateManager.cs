/*
 * Each frame, after all updates, keeps only two SOLTETOInteractable components under the atoms
 * parent enabled: the first one found and the one at the active molecule's index. All others are
 * disabled.
 */
using UnityEngine;
using JALNORIO.SOLTETO;
using UnityEngine.XR.Interaction.Toolkit.Interactables;

public class InteractableStateManager : MonoBehaviour
{
    public static InteractableStateManager Instance { get; private set; }

    private void Awake()
    {
        if (Instance == null)
            Instance = this;
        else
            Destroy(this);
    }

    private void LateUpdate()
    {
        FileIOReader ioReader = FileIOReader.Instance;
        int index = ioReader.ActiveMoleculeIndex;
        SOLTETOInteractable[] interactables = AtomsManager.Instance.parent.GetComponentsInChildren<SOLTETOInteractable>();
        for (int i = 0; i < interactables.Length; i++)
        {
            if (i == index || i == 0)
            {
                interactables[i].enabled = true;
            }
            else 
                interactables[i].enabled = false;
        }
    }
}
