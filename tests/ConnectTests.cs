/*
 * Runs the add-in as a host would: each test gets a fresh DTE2 and Connect from the constructor,
 * which connects before any test body runs. Open installs a document and puts the caret at the
 * start of a line. Typing goes through TypeKeys, so every key reaches the add-in's BeforeKeyPress
 * before it can land in the text. Choices are made either in the match window, via DoubleClick on
 * its list, or by calling Execute on context-menu controls. Dispose closes whatever forms are left
 * open.
 */
namespace CodeOrganizer.Tests
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Reflection;
	using System.Windows.Forms;
	using EnvDTE;
	using EnvDTE80;
	using Extensibility;
	using Microsoft.VisualStudio.CommandBars;
	using Xunit;

	/// <summary>
	/// What the add-in does, run through it as the host joins it, with the shipped RegularExpressions.xml.
	/// </summary>
	public class ConnectTests : IDisposable
	{
		/// <summary>Lines: 3 int x, 4 Beta, 7 Alpha, 10 int y, 12 empty.</summary>
		const string Sample		= "class Sample\n{\n\tint x;\n\tpublic void Beta()\n\t{\n\t}\n\tpublic void Alpha()\n\t{\n\t}\n\tint y;\n}\n";
		DTE2 _application		= new DTE2();
		Connect _connect		= new Connect();
		/// <summary>
		/// Set by Open; null until a test opens a document.
		/// </summary>
		TextSelection _selection;

		public ConnectTests()
		{
			Connect(_connect);
		}

		void Connect(Connect connect)
		{
			AddIn addIn		= new AddIn();
			// With the command name CodeOrganizer, this ProgID makes AddNamedCommand2 register
			// "CodeOrganizer.Connect.CodeOrganizer", the name that ExecuteCommand is given later.
			addIn.ProgID	= "CodeOrganizer.Connect";
			addIn.Object	= connect;
			Array custom	= new object[0];
			connect.OnConnection(_application, ext_ConnectMode.ext_cm_AfterStartup, addIn, ref custom);
		}

		public void Dispose()
		{
			// Closing a form removes it from OpenForms, so the loop works on a copy.
			foreach(Form form in new ArrayList(Application.OpenForms))
			{
				form.Close();
			}
		}

		void Open(string fileName, string text, int line)
		{
			_application.ActiveDocument = new Document(fileName, text);
			_selection = ((TextDocument) _application.ActiveDocument.Object("TextDocument")).Selection;
			// Extend is false, so the anchor joins the caret and nothing is selected.
			_selection.MoveToLineAndOffset(line, 1, false);
		}

		string Text()
		{
			TextDocument doc = (TextDocument) _application.ActiveDocument.Object("TextDocument");
			return doc.StartPoint.CreateEditPoint().GetText(doc.EndPoint);
		}

		/// <summary>
		/// Null means no match window is open.
		/// </summary>
		MatchForm Window()
		{
			foreach(Form form in Application.OpenForms)
			{
				if(form is MatchForm)
				{
					return (MatchForm) form;
				}
			}
			return null;
		}

		/// <summary>Selects a name, or none for the empty area, in the match window's list and double-clicks it the way WinForms raises it.</summary>
		void DoubleClick(string name)
		{
			// Takes the list to be the window's first control.
			ListBox list		= (ListBox) Window().Controls[0];
			list.SelectedItem	= name;
			// OnDoubleClick is protected, so reflection raises it as a real double-click would; a
			// null name leaves nothing selected.
			typeof(Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(list, new object[] { EventArgs.Empty });
		}

		CommandBarControls ContextMenu()
		{
			// The indexer creates a missing bar, so after disconnection this returns an empty
			// collection rather than null.
			return ((CommandBars) _application.CommandBars)["Code Window"].Controls;
		}

		static CommandBarControl Entry(CommandBarControls controls, string caption)
		{
			foreach(CommandBarControl control in controls)
			{
				if(control.Caption == caption)
				{
					return control;
				}
			}
			return null;
		}

		static string[] Captions(CommandBarControls controls)
		{
			ArrayList captions = new ArrayList();
			foreach(CommandBarControl control in controls)
			{
				captions.Add(control.Caption);
			}
			return (string[]) captions.ToArray(typeof(string));
		}

		[Fact]
		public void ConnectingAddsTheContextMenuAndDisconnectingTakesEverythingAway()
		{
			// The two button entries come first, then the popups, in the order OnConnection adds
			// them.
			Assert.Equal(new string[] { "Code Organizer - Back", "Code Organizer - Forward", "Code Organizer - Methods", "Code Organizer - Move the line into a method" }, Captions(ContextMenu()));
			Array custom = new object[0];
			_connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
			Open("Sample.cs", Sample, 12);
			_application.TypeKeys("`m");
			Assert.Equal(0, ContextMenu().Count);
			Assert.Equal(Sample + "`m", Text());
			Assert.Null(Window());

			// Without its configuration the add-in types every key as usual.
			string configuration = Path.Combine(Path.GetDirectoryName(typeof(Connect).Assembly.Location), "RegularExpressions.xml");
			// The file is renamed rather than deleted, and the finally block renames it back so
			// later tests still find it.
			File.Move(configuration, configuration + ".off");
			try
			{
				// Joins the same events object that the disconnected instance left.
				Connect(new Connect());
				_application.TypeKeys("x");
				Assert.Equal(Sample + "`mx", Text());
			}
			finally
			{
				File.Move(configuration + ".off", configuration);
			}
		}

		[Fact]
		public void NavigationListsNamesInOrderAndJumpsToTheChosenOne()
		{
			Open("Sample.cs", Sample, 1);
			_application.TypeKeys("`m");
			// Double-clicking with nothing selected closes the window and leaves the caret where
			// it was.
			DoubleClick(null);
			Assert.Null(Window());
			Assert.Equal(1, _selection.CurrentLine);
			_application.TypeKeys("`m");
			Assert.Equal("Methods", Window().Text);
			// The window sorts the names, while the popup keeps document order (Beta, then Alpha).
			Assert.Equal(new object[] { "Alpha", "Beta" }, new ArrayList(((ListBox) Window().Controls[0]).Items).ToArray());
			DoubleClick("Beta");
			// Jumps to Beta's declaration and leaves the text as it was.
			Assert.Equal(4, _selection.CurrentLine);
			Assert.Equal(Sample, Text());
		}

		[Fact]
		public void SelectionInsertsTheChosenNameAtTheCaret()
		{
			Open("Sample.cs", Sample, 12);
			_application.TypeKeys("`i");
			DoubleClick("Alpha");
			Assert.Equal(Sample + "Alpha", Text());
		}

		[Fact]
		public void TransferMovesTheCaretLineUnderAMatchBelowIt()
		{
			Open("Sample.cs", Sample, 3);
			_application.TypeKeys("`t");
			DoubleClick("Beta");
			Assert.Equal("class Sample\n{\n\tpublic void Beta()\n\t{\n\tint x;\n\t}\n\tpublic void Alpha()\n\t{\n\t}\n\tint y;\n}\n", Text());
		}

		[Fact]
		public void BackAndForwardShortcutsStepThroughTheJumps()
		{
			Open("Sample.cs", Sample, 1);
			_application.TypeKeys("`m");
			DoubleClick("Alpha");
			_application.TypeKeys("`m");
			DoubleClick("Beta");
			_application.TypeKeys("`b");
			Assert.Equal(7, _selection.CurrentLine);
			_application.TypeKeys("`f");
			Assert.Equal(4, _selection.CurrentLine);
			Assert.Equal(Sample, Text());
		}

		[Fact]
		public void BackAndForwardButtonsStepThroughTheJumps()
		{
			Open("Sample.cs", Sample, 1);
			CommandBarPopup methods = (CommandBarPopup) Entry(ContextMenu(), "Code Organizer - Methods");
			// Execute raises popup_Click, which rebuilds the popup's buttons; that is why it runs
			// again before the second choice.
			methods.Execute();
			Entry(methods.Controls, "Alpha").Execute();
			methods.Execute();
			Entry(methods.Controls, "Beta").Execute();
			Entry(ContextMenu(), "Code Organizer - Back").Execute();
			Assert.Equal(7, _selection.CurrentLine);
			Entry(ContextMenu(), "Code Organizer - Forward").Execute();
			Assert.Equal(4, _selection.CurrentLine);
		}

		[Fact]
		public void PopupsListTheDocumentsNamesAndActOnTheChosenOne()
		{
			Open("Sample.cs", Sample, 1);
			CommandBarPopup methods = (CommandBarPopup) Entry(ContextMenu(), "Code Organizer - Methods");
			methods.Execute();
			Assert.Equal(new string[] { "Beta", "Alpha" }, Captions(methods.Controls));
			Entry(methods.Controls, "Alpha").Execute();
			Assert.Equal(7, _selection.CurrentLine);

			_selection.MoveToLineAndOffset(10, 1, false);
			CommandBarPopup transfer = (CommandBarPopup) Entry(ContextMenu(), "Code Organizer - Move the line into a method");
			transfer.Execute();
			Entry(transfer.Controls, "Beta").Execute();
			Assert.Equal("class Sample\n{\n\tint x;\n\tpublic void Beta()\n\t{\n\tint y;\n\t}\n\tpublic void Alpha()\n\t{\n\t}\n}\n", Text());
		}

		[Fact]
		public void NamedCommandIsSupportedEnabledAndHandled()
		{
			// The stand-in throws unless QueryStatus reports supported and enabled and Exec reports handled.
			_application.ExecuteCommand("CodeOrganizer.Connect.CodeOrganizer", "");
		}

		[Fact]
		public void ShortcutsAreTypedInOtherFilesAndItemKeysMatchOnlyAsWritten()
		{
			// With a .txt name, the shortcut is typed as plain text.
			Open("Sample.txt", Sample, 12);
			_application.TypeKeys("`m");
			Assert.Equal(Sample + "`m", Text());
			Open("Sample.cs", Sample, 12);
			// An uppercase M does not trigger the item, so both keys are typed.
			_application.TypeKeys("`M");
			Assert.Equal(Sample + "`M", Text());
			Assert.Null(Window());
		}

		[Fact]
		public void ShortcutWithoutRegionTypesNeitherKey()
		{
			// On an empty document both keys are swallowed and no window opens.
			Open("Empty.cs", "", 1);
			_application.TypeKeys("`m");
			Assert.Equal("", Text());
			Assert.Null(Window());
		}

		[Fact]
		public void BuiltinKeysMatchInAnyCaseAndBackWithoutHistoryStays()
		{
			Open("Sample.cs", Sample, 4);
			_application.TypeKeys("`B");
			Assert.Equal(4, _selection.CurrentLine);
			Assert.Equal(Sample, Text());
		}
	}
}
