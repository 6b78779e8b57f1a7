/*
 * Offers a shared instance holding a list of integer lists; Awake makes the most recently awakened
 * copy the instance.
 */
using UnityEngine;
using System.Collections.Generic;

namespace JALNORIO.SOLTETO
{
    public class MolecularManager : MonoBehaviour
    {
        public static MolecularManager Instance { get; private set; }

        public List<List<int>> AtomsNumberList { get; set; } = new List<List<int>>();
        public static int EmptySeat { get; private set; }

        public void Awake()
        {
            Instance = this;
        }
    }
}
