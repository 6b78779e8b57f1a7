/*
 * Holds a built-in table of chemical elements in a Unity asset and answers lookups by symbol or by
 * atomic number. BuildLookup indexes the list into two dictionaries. The Try methods call
 * BuildLookup lazily on first use, so callers never need to call it themselves. The Get helpers
 * wrap the Try methods and turn a miss into a logged warning plus a sentinel value (-1, -1f or an
 * empty string) instead of an exception. The only state is the two dictionaries, which every
 * lookup on the same asset instance shares.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// CreateAssetMenu adds an entry under Chemistry to the editor's create menu, so instances are
    /// made as asset files, and each asset builds its own lookup dictionaries on demand.
    /// </summary>
    [CreateAssetMenu(fileName = "ChemicalElementsData", menuName = "Chemistry/Chemical Elements Data")]
    public class ChemicalElementsDataSO : ScriptableObject
    {
        /// <summary>
        /// Serializable lets Unity serialize instances of this plain class, and its public fields
        /// are what the lookups return by reference.
        /// </summary>
        [Serializable]
        public class ElementData
        {
            /// <summary>
            /// This is the key for atomic-number lookups, and if two entries share a number,
            /// BuildLookup keeps only the first one.
            /// </summary>
            public int AtomicNumber;
            /// <summary>
            /// This is the key for symbol lookups and is matched ignoring case; an entry whose
            /// Symbol is null or blank is left out of both lookups.
            /// </summary>
            public string Symbol;
            public string Name;
            /// <summary>
            /// The mass is stored as a float, which keeps about seven significant digits, so a
            /// value such as 196.966569f is held only approximately; because the Get methods use
            /// -1f for a miss, every mass in the table is positive.
            /// </summary>
            public float AtomicMass;
        }

        /// <summary>
        /// The table has 118 entries, numbered 1 to 118 in order, and each number and each symbol
        /// appears once, so BuildLookup's duplicate checks keep every entry; the lookups never
        /// depend on the order of the list.
        /// </summary>
        [Header("Element Table")]
        private List<ElementData> elements = new()
        {
            new ElementData { AtomicNumber = 1, Symbol = "H", Name = "Hydrogen", AtomicMass = 1.008f },
            new ElementData { AtomicNumber = 2, Symbol = "He", Name = "Helium", AtomicMass = 4.0026f },
            new ElementData { AtomicNumber = 3, Symbol = "Li", Name = "Lithium", AtomicMass = 7.00f },
            new ElementData { AtomicNumber = 4, Symbol = "Be", Name = "Beryllium", AtomicMass = 9.012183f },
            new ElementData { AtomicNumber = 5, Symbol = "B", Name = "Boron", AtomicMass = 10.810f },
            new ElementData { AtomicNumber = 6, Symbol = "C", Name = "Carbon", AtomicMass = 12.011f },
            new ElementData { AtomicNumber = 7, Symbol = "N", Name = "Nitrogen", AtomicMass = 14.007f },
            new ElementData { AtomicNumber = 8, Symbol = "O", Name = "Oxygen", AtomicMass = 15.999f },
            new ElementData { AtomicNumber = 9, Symbol = "F", Name = "Fluorine", AtomicMass = 18.998404f },
            new ElementData { AtomicNumber = 10, Symbol = "Ne", Name = "Neon", AtomicMass = 20.180f },
            new ElementData { AtomicNumber = 11, Symbol = "Na", Name = "Sodium", AtomicMass = 22.989769f },
            new ElementData { AtomicNumber = 12, Symbol = "Mg", Name = "Magnesium", AtomicMass = 24.305f },
            new ElementData { AtomicNumber = 13, Symbol = "Al", Name = "Aluminum", AtomicMass = 26.981539f },
            new ElementData { AtomicNumber = 14, Symbol = "Si", Name = "Silicon", AtomicMass = 28.085f },
            new ElementData { AtomicNumber = 15, Symbol = "P", Name = "Phosphorus", AtomicMass = 30.973763f },
            new ElementData { AtomicNumber = 16, Symbol = "S", Name = "Sulfur", AtomicMass = 32.070f },
            new ElementData { AtomicNumber = 17, Symbol = "Cl", Name = "Chlorine", AtomicMass = 35.450f },
            new ElementData { AtomicNumber = 18, Symbol = "Ar", Name = "Argon", AtomicMass = 39.9f },
            new ElementData { AtomicNumber = 19, Symbol = "K", Name = "Potassium", AtomicMass = 39.0983f },
            new ElementData { AtomicNumber = 20, Symbol = "Ca", Name = "Calcium", AtomicMass = 40.08f },
            new ElementData { AtomicNumber = 21, Symbol = "Sc", Name = "Scandium", AtomicMass = 44.95591f },
            new ElementData { AtomicNumber = 22, Symbol = "Ti", Name = "Titanium", AtomicMass = 47.867f },
            new ElementData { AtomicNumber = 23, Symbol = "V", Name = "Vanadium", AtomicMass = 50.9415f },
            new ElementData { AtomicNumber = 24, Symbol = "Cr", Name = "Chromium", AtomicMass = 51.9961f },
            new ElementData { AtomicNumber = 25, Symbol = "Mn", Name = "Manganese", AtomicMass = 54.938049f },
            new ElementData { AtomicNumber = 26, Symbol = "Fe", Name = "Iron", AtomicMass = 55.84f },
            new ElementData { AtomicNumber = 27, Symbol = "Co", Name = "Cobalt", AtomicMass = 58.933195f },
            new ElementData { AtomicNumber = 28, Symbol = "Ni", Name = "Nickel", AtomicMass = 58.6934f },
            new ElementData { AtomicNumber = 29, Symbol = "Cu", Name = "Copper", AtomicMass = 63.546f },
            new ElementData { AtomicNumber = 30, Symbol = "Zn", Name = "Zinc", AtomicMass = 65.4f },
            new ElementData { AtomicNumber = 31, Symbol = "Ga", Name = "Gallium", AtomicMass = 69.723f },
            new ElementData { AtomicNumber = 32, Symbol = "Ge", Name = "Germanium", AtomicMass = 72.63f },
            new ElementData { AtomicNumber = 33, Symbol = "As", Name = "Arsenic", AtomicMass = 74.921595f },
            new ElementData { AtomicNumber = 34, Symbol = "Se", Name = "Selenium", AtomicMass = 78.97f },
            new ElementData { AtomicNumber = 35, Symbol = "Br", Name = "Bromine", AtomicMass = 79.904f },
            new ElementData { AtomicNumber = 36, Symbol = "Kr", Name = "Krypton", AtomicMass = 83.798f },
            new ElementData { AtomicNumber = 37, Symbol = "Rb", Name = "Rubidium", AtomicMass = 85.4678f },
            new ElementData { AtomicNumber = 38, Symbol = "Sr", Name = "Strontium", AtomicMass = 87.62f },
            new ElementData { AtomicNumber = 39, Symbol = "Y", Name = "Yttrium", AtomicMass = 88.90584f },
            new ElementData { AtomicNumber = 40, Symbol = "Zr", Name = "Zirconium", AtomicMass = 91.224f },
            new ElementData { AtomicNumber = 41, Symbol = "Nb", Name = "Niobium", AtomicMass = 92.90637f },
            new ElementData { AtomicNumber = 42, Symbol = "Mo", Name = "Molybdenum", AtomicMass = 95.95f },
            new ElementData { AtomicNumber = 43, Symbol = "Tc", Name = "Technetium", AtomicMass = 96.90636f },
            new ElementData { AtomicNumber = 44, Symbol = "Ru", Name = "Ruthenium", AtomicMass = 101.1f },
            new ElementData { AtomicNumber = 45, Symbol = "Rh", Name = "Rhodium", AtomicMass = 102.90550f },
            new ElementData { AtomicNumber = 46, Symbol = "Pd", Name = "Palladium", AtomicMass = 106.42f },
            new ElementData { AtomicNumber = 47, Symbol = "Ag", Name = "Silver", AtomicMass = 107.8682f },
            new ElementData { AtomicNumber = 48, Symbol = "Cd", Name = "Cadmium", AtomicMass = 112.411f },
            new ElementData { AtomicNumber = 49, Symbol = "In", Name = "Indium", AtomicMass = 114.818f },
            new ElementData { AtomicNumber = 50, Symbol = "Sn", Name = "Tin", AtomicMass = 118.710f },
            new ElementData { AtomicNumber = 51, Symbol = "Sb", Name = "Antimony", AtomicMass = 121.760f },
            new ElementData { AtomicNumber = 52, Symbol = "Te", Name = "Tellurium", AtomicMass = 127.6f },
            new ElementData { AtomicNumber = 53, Symbol = "I", Name = "Iodine", AtomicMass = 126.90447f },
            new ElementData { AtomicNumber = 54, Symbol = "Xe", Name = "Xenon", AtomicMass = 131.293f },
            new ElementData { AtomicNumber = 55, Symbol = "Cs", Name = "Cesium", AtomicMass = 132.90546f },
            new ElementData { AtomicNumber = 56, Symbol = "Ba", Name = "Barium", AtomicMass = 137.327f },
            new ElementData { AtomicNumber = 57, Symbol = "La", Name = "Lanthanum", AtomicMass = 138.9055f },
            new ElementData { AtomicNumber = 58, Symbol = "Ce", Name = "Cerium", AtomicMass = 140.116f },
            new ElementData { AtomicNumber = 59, Symbol = "Pr", Name = "Praseodymium", AtomicMass = 140.90765f },
            new ElementData { AtomicNumber = 60, Symbol = "Nd", Name = "Neodymium", AtomicMass = 144.242f },
            new ElementData { AtomicNumber = 61, Symbol = "Pm", Name = "Promethium", AtomicMass = 144.91276f },
            new ElementData { AtomicNumber = 62, Symbol = "Sm", Name = "Samarium", AtomicMass = 150.4f },
            new ElementData { AtomicNumber = 63, Symbol = "Eu", Name = "Europium", AtomicMass = 151.964f },
            new ElementData { AtomicNumber = 64, Symbol = "Gd", Name = "Gadolinium", AtomicMass = 157.25f },
            new ElementData { AtomicNumber = 65, Symbol = "Tb", Name = "Terbium", AtomicMass = 158.92535f },
            new ElementData { AtomicNumber = 66, Symbol = "Dy", Name = "Dysprosium", AtomicMass = 162.500f },
            new ElementData { AtomicNumber = 67, Symbol = "Ho", Name = "Holmium", AtomicMass = 164.93033f },
            new ElementData { AtomicNumber = 68, Symbol = "Er", Name = "Erbium", AtomicMass = 167.259f },
            new ElementData { AtomicNumber = 69, Symbol = "Tm", Name = "Thulium", AtomicMass = 168.93422f },
            new ElementData { AtomicNumber = 70, Symbol = "Yb", Name = "Ytterbium", AtomicMass = 173.045f },
            new ElementData { AtomicNumber = 71, Symbol = "Lu", Name = "Lutetium", AtomicMass = 174.96681f },
            new ElementData { AtomicNumber = 72, Symbol = "Hf", Name = "Hafnium", AtomicMass = 178.486f },
            new ElementData { AtomicNumber = 73, Symbol = "Ta", Name = "Tantalum", AtomicMass = 180.94788f },
            new ElementData { AtomicNumber = 74, Symbol = "W", Name = "Tungsten", AtomicMass = 183.84f },
            new ElementData { AtomicNumber = 75, Symbol = "Re", Name = "Rhenium", AtomicMass = 186.207f },
            new ElementData { AtomicNumber = 76, Symbol = "Os", Name = "Osmium", AtomicMass = 190.23f },
            new ElementData { AtomicNumber = 77, Symbol = "Ir", Name = "Iridium", AtomicMass = 192.217f },
            new ElementData { AtomicNumber = 78, Symbol = "Pt", Name = "Platinum", AtomicMass = 195.084f },
            new ElementData { AtomicNumber = 79, Symbol = "Au", Name = "Gold", AtomicMass = 196.966569f },
            new ElementData { AtomicNumber = 80, Symbol = "Hg", Name = "Mercury", AtomicMass = 200.592f },
            new ElementData { AtomicNumber = 81, Symbol = "Tl", Name = "Thallium", AtomicMass = 204.382f },
            new ElementData { AtomicNumber = 82, Symbol = "Pb", Name = "Lead", AtomicMass = 207f },
            new ElementData { AtomicNumber = 83, Symbol = "Bi", Name = "Bismuth", AtomicMass = 208.9804f },
            new ElementData { AtomicNumber = 84, Symbol = "Po", Name = "Polonium", AtomicMass = 208.982432f },
            new ElementData { AtomicNumber = 85, Symbol = "At", Name = "Astatine", AtomicMass = 209.987143f },
            new ElementData { AtomicNumber = 86, Symbol = "Rn", Name = "Radon", AtomicMass = 222.017577f },
            new ElementData { AtomicNumber = 87, Symbol = "Fr", Name = "Francium", AtomicMass = 223.019731f },
            new ElementData { AtomicNumber = 88, Symbol = "Ra", Name = "Radium", AtomicMass = 226.025402f },
            new ElementData { AtomicNumber = 89, Symbol = "Ac", Name = "Actinium", AtomicMass = 227.027747f },
            new ElementData { AtomicNumber = 90, Symbol = "Th", Name = "Thorium", AtomicMass = 232.0377f },
            new ElementData { AtomicNumber = 91, Symbol = "Pa", Name = "Protactinium", AtomicMass = 231.035879f },
            new ElementData { AtomicNumber = 92, Symbol = "U", Name = "Uranium", AtomicMass = 238.02891f },
            new ElementData { AtomicNumber = 93, Symbol = "Np", Name = "Neptunium", AtomicMass = 237.048167f },
            new ElementData { AtomicNumber = 94, Symbol = "Pu", Name = "Plutonium", AtomicMass = 244.064198f },
            new ElementData { AtomicNumber = 95, Symbol = "Am", Name = "Americium", AtomicMass = 243.061373f },
            new ElementData { AtomicNumber = 96, Symbol = "Cm", Name = "Curium", AtomicMass = 247.070347f },
            new ElementData { AtomicNumber = 97, Symbol = "Bk", Name = "Berkelium", AtomicMass = 247.070299f },
            new ElementData { AtomicNumber = 98, Symbol = "Cf", Name = "Californium", AtomicMass = 251.079580f },
            new ElementData { AtomicNumber = 99, Symbol = "Es", Name = "Einsteinium", AtomicMass = 252.08298f },
            new ElementData { AtomicNumber = 100, Symbol = "Fm", Name = "Fermium", AtomicMass = 257.095104f },
            new ElementData { AtomicNumber = 101, Symbol = "Md", Name = "Mendelevium", AtomicMass = 258.098431f },
            new ElementData { AtomicNumber = 102, Symbol = "No", Name = "Nobelium", AtomicMass = 259.101024f },
            new ElementData { AtomicNumber = 103, Symbol = "Lr", Name = "Lawrencium", AtomicMass = 266.12f },
            new ElementData { AtomicNumber = 104, Symbol = "Rf", Name = "Rutherfordium", AtomicMass = 267.121790f },
            new ElementData { AtomicNumber = 105, Symbol = "Db", Name = "Dubnium", AtomicMass = 268.125670f },
            new ElementData { AtomicNumber = 106, Symbol = "Sg", Name = "Seaborgium", AtomicMass = 269.128620f },
            new ElementData { AtomicNumber = 107, Symbol = "Bh", Name = "Bohrium", AtomicMass = 270.133330f },
            new ElementData { AtomicNumber = 108, Symbol = "Hs", Name = "Hassium", AtomicMass = 269.1336f },
            new ElementData { AtomicNumber = 109, Symbol = "Mt", Name = "Meitnerium", AtomicMass = 277.154f },
            new ElementData { AtomicNumber = 110, Symbol = "Ds", Name = "Darmstadtium", AtomicMass = 282.166f },
            new ElementData { AtomicNumber = 111, Symbol = "Rg", Name = "Roentgenium", AtomicMass = 282.169f },
            new ElementData { AtomicNumber = 112, Symbol = "Cn", Name = "Copernicium", AtomicMass = 286.179f },
            new ElementData { AtomicNumber = 113, Symbol = "Nh", Name = "Nihonium", AtomicMass = 286.182f },
            new ElementData { AtomicNumber = 114, Symbol = "Fl", Name = "Flerovium", AtomicMass = 290.192f },
            new ElementData { AtomicNumber = 115, Symbol = "Mc", Name = "Moscovium", AtomicMass = 290.196f },
            new ElementData { AtomicNumber = 116, Symbol = "Lv", Name = "Livermorium", AtomicMass = 293.205f },
            new ElementData { AtomicNumber = 117, Symbol = "Ts", Name = "Tennessine", AtomicMass = 294.211f },
            new ElementData { AtomicNumber = 118, Symbol = "Og", Name = "Oganesson", AtomicMass = 295.216f }
        };

        /// <summary>
        /// Maps a symbol to its entry without regard to case; it stays null until BuildLookup runs,
        /// and that null is how the Try methods tell that the build has not happened yet.
        /// </summary>
        private Dictionary<string, ElementData> _elementBySymbol;
        /// <summary>
        /// Maps an atomic number to its entry and is filled in the same pass as the symbol map.
        /// </summary>
        private Dictionary<int, ElementData> _elementByAtomicNumber;

        /// <summary>
        /// Builds both maps from scratch in a single pass over the list. Calling it again replaces
        /// the old maps and picks up the list's current contents. For duplicates the first entry
        /// wins, and later duplicates are skipped silently.
        /// </summary>
        public void BuildLookup()
        {
            // OrdinalIgnoreCase makes "fe", "FE" and "Fe" one key by comparing characters without
            // culture rules; surrounding spaces are not trimmed, so " Fe" is not found.
            _elementBySymbol = new Dictionary<string, ElementData>(
                StringComparer.OrdinalIgnoreCase);

            _elementByAtomicNumber = new Dictionary<int, ElementData>();

            foreach (var e in elements)
            {
                // Skipping a null or blank-symbol entry here also keeps it out of the
                // atomic-number map, since both adds come after this check.
                if (e == null || string.IsNullOrWhiteSpace(e.Symbol))
                    continue;

                // The ContainsKey guards are needed because Dictionary.Add throws
                // ArgumentException on a key that is already present.
                if (!_elementBySymbol.ContainsKey(e.Symbol))
                    _elementBySymbol.Add(e.Symbol, e);

                if (!_elementByAtomicNumber.ContainsKey(e.AtomicNumber))
                    _elementByAtomicNumber.Add(e.AtomicNumber, e);
            }
        }

        /// <summary>
        /// Returns true and sets elementData on a hit; on a miss it returns false and leaves
        /// elementData null.
        /// </summary>
        public bool TryGetBySymbol(string symbol, out ElementData elementData)
        {
            // The out parameter must be assigned on every path, including the early return below.
            elementData = null;

            // Null, empty or whitespace-only input returns false before any build, and this also
            // keeps a null key away from TryGetValue, which would throw ArgumentNullException.
            if (string.IsNullOrWhiteSpace(symbol))
                return false;

            // BuildLookup assigns both maps, so the first call to either Try method prepares both.
            if (_elementBySymbol == null)
                BuildLookup();

            return _elementBySymbol.TryGetValue(symbol, out elementData);
        }

        /// <summary>
        /// There is no range check, so 0, negative numbers or 119 simply miss and return false.
        /// </summary>
        public bool TryGetByAtomicNumber(int atomicNumber, out ElementData elementData)
        {
            elementData = null;

            // Checking only this map is enough because BuildLookup always sets the two maps
            // together.
            if (_elementByAtomicNumber == null)
                BuildLookup();

            return _elementByAtomicNumber.TryGetValue(atomicNumber, out elementData);
        }

        /// <summary>
        /// For example, "na" returns 11; a miss logs a warning and returns -1, which no entry uses
        /// as an atomic number.
        /// </summary>
        public int GetAtomicNumber(string symbol)
        {
            if (TryGetBySymbol(symbol, out var element))
                return element.AtomicNumber;

            // A null symbol shows as nothing after the colon in this message.
            Debug.LogWarning($"[ChemicalElementsDataSO] Symbol not found: {symbol}");
            return -1;
        }

        /// <summary>
        /// Returns the spelling stored in the table, so "cl" gives "Cl" and "HE" gives "He"; a miss
        /// gives an empty string, which is how callers can detect it.
        /// </summary>
        public string GetSymbolNormalized(string symbol)
        {
            if (TryGetBySymbol(symbol, out var element))
                return element.Symbol;

            Debug.LogWarning($"[ChemicalElementsDataSO] Symbol not found: {symbol}");
            return string.Empty;
        }

        /// <summary>
        /// For example, "o" matches Oxygen and returns 15.999f; an unknown symbol returns -1f after
        /// a warning.
        /// </summary>
        public float GetAtomicMass(string symbol)
        {
            if (TryGetBySymbol(symbol, out var element))
                return element.AtomicMass;

            Debug.LogWarning($"[ChemicalElementsDataSO] Symbol not found: {symbol}");
            return -1f;
        }

        /// <summary>
        /// For example, 26 returns 55.84f, while 0 finds no entry and returns -1f after a warning.
        /// </summary>
        public float GetAtomicMass(int atomicNumber)
        {
            if (TryGetByAtomicNumber(atomicNumber, out var element))
                return element.AtomicMass;

            Debug.LogWarning($"[ChemicalElementsDataSO] Atomic number not found: {atomicNumber}");
            return -1f;
        }
    }
}
