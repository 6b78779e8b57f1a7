/*
 * Shows a measured dihedral as "A-B-C-D,value" and calls a removal callback with the four atom
 * objects when its remove button is pressed.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using PolyAndCode.UI;

namespace JALNORIO.SOLTETO
{
    public class DihedralItemCell : MonoBehaviour, ICell
    {
        public TextMeshProUGUI atomsNamePairingLabel;
        public Button removeButton;

        private DihedralInfo _data;
        private GameObject atomA;
        private GameObject atomB;
        private GameObject atomC;
        private GameObject atomD;

        private Action<GameObject, GameObject, GameObject, GameObject> onRemoveCallback;

        public void ConfigureCell(DihedralInfo data, int cellIndex)
        {
            _data = data;
            atomA = data.atomA;
            atomB = data.atomB;
            atomC = data.atomC;
            atomD = data.atomD;

            atomsNamePairingLabel.text =
                atomA.name + "-" + atomB.name + "-" + atomC.name + "-" + atomD.name + "," + data.dihedral;

            removeButton.onClick.RemoveAllListeners();
            // The handler reads the cell's fields at click time, so it uses a callback set after
            // ConfigureCell and the atoms from the most recent reuse.
            removeButton.onClick.AddListener(() =>
            {
                onRemoveCallback?.Invoke(atomA, atomB, atomC, atomD);
            });
        }

        public void SetRemoveCallback(Action<GameObject, GameObject, GameObject, GameObject> callback)
        {
            onRemoveCallback = callback;
        }
    }
}
