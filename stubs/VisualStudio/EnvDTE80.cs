// Stand-in for Visual Studio's EnvDTE80 assembly: only what the add-in and its host call. DTE2 is
// the application; TypeKeys plays the editor's part when a user types.
namespace EnvDTE80
{
	using System;
	using System.Collections;
	using EnvDTE;

	public enum vsCommandControlType
	{
		vsCommandControlTypeButton = 2
	}

	public enum vsCommandStyle
	{
		vsCommandStylePictAndText = 3
	}

	public delegate void _dispTextDocumentKeyPressEvents_BeforeKeyPressEventHandler(string Keypress, TextSelection Selection, bool InStatementCompletion, ref bool CancelKeypress);

	public class TextDocumentKeyPressEvents
	{
		public event _dispTextDocumentKeyPressEvents_BeforeKeyPressEventHandler BeforeKeyPress;

		internal bool Raise(string keypress, TextSelection selection)
		{
			bool cancelKeypress = false;
			if(BeforeKeyPress != null)
			{
				BeforeKeyPress(keypress, selection, false, ref cancelKeypress);
			}
			return cancelKeypress;
		}
	}

	public class Events2 : Events
	{
		internal TextDocumentKeyPressEvents KeyPressEvents = new TextDocumentKeyPressEvents();

		/// <summary>The same events object for every document, null included.</summary>
		public TextDocumentKeyPressEvents get_TextDocumentKeyPressEvents(TextDocument TextDocumentFilter)
		{
			return KeyPressEvents;
		}
	}

	public class Commands2 : Commands
	{
		internal Hashtable Owners = new Hashtable();

		/// <summary>Records the command under the add-in's ProgID and its name, as the host names it.</summary>
		public Command AddNamedCommand2(AddIn AddInInstance, string Name, string ButtonText, string Tooltip, bool MSOButton, object Bitmap, ref object[] ContextUIGUIDs, int vsCommandStatusValue, int CommandStyleFlags, vsCommandControlType ControlType)
		{
			Command command		= new Command();
			command.Name		= AddInInstance.ProgID + "." + Name;
			Owners[command.Name] = AddInInstance;
			return command;
		}
	}

	public class DTE2
	{
		public Document ActiveDocument;
		public Events Events		= new Events2();
		public object CommandBars	= new Microsoft.VisualStudio.CommandBars.CommandBars();
		public Commands Commands	= new Commands2();

		/// <summary>
		/// Asks the owning add-in for the command's status, then runs it; throws when the command is
		/// unknown, not supported and enabled, or not handled.
		/// </summary>
		public void ExecuteCommand(string CommandName, string CommandArgs)
		{
			AddIn owner = (AddIn) ((Commands2) Commands).Owners[CommandName];
			if(owner == null)
			{
				throw new ArgumentException("Command \"" + CommandName + "\" is not valid.");
			}
			IDTCommandTarget target		= (IDTCommandTarget) owner.Object;
			vsCommandStatus status		= 0;
			vsCommandStatus wanted		= vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
			object commandText			= null;
			object variantIn			= CommandArgs;
			object variantOut			= null;
			bool handled				= false;
			target.QueryStatus(CommandName, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref commandText);
			if((status & wanted) == wanted)
			{
				target.Exec(CommandName, vsCommandExecOption.vsCommandExecOptionDoDefault, ref variantIn, ref variantOut, ref handled);
			}
			if(!handled)
			{
				throw new InvalidOperationException("Command \"" + CommandName + "\" is not available.");
			}
		}

		/// <summary>
		/// Types text into the active document key by key: each key raises BeforeKeyPress first and
		/// is inserted at the caret unless a handler cancelled it.
		/// </summary>
		public void TypeKeys(string text)
		{
			foreach(char key in text)
			{
				TextSelection selection = ((TextDocument) ActiveDocument.Object("TextDocument")).Selection;
				if(!((Events2) Events).KeyPressEvents.Raise(key.ToString(), selection))
				{
					selection.Type(key.ToString());
				}
			}
		}
	}
}
