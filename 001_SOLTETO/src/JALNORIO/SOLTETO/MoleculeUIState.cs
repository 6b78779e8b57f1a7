/*
 * Serializable snapshot of the molecule viewer's UI controls: the selected file, the reaction
 * slider, the view and axis toggles, the selected tabs, the label toggles, the atom index inputs,
 * the command text and the render options. The field initializers define the starting state.
 */
using UnityEngine;



namespace JALNORIO.SOLTETO
{
    [System.Serializable]
    public class MoleculeUIState
    {
        public enum MoleculeRenderStyle { None, BallStick, SpaceFill, WireFrame, Ribbon }

        public int fileDropdownUIIndex;
        
        public float reactionSliderValue = 0f;
        public bool viewMode = true;   // Ball-and-Stick / Space-filling
        public bool axis1 = true;
        public bool axis2 = false;
        public UIDefinition.UiButtonAction measurementTab = UIDefinition.UiButtonAction.ToggleDistanceTab;
        public UIDefinition.UiButtonAction topTab = UIDefinition.UiButtonAction.ToggleDataAndMeasurementTab; 
        public UIDefinition.UiButtonAction subTab = UIDefinition.UiButtonAction.ToggleBondOrderTab;
        public bool atomsNames = false;
        public bool atomsDistance = false;

        /// <summary>
        /// Held as strings and empty by default, so any numeric use must parse them first.
        /// </summary>
        public string atomIndexA = "";
        public string atomIndexB = "";

        public string commandText = "";
        
        public bool reactionMode = false;
        public MoleculeRenderStyle baseRenderStyle = MoleculeRenderStyle.None;
        
        public bool hideHydrogen = false;

    }
}
