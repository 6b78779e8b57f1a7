/*
 * Declares shared contracts: atom counting, parsing a molecule file into a load context, keyboard
 * submit targets, observers for the three UI action enums, hover-selectable objects, and undoable
 * commands.
 */
using UnityEngine;

namespace JALNORIO.SOLTETO
{
	public interface IAtomDataSource
	{
		int GetAtomCount();
	}

	public interface IMoleculeParser
	{
		bool Parse(string filePath, MoleculeLoadContext context);
	}

	public interface IXRKeyboardTarget
	{
		void ApplyCurrentSelectedInput();
	}

	public interface IObserver
	{ 
		void OnNotify(UIDefinition.UiGeneralAction action, object data = null);
		void OnNotify(UIDefinition.UiToggleAction action, object data = null);
		void OnNotify(UIDefinition.UiButtonAction action, object data = null);
	}

	public interface ISelectable
	{
		void OnHoverEnter();
		void OnHoverExit();
		bool IsBond { get; }
	}

	public interface ICommand
	{
		void Execute();
		void Undo();
	}
}
