/*
 * Declares plain serializable records (an orbital entry keyed by atom id, a frame reference) and
 * enums for row kinds and collection change kinds.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using static JALNORIO.SOLTETO.UIDefinition;

namespace JALNORIO.SOLTETO
{
    [System.Serializable]
    public struct OrbitalEntry
	{
		public int atomId;
		public string label;
		public float t0;
		public float t1;
	}

	[System.Serializable]
	public struct LocalFrameRef
	{
		public int id;
		public bool hasPower;
		public int frame;
	}

	public enum RowType
	{
		Header,
		Item
	}

    public enum ChangeType { Added, Updated, Removed, Cleared }
}
