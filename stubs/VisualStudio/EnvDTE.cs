// Stand-in for Visual Studio's EnvDTE assembly: only what the add-in and its host call, working on
// an in-memory document. Lines and columns count from 1; lines end with "\n".
namespace EnvDTE
{
	using System;
	using System.Text.RegularExpressions;

	public enum vsCommandStatus
	{
		vsCommandStatusSupported	= 1,
		vsCommandStatusEnabled		= 2
	}

	public enum vsCommandStatusTextWanted
	{
		vsCommandStatusTextWantedNone
	}

	public enum vsCommandExecOption
	{
		vsCommandExecOptionDoDefault
	}

	[Flags]
	public enum vsFindOptions
	{
		vsFindOptionsRegularExpression	= 8,
		vsFindOptionsBackwards			= 128
	}

	/// <summary>What the host calls on the add-in that owns a named command.</summary>
	public interface IDTCommandTarget
	{
		void QueryStatus(string CmdName, vsCommandStatusTextWanted NeededText, ref vsCommandStatus StatusOption, ref object CommandText);
		void Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool Handled);
	}

	public class AddIn
	{
		public string ProgID;
		public object Object;
	}

	public class Commands
	{
	}

	public class Command
	{
		public string Name;
	}

	public delegate void _dispCommandBarControlEvents_ClickEventHandler(object CommandBarControl, ref bool Handled, ref bool CancelDefault);

	public class CommandBarEvents
	{
		public event _dispCommandBarControlEvents_ClickEventHandler Click;

		internal void Raise(object control)
		{
			bool handled		= false;
			bool cancelDefault	= false;
			if(Click != null)
			{
				Click(control, ref handled, ref cancelDefault);
			}
		}
	}

	public class Events
	{
		/// <summary>One events object a control, so that the control's Execute raises its Click.</summary>
		public object get_CommandBarEvents(object CommandBarControl)
		{
			Microsoft.VisualStudio.CommandBars.CommandBarControl control = (Microsoft.VisualStudio.CommandBars.CommandBarControl) CommandBarControl;
			if(control.Events == null)
			{
				control.Events = new CommandBarEvents();
			}
			return control.Events;
		}
	}

	public class TextRanges
	{
	}

	public class Document
	{
		public string FullName;
		TextDocument _textDocument;

		public Document(string fullName, string text)
		{
			FullName		= fullName;
			_textDocument	= new TextDocument(text);
		}

		public object Object(string ModelKind)
		{
			return _textDocument;
		}
	}

	public class TextDocument
	{
		internal string Text;
		public TextSelection Selection;

		internal TextDocument(string text)
		{
			Text		= text;
			Selection	= new TextSelection(this);
		}

		public TextPoint StartPoint
		{
			get { return new TextPoint(this, 0); }
		}

		public TextPoint EndPoint
		{
			get { return new TextPoint(this, Text.Length); }
		}

		/// <summary>Where a line and column are in Text; past the end of a line or the document stays at its end.</summary>
		internal int OffsetOf(int line, int column)
		{
			int start = 0;
			for(int i = 1; i < line && Text.IndexOf('\n', start) >= 0; i++)
			{
				start = Text.IndexOf('\n', start) + 1;
			}
			return Math.Min(start + column - 1, LineEnd(start));
		}

		internal int LineStart(int offset)
		{
			return offset == 0 ? 0 : Text.LastIndexOf('\n', offset - 1) + 1;
		}

		internal int LineEnd(int offset)
		{
			int end = Text.IndexOf('\n', offset);
			return end < 0 ? Text.Length : end;
		}

		internal int LineOf(int offset)
		{
			return Text.Substring(0, offset).Split('\n').Length;
		}

		/// <summary>Edits the text and keeps the caret and the anchor on the text they were on.</summary>
		internal void Replace(int offset, int count, string text)
		{
			Text				= Text.Remove(offset, count).Insert(offset, text);
			Selection.Caret		= Shift(Selection.Caret, offset, count, text.Length);
			Selection.Anchor	= Shift(Selection.Anchor, offset, count, text.Length);
		}

		static int Shift(int position, int offset, int count, int length)
		{
			if(position >= offset + count)
			{
				return position - count + length;
			}
			return Math.Min(position, offset);
		}
	}

	public class TextPoint
	{
		internal TextDocument Document;
		internal int Offset;

		internal TextPoint(TextDocument document, int offset)
		{
			Document	= document;
			Offset		= offset;
		}

		public int Line
		{
			get { return Document.LineOf(Offset); }
		}

		public int LineLength
		{
			get { return Document.LineEnd(Offset) - Document.LineStart(Offset); }
		}

		public EditPoint CreateEditPoint()
		{
			return new EditPoint(Document, Offset);
		}
	}

	public class VirtualPoint : TextPoint
	{
		internal VirtualPoint(TextDocument document, int offset) : base(document, offset)
		{
		}

		public int VirtualDisplayColumn
		{
			get { return Offset - Document.LineStart(Offset) + 1; }
		}
	}

	public class EditPoint : TextPoint
	{
		internal EditPoint(TextDocument document, int offset) : base(document, offset)
		{
		}

		public void CharLeft(int Count)
		{
			Offset = Math.Max(0, Offset - Count);
		}

		public void Insert(string Text)
		{
			Document.Replace(Offset, 0, Text);
			Offset += Text.Length;
		}

		public void Delete(object PointOrCount)
		{
			Document.Replace(Offset, Math.Min((int) PointOrCount, Document.Text.Length - Offset), "");
		}

		/// <summary>Lines Start up to ExclusiveEnd, without the line break after the last of them.</summary>
		public string GetLines(int Start, int ExclusiveEnd)
		{
			int start	= Document.OffsetOf(Start, 1);
			int end		= Document.OffsetOf(ExclusiveEnd, 1);
			if(end > start && Document.Text[end - 1] == '\n')
			{
				end--;
			}
			return Document.Text.Substring(start, end - start);
		}

		public string GetText(object PointOrCount)
		{
			int end = ((TextPoint) PointOrCount).Offset;
			return Document.Text.Substring(Math.Min(Offset, end), Math.Abs(end - Offset));
		}

		public void MoveToLineAndOffset(int Line, int Offset)
		{
			this.Offset = Document.OffsetOf(Line, Offset);
		}
	}

	/// <summary>The caret (ActivePoint) and the anchor at the other end of the selection.</summary>
	public class TextSelection
	{
		TextDocument _document;
		internal int Caret;
		internal int Anchor;

		internal TextSelection(TextDocument document)
		{
			_document = document;
		}

		public VirtualPoint ActivePoint
		{
			get { return new VirtualPoint(_document, Caret); }
		}

		public int CurrentLine
		{
			get { return _document.LineOf(Caret); }
		}

		/// <summary>
		/// Selects the first match after the selection, or with vsFindOptionsBackwards the last match
		/// that starts before it, leaving the caret at the match's end.
		/// </summary>
		public bool FindPattern(string Pattern, int vsFindOptionsValue, ref TextRanges Tags)
		{
			Regex regex	= new Regex(Pattern, RegexOptions.Multiline);
			Match found	= regex.Match(_document.Text, Math.Max(Caret, Anchor));
			if((vsFindOptionsValue & (int) vsFindOptions.vsFindOptionsBackwards) != 0)
			{
				found = Match.Empty;
				for(Match m = regex.Match(_document.Text); m.Success && m.Index < Math.Min(Caret, Anchor); m = m.NextMatch())
				{
					found = m;
				}
			}
			if(!found.Success)
			{
				return false;
			}
			Anchor	= found.Index;
			Caret	= found.Index + found.Length;
			return true;
		}

		public void Cancel()
		{
			Anchor = Caret;
		}

		public void MoveToLineAndOffset(int Line, int Offset, bool Extend)
		{
			Caret = _document.OffsetOf(Line, Offset);
			if(!Extend)
			{
				Anchor = Caret;
			}
		}

		public void Delete(int Count)
		{
			ActivePoint.CreateEditPoint().Delete(Count);
		}

		/// <summary>Types text at the caret, as the editor does for a key that nothing cancelled.</summary>
		internal void Type(string text)
		{
			_document.Replace(Caret, 0, text);
		}
	}
}
