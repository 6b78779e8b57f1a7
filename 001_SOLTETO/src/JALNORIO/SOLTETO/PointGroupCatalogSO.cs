/*
 * Unity asset holding an editable catalog of titled categories, each listing molecule entries that
 * pair a label with a file path string; the asset only stores this data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    [CreateAssetMenu(
        fileName = "PointGroupCatalog",
        menuName = "JALNORIO.SOLTETO/Point Group Catalog")]
    public class PointGroupCatalogSO : ScriptableObject
    {
        [Serializable]
        public class MoleculeEntry
        {
            public string label;
            public string filePath;
        }

        [Serializable]
        public class CategoryEntry
        {
            public string categoryTitle;
            public List<MoleculeEntry> molecules;
        }

        public List<CategoryEntry> categories;
    }
}
