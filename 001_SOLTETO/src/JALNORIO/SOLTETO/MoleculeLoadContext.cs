/*
 * Bundles what a molecule load needs into one object: the index of the molecule being loaded, the
 * shared config and data arrays, two ScriptableObject data sources, and the grab interactable and
 * parent objects for the atoms and bonds that get built.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

namespace JALNORIO.SOLTETO
{
    /*
     * Holds all parsing sources and configuration context
     */
    public sealed class MoleculeLoadContext
    {
        public int moleculeIndex;
        public MoleculeConfig[] moleculeConfig;
        public MoleculeData[] moleculeData;
        public BondLengthDataSO bondsLengthDataSO;
        public ChemicalElementsDataSO chemicalElementsDataSO;

        public XRGrabInteractable grab;
        public GameObject atomParent;
        public GameObject bondParent;
        /// <summary>
        /// Looks up moleculeData[moleculeIndex] on every access, so changing either field changes
        /// what Data returns. An index outside the array throws.
        /// </summary>
        public MoleculeData Data => moleculeData[moleculeIndex];

        public MoleculeLoadContext(
            int moleculeIndex,
            MoleculeConfig[] moleculeConfig,
            MoleculeData[] moleculeData,
            BondLengthDataSO bondsLengthDataSO,
            ChemicalElementsDataSO chemicalElementsDataSO,
            XRGrabInteractable grab,
            GameObject atomParent,
            GameObject bondParent)
        {
            this.moleculeIndex = moleculeIndex;
            this.moleculeConfig = moleculeConfig;
            this.moleculeData = moleculeData;

            this.bondsLengthDataSO = bondsLengthDataSO;
            this.chemicalElementsDataSO = chemicalElementsDataSO;

            this.grab = grab;
            this.atomParent = atomParent;
            this.bondParent = bondParent;
        }
    }
}
