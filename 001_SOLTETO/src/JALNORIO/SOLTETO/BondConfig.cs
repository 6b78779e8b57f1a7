/*
 * Serializable container holding the list of BondEntry records.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    [System.Serializable]
    public class BondConfig
    {
        public List<BondEntry> currentBondTypeList = new List<BondEntry>();
    }
}
