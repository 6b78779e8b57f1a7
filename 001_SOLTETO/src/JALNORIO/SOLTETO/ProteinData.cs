namespace JALNORIO.SOLTETO
{
	using System.Collections.Generic;
	using UnityEngine;
	using System.Threading.Tasks;
	using Unity.Mathematics;
	using Unity.Jobs;
	using Unity.Burst;
	using Unity.Collections;

	/// <summary>
	/// Plain mesh buffers for a ribbon; vertices, colors and normals are per-vertex, and triangles
	/// holds indices into vertices in groups of three.
	/// </summary>
	public class RibbonMeshData
	{
		public Vector3[] vertices;
		public int[] triangles;
		public Color32[] colors;
		public Vector3[] normals;
	}
	/// <summary>
	/// User picked atoms selection
	/// </summary>
	public class ProteinSelection
	{
		/// <summary>
		/// Maps each picked atom to its index within this selection.
		/// </summary>
		public Dictionary<ProteinAtom, int> atomToIdInSel = new Dictionary<ProteinAtom, int>();
		/// <summary>
		/// One positions array per trajectory frame for the selected atoms.
		/// </summary>
		public List<Vector3[]> extractTrajFramePositions = new List<Vector3[]>();

	}

	/// <summary>
	/// literally an atom
	/// </summary>
	public class ProteinAtom
	{
		public string name;
		public Vector3 position;
		/// <summary>
		/// Starts at 1 rather than 0, so an atom never given a B-factor still carries a nonzero
		/// value.
		/// </summary>
		public float bfactor = 1;
	}

	/// <summary>
	/// residue is the main monomer of a protein, consist of atoms
	/// </summary>
	public class ProteinResidue
	{
		public int id;
		public string name;
		/// <summary>
		/// Keyed by atom name, so a second atom with the same name in one residue replaces the
		/// first.
		/// </summary>
		public Dictionary<string, ProteinAtom> atoms = new Dictionary<string, ProteinAtom>();
		public SSType secondaryStructure = SSType.Coil;

		/// <summary>
		/// Values are not contiguous: 11, 14 and 15 are unused, so casting a raw number can give
		/// a value with no named member.
		/// </summary>
		public enum SSType
		{
			/// <summary>Default: No secondary structure</summary>
			Coil = 0,
			/// <summary>3-Turn Helix; (Helix, 3-10 helix)</summary>
			Helix = 1,
			/// <summary>Helix shape (right-handed omega) [HBPLUS]</summary>
			HelixRightOmega = 2,
			/// <summary>Helix shape (right-handed pi) [HBPLUS]</summary>
			HelixRightPi = 3,
			/// <summary>Helix shape (right-handed gamma) [HBPLUS]</summary>
			HelixRightGamma = 4,
			/// <summary>Helix shape (3-10) [HBPLUS]</summary>
			Helix310 = 5,
			/// <summary>Helix shape (left-handed alpha) [HBPLUS]</summary>
			HelixLeftAlpha = 6,
			/// <summary>Helix shape (left-handed omega) [HBPLUS]</summary>
			HelixLeftOmega = 7,
			/// <summary>Helix shape (left-handed gamma) [HBPLUS]</summary>
			HelixLeftGamma = 8,
			/// <summary>Helix shape (27 ribbon/helix) [HBPLUS]</summary>
			Helix27 = 9,
			/// <summary>Polyproline Helix [HBPLUS]</summary>
			PolyProline = 10,
			/// <summary>Strand; (beta sheet)</summary>
			Strand = 12,
			/// <summary>Residue of a sheet range read from the file (PdbParser); drawn as a strand</summary>
			SheetStart = 13,
			/// <summary>Turn [HBPLUS]</summary>
			Turn = 16,
			/// <summary>Extended Strand in Parallel [HBPLUS]</summary>
			StrandA = 17,
			/// <summary>Bridge [HBPLUS]</summary>
			Bridge = 18,
			/// <summary>Bend [HBPLUS]</summary>
			Bend = 19,
			/// <summary>Alpha Helix or Extended Strand [HBPLUS]</summary>
			CoilA = 20
		}
	}
}
