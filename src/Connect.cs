/*
 * Implements a Visual Studio add-in that watches keystrokes in documents whose names end in a
 * configured extension and reacts to two-key shortcuts read from RegularExpressions.xml. A pattern
 * shortcut collects the text matched by a region expression across the whole document, pulls names
 * out of it with the item's expression and shows them sorted in a list form. Double-clicking a
 * name then navigates to it, inserts it at the caret, or moves the current line below it,
 * depending on the item's action type. Navigations are recorded in a per-file back/forward
 * history, which built-in shortcuts and toolbar buttons step through by searching the document
 * again. The configuration lists must be filled before keystrokes are acted on.
 */
namespace CodeOrganizer
{
	using System;
	using Microsoft.VisualStudio.CommandBars;
	using Extensibility;
	using EnvDTE;
	using EnvDTE80;
	using System.Text.RegularExpressions;
	using System.Collections;
	using System.Reflection;
	using System.IO;
	using System.Xml;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// Per-file history of find patterns: PreviousRegExp is the current position, BackNavList holds
	/// the earlier ones and ForwardNavList the ones stepped back from.
	/// </summary>
	internal class NavigationInfo
	{
		public Stack BackNavList = new Stack();
		public Stack ForwardNavList = new Stack();
		/// <summary>
		/// Stays null until the first successful navigation in the file, and ManageNavigationLists
		/// pushes it onto the back stack only once it is set.
		/// </summary>
		public string PreviousRegExp = null;
	}
	
	/// <summary>
	/// Holds one name found by EnumerateMatches together with its character index in the searched
	/// text, kept as a string.
	/// </summary>
	internal class FunctionInfo : IComparable
	{
		public string FunctionName;
		public string FunctionPosition;

		public int CompareTo(object obj)
		{
			if (obj is FunctionInfo)
			{
				FunctionInfo fi = (FunctionInfo) obj;
				// Compares the other name against this one, so Sort puts names in descending
				// order; for "Alpha" and "Beta", "Beta" comes first.
				return fi.FunctionName.CompareTo(this.FunctionName);
			}
			throw new ArgumentException("object is not a FunctionInfo");
		}
	}

	/// <summary>
	/// One shortcut item from the XML file, with its key pair, patterns, form caption and action.
	/// </summary>
	internal class Config
	{
		/// <summary>
		/// Regular expression whose matches in the whole document are joined to form the text that
		/// names are searched in.
		/// </summary>
		public string RegionExpression;
		/// <summary>
		/// Prefix that comes before the captured name, and also the start of the pattern searched
		/// for once a name is chosen.
		/// </summary>
		public string Expression;
		/// <summary>
		/// Pattern for the name itself; LoadConfiguration sets it to \w+ when the attribute is
		/// missing or empty.
		/// </summary>
		public string EndExpression;
		public string Caption;
		/// <summary>
		/// Matched case-sensitively against the previous and current keystrokes in
		/// FindKeyEventMatchConfig.
		/// </summary>
		public string FirstKey;
		public string SecondKey;
		public ActionType ActionType;
		public bool IsContextMenu;
	}

	/// <summary>
	/// Built-in shortcut whose Name must equal "Back" or "Forward" exactly to have any effect.
	/// </summary>
	internal class BuiltinConfig
	{
		public string FirstKey;
		public string SecondKey;
		public string Name;
		public bool IsContextMenu;
	}
	
	internal class MatchInfo : IComparable
	{
		public string MatchName;

		/// <summary>
		/// Orders names ascending by culture-sensitive string comparison, the order the result list
		/// shows.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (obj is MatchInfo)
			{
				MatchInfo mi = (MatchInfo) obj;
				return this.MatchName.CompareTo(mi.MatchName);
			}
			throw new ArgumentException("object is not a MatchInfo");
		}
	}

	/// <summary>
	/// Picked from the lower-cased name of an item's parent element: navigation, selection or
	/// transfer.
	/// </summary>
	internal enum ActionType
	{
		Navigation,
		Selection,
		Transfer
	}
	/// <summary>
	/// Names are parsed from a button's Parameter and compared with a built-in shortcut's Name.
	/// </summary>
	internal enum NavigationButtons
	{
		Back,
		Forward
	}
	
	/// <summary>The object for implementing an Add-in.</summary>
	/// <seealso class='IDTExtensibility2' />
	public partial class Connect : IDTExtensibility2, IDTCommandTarget
	{
		const string _defaultEndExpression	= @"\w+";
		const string _menuPrefix			= @"Code Organizer - ";
		DTE2 _applicationObject;
		AddIn _addInInstance;
		/// <summary>
		/// Stays empty until the configuration loads, and while empty BeforeKeyPress ignores every
		/// keystroke.
		/// </summary>
		string[] _appliedExtensions			= new string[0];
		/// <summary>
		/// Order matters: the first item whose keys match wins, and _currentConfigIndex indexes
		/// this list.
		/// </summary>
		ArrayList _config					= new ArrayList();
		ArrayList _builtin					= new ArrayList();
		/// <summary>
		/// Items flagged contextmenu="true", in file order; oControl_Click reads this list counting
		/// from its end.
		/// </summary>
		ArrayList _contextmenus				= new ArrayList();
		/// <summary>
		/// NavigationInfo per document, keyed by the document's full name.
		/// </summary>
		Hashtable _navigationInfo			= new Hashtable();
		string _commandBarName				= string.Empty;
		ArrayList _popuprefs				= new ArrayList();
		ArrayList _eventrefs				= new ArrayList();
		TextDocumentKeyPressEvents _keyPressEvents;
		ListBox listBoxMatches				= new ListBox();
		MatchForm frm						= new MatchForm();
		/// <summary>
		/// Last key seen in an applied file, which with the current key forms the pair looked up in
		/// the shortcut lists.
		/// </summary>
		string _prevKeyPress				= string.Empty;
		/// <summary>
		/// Set when a pattern shortcut fires and read by the double-click handler; -1 until the
		/// first one.
		/// </summary>
		int  _currentConfigIndex			= -1;

		/// <summary>Implements the constructor for the Add-in object. Place your initialization code within this method.</summary>
		public Connect()
		{
		}
		
		/// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>		
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />		
		public void OnAddInsUpdate(ref Array custom)
		{
		}
		
		/// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>		
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref Array custom)
		{
		}
		
		/// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>		
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />	
		public void OnBeginShutdown(ref Array custom)
		{
		}
		
		/// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>		
		/// <param term='commandName'>The name of the command to determine state for.</param>
		/// <param term='neededText'>Text that is needed for the command.</param>
		/// <param term='status'>The state of the command in the user interface.</param>
		/// <param term='commandText'>Text requested by the neededText parameter.</param>
		/// <seealso class='Exec' />
		public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
		{
			// Only the add-in's own command, when no text is wanted, is reported as supported and
			// enabled; any other query leaves status untouched.
			if(neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
			{
				if(commandName == "CodeOrganizer.Connect.CodeOrganizer")
				{
					status = vsCommandStatus.vsCommandStatusSupported|vsCommandStatus.vsCommandStatusEnabled;
					return;
				}
			}
		}

		/// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>		
		/// <param term='commandName'>The name of the command to execute.</param>
		/// <param term='executeOption'>Describes how the command should be run.</param>
		/// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
		/// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
		/// <param term='handled'>Informs the caller if the command was handled or not.</param>
		/// <seealso class='Exec' />
		public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
		{
			// Marks the add-in's own command as handled without doing any work.
			handled = false;
			if(executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
			{
				if(commandName == "CodeOrganizer.Connect.CodeOrganizer")
				{
					handled = true;
					return;
				}
			}
		}

		
		/// <summary>
		/// Parameter counts from the end of _contextmenus: with three items, Parameter "1" gives
		/// index 2 and "3" gives index 0. A bad number or index throws and is swallowed by the
		/// empty catch, and Selection items do nothing here.
		/// </summary>
		private void oControl_Click(CommandBarButton oControl, ref bool CancelDefault)
		{
			try
			{
				int configIndex = int.Parse(oControl.Parameter);
				Config currentConfig = (Config) _contextmenus[_contextmenus.Count - configIndex];
				// The button caption is the chosen name, appended to the item's prefix to build
				// the find pattern.
				string selectString = currentConfig.Expression + oControl.Caption;
				if(currentConfig.ActionType == ActionType.Navigation)
				{
					if(NavigateToMatch(selectString))
					{
						ManageNavigationLists(selectString);       
					}
				}
				else if(currentConfig.ActionType == ActionType.Transfer)
				{
					TransferCurrentLine(selectString);       
				}
				CancelDefault = false;
			}
			catch(Exception) {}
		}

		private void oNavigateButton_Click(CommandBarButton Ctrl, ref bool CancelDefault)
		{
			string regExp		= null;
			// Parameter must be exactly "Back" or "Forward"; Enum.Parse throws on anything else.
			NavigationButtons nb = (NavigationButtons) Enum.Parse(typeof(NavigationButtons), Ctrl.Parameter);
			string fileName		= _applicationObject.ActiveDocument.FullName;
			NavigationInfo nav	= null;

			if(_navigationInfo.ContainsKey(fileName))
			{
				nav = (NavigationInfo) _navigationInfo[fileName];
			}
			else
			{
				// The first visit to a file creates an empty history for it.
				_navigationInfo[fileName] = new NavigationInfo();
				nav = (NavigationInfo) _navigationInfo[fileName];           
			}

			if(nav != null)
			{
				// Stepping back pops the last pattern, pushes the current one onto the forward
				// stack and makes the popped one current; with back [A], current B, the result is
				// current A and forward [B]. Forward is the mirror image.
				if(nb == NavigationButtons.Back)
				{
					if(nav.BackNavList.Count > 0)
					{
						regExp = (string) nav.BackNavList.Pop();
						nav.ForwardNavList.Push(nav.PreviousRegExp);
						nav.PreviousRegExp = regExp;
					}
				}
				else
				{
					if(nav.ForwardNavList.Count > 0)
					{
						regExp = (string) nav.ForwardNavList.Pop();
						nav.BackNavList.Push(nav.PreviousRegExp);
						nav.PreviousRegExp = regExp;
					}
				}
			}

			// With an empty stack nothing is searched and the caret stays where it is.
			if(regExp != null)
			{
				NavigateToMatch(regExp);
			}
			CancelDefault = true;
		}

		/// <summary>
		/// Runs before each key is typed: the key is checked against pattern shortcuts first and
		/// built-in shortcuts second, using the previous key as the first half of the pair.
		/// </summary>
		private void BeforeKeyPress(string Keypress, TextSelection Selection, bool InStatementCompletion, ref bool CancelKeypress)
		{
			bool valid = false;

			if(_applicationObject.ActiveDocument != null)
			{
				for(int i=0;i<_appliedExtensions.Length;i++)
				{
					// Suffix test in any case, as file names are, so ".CS" matches ".cs".
					if(_applicationObject.ActiveDocument.FullName.ToLower().EndsWith(_appliedExtensions[i].ToLower()))
					{
						valid = true;
						break;
					}              
				}
				// Documents that do not match, and the case of no active document, return before
				// _prevKeyPress is updated.
				if(!valid)
					return;
			}
			else
				return;
			string region				= string.Empty;
			string regionExpr			= string.Empty;
			ArrayList retMatches		= new ArrayList();
			BuiltinConfig builtinConfig = null;
			// For an item with firstkey "a" and secondkey "b", typing a then b finds the item on
			// b: the "a" already in the text is deleted and the "b" is cancelled.
			Config config				= FindKeyEventMatchConfig(_prevKeyPress, Keypress);
			if(config != null)
			{
				RemoveFirstKeyStroke();
				GetRegionString(config.RegionExpression, ref region);
				// The second key is cancelled too, so that a shortcut whose region is empty leaves no
				// half of itself in the text.
				CancelKeypress = true;

				if(region.Length > 0)
				{
					// With Expression "void " and the default end expression this gives "void
					// (?<name>\w+)"; the group name must stay "name" because only that group is
					// read below.
					regionExpr = config.Expression + @"(?<name>"+config.EndExpression+")";
				
					// Singleline lets a dot in the item's patterns also match line breaks.
					MatchCollection matches = Regex.Matches(region, regionExpr, RegexOptions.Singleline);
						foreach(Match m in matches)
						{
							MatchInfo matchInfo = new MatchInfo();
							matchInfo.MatchName = m.Groups["name"].Value;
							retMatches.Add(matchInfo);
						}

					retMatches.Sort();

					// Runs whenever the region is not empty, so a region with no names still opens
					// an empty list form.
					DisplayResults(config, retMatches);
				}
			}
			else
			{
				builtinConfig = FindKeyEventMatchBuiltinConfig(_prevKeyPress, Keypress);
				if(builtinConfig != null)
				{
					RemoveFirstKeyStroke();
					CallBuiltinFunctions(builtinConfig);
					CancelKeypress = true;
				}
			}
			// Updated even after a shortcut fires, so the second key of one shortcut can act as
			// the first key of the next one.
			_prevKeyPress = Keypress;
		}

		/// <summary>
		/// Keyboard version of oNavigateButton_Click, with the same stack handling but no
		/// CancelDefault to set.
		/// </summary>
		private void BuiltinNavigation(NavigationButtons nb)
		{
			string regExp		= null;
			string fileName		= _applicationObject.ActiveDocument.FullName;
			NavigationInfo nav	= null;

			if(_navigationInfo.ContainsKey(fileName))
			{
				nav = (NavigationInfo) _navigationInfo[fileName];
			}
			else
			{
				_navigationInfo[fileName] = new NavigationInfo();
				nav = (NavigationInfo) _navigationInfo[fileName];           
			}

			if(nav != null)
			{
				if(nb == NavigationButtons.Back)
				{
					if(nav.BackNavList.Count > 0)
					{
						regExp = (string) nav.BackNavList.Pop();
						nav.ForwardNavList.Push(nav.PreviousRegExp);
						nav.PreviousRegExp = regExp;
					}
				}
				else
				{
					if(nav.ForwardNavList.Count > 0)
					{
						regExp = (string) nav.ForwardNavList.Pop();
						nav.BackNavList.Push(nav.PreviousRegExp);
						nav.PreviousRegExp = regExp;
					}
				}
			}

			if(regExp != null)
			{
				NavigateToMatch(regExp);
			}
		}

		/// <summary>
		/// Multiline makes ^ and $ match at line starts and ends; through FunctionInfo.CompareTo
		/// the result comes back in descending name order.
		/// </summary>
		private ArrayList EnumerateMatches(Config re, ref string code)
		{
			ArrayList retMatches		= new ArrayList();
			string function				= re.Expression + @"(?<name>"+re.EndExpression+")";
			MatchCollection matches		= Regex.Matches(code, function, RegexOptions.Multiline);
			FunctionInfo funcInfo		= null;
			foreach(Match m in matches)
			{
				funcInfo					= new FunctionInfo();
				funcInfo.FunctionName		= m.Groups["name"].Value;
				funcInfo.FunctionPosition	= m.Index.ToString();
				retMatches.Add(funcInfo);
			}
			retMatches.Sort();
			return retMatches;
		}

		/// <summary>
		/// Inserts the chosen name at the caret's active point; with no active document nothing
		/// happens.
		/// </summary>
		private void SelectAndInsert(string selItem)
		{
			TextDocument doc = null;
			if(_applicationObject.ActiveDocument != null)
			{
				doc = (TextDocument) _applicationObject.ActiveDocument.Object("");
				EditPoint start = doc.Selection.ActivePoint.CreateEditPoint();
				start.Insert(selItem);
			}
		}

		private void TransferCurrentLine(string regexp)
		{
			TextDocument objTextDoc = (TextDocument)_applicationObject.ActiveDocument.Object("TextDocument");
			EditPoint objEditPt = objTextDoc.StartPoint.CreateEditPoint();
			// Read before TryInsert moves the selection to the match.
			int sourceLineNum = objTextDoc.Selection.CurrentLine;
			string sourceLineText = GetSourceText(objTextDoc, objEditPt);
			if(TryInsert(sourceLineText, regexp))
			{
				// The line inserted two lines below the match moves the source line down by one
				// only when it went in above it.
				objTextDoc.Selection.MoveToLineAndOffset(objTextDoc.Selection.CurrentLine + 2 <= sourceLineNum ? sourceLineNum + 1 : sourceLineNum, 1, false);
				CutSourceLine(objTextDoc, objEditPt, sourceLineText);
			}
		}

		/// <summary>
		/// GetLines(n, n + 1) returns the text of line n alone; the edit point at the document
		/// start only serves to read lines.
		/// </summary>
		private string GetSourceText(TextDocument objTextDoc, EditPoint objEditPt)
		{
			TextSelection objTextSel = objTextDoc.Selection;
			int currentLine = objTextSel.CurrentLine;
			return objEditPt.GetLines(currentLine, currentLine + 1);
		}

		/// <summary>
		/// Reads the line under the caret again, then deletes its text plus one more character
		/// starting at the active point, which MoveToLineAndOffset left at column 1.
		/// </summary>
		private void CutSourceLine(TextDocument objTextDoc, EditPoint objEditPt, string sourceLineText)
		{
			TextSelection objTextSel = objTextDoc.Selection;
			int currentLine = objTextSel.CurrentLine;
			sourceLineText = objEditPt.GetLines(currentLine, currentLine + 1);
			EditPoint objEdPntLocal = objTextSel.ActivePoint.CreateEditPoint();
			objEdPntLocal.Delete(sourceLineText.Length + 1);
		}

		/// <summary>
		/// Looks for the pattern forward from the selection and then backward, so a match anywhere
		/// in the document is found. On failure it returns false and the document is unchanged.
		/// </summary>
		private bool TryInsert(string sourceLineText, string regexp)
		{
			TextRanges myTextRange = null;
			TextDocument doc = (TextDocument)_applicationObject.ActiveDocument.Object("");
			bool found = doc.Selection.FindPattern(regexp, (int) vsFindOptions.vsFindOptionsRegularExpression, ref myTextRange);
			if(!found)
			{
				found = doc.Selection.FindPattern(regexp, (int)(vsFindOptions.vsFindOptionsRegularExpression | vsFindOptions.vsFindOptionsBackwards), ref myTextRange);
			}
			// Collapses the found text so CurrentLine and ActivePoint refer to the line where the
			// match starts.
			doc.Selection.Cancel();
			if(found)
			{
				EditPoint epFunc = doc.Selection.ActivePoint.CreateEditPoint();
				// Copied line goes in at the start of the line two below the match line, followed
				// by a line break.
				epFunc.MoveToLineAndOffset(doc.Selection.CurrentLine + 2, 1);
				epFunc.Insert(sourceLineText + "\n");
				return true;
			}
			return false;
		}

		private void Navigate(Config config, string selItem)
		{
			string regexp = config.Expression + selItem; 
			if(NavigateToMatch(regexp))
			{
				ManageNavigationLists(regexp);       
			}
		}
		
		/// <summary>
		/// Called while the second key is not yet typed, so the character left of the caret is the
		/// first key of the shortcut.
		/// </summary>
		private void RemoveFirstKeyStroke()
		{
			TextDocument doc = null;
			if(_applicationObject.ActiveDocument != null)
			{
				doc = (TextDocument) _applicationObject.ActiveDocument.Object("");
				EditPoint start = doc.Selection.ActivePoint.CreateEditPoint();
				start.CharLeft(1);
				start.Delete(1);
			}
		}

		/// <summary>
		/// Searches forward and then backward from the selection, and collapses the selection so
		/// the caret stays at the match. Returns false when there is no active document or no
		/// match.
		/// </summary>
		private bool NavigateToMatch(string regexp)
		{
			TextDocument doc = null;
			TextRanges tr = null;
			bool found = false;
			
			if(_applicationObject.ActiveDocument != null)
			{
				doc = (TextDocument) _applicationObject.ActiveDocument.Object("");
				doc.Selection.Cancel();
				found = doc.Selection.FindPattern(regexp, (int) vsFindOptions.vsFindOptionsRegularExpression, ref tr);
				if(!found)
				{
					found = doc.Selection.FindPattern(regexp, (int)(vsFindOptions.vsFindOptionsRegularExpression | vsFindOptions.vsFindOptionsBackwards), ref tr);
				}
			}
			if(doc != null)
			{
				doc.Selection.Cancel();
			}
			return found;
		}

		/// <summary>
		/// Records a successful navigation: the old current pattern goes onto the back stack and
		/// the new one becomes current.
		/// </summary>
		private void ManageNavigationLists(string regexp)
		{
			string fileName		= _applicationObject.ActiveDocument.FullName;
			NavigationInfo nav	= null;

			if(_navigationInfo.ContainsKey(fileName))
			{
				nav = (NavigationInfo) _navigationInfo[fileName];
			}
			else
			{
				_navigationInfo[fileName] = new NavigationInfo();
				nav = (NavigationInfo) _navigationInfo[fileName];           
			}

			if(nav.PreviousRegExp != null)
			{
				nav.BackNavList.Push(nav.PreviousRegExp);
			}
			nav.PreviousRegExp = regexp;
		}

		private void LoadConfiguration(ref ArrayList config)
		{
			try
			{
				XmlNodeList	nodelist		= null;
				XmlElement	element			= null;
				string		endExpression	= string.Empty;
				string		context			= string.Empty;
				XmlDocument xmlDoc			= new XmlDocument();
				// With no resolver, external DTDs and entities referenced by the file are not
				// fetched.
				xmlDoc.XmlResolver			= null;
				// The file must sit next to the add-in assembly. Any load or parse failure is
				// swallowed by the catch below, leaving the config and _appliedExtensions empty, so
				// that every key is typed as usual.
				string configurationPath	= Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\RegularExpressions.xml";
				xmlDoc.Load(configurationPath);
				// Only the first configuration element with active="true" is used.
				XmlElement configElement	= (XmlElement)xmlDoc.SelectSingleNode(@".//configuration[@active='true']");
				_commandBarName				= configElement.GetAttribute("context");
				string appliedExtensions	= configElement.GetAttribute("appliedExtension");
				// Split on commas with no trimming, so ".cs, .vb" yields " .vb" with a leading
				// space, which never matches a file name ending.
				this._appliedExtensions		= appliedExtensions.Split(',');
				// Keeps items with no disabled attribute or with any value other than "true".
				nodelist					= configElement.SelectNodes(".//item[not(@disabled) or @disabled!='true']");
				for (int i=0; i < nodelist.Count; i++)
				{
					element					= (XmlElement) nodelist[i];
					Config item				= new Config();
					item.RegionExpression	= element.GetAttribute("regionexpression");
					item.Expression			= element.GetAttribute("expression");
					endExpression			= element.GetAttribute("endexpression");
					if (endExpression == null || endExpression == string.Empty)
						endExpression		= _defaultEndExpression;
					item.EndExpression		= endExpression;
					item.FirstKey			= element.GetAttribute("firstkey");
					item.SecondKey			= element.GetAttribute("secondkey");
					item.Caption			= element.GetAttribute("caption");
					context					= element.ParentNode.LocalName;
					// A parent element with any other name leaves ActionType at its default,
					// Navigation.
					if(context == ActionType.Navigation.ToString().ToLower())
					{
						item.ActionType = ActionType.Navigation;
					}
					else if(context == ActionType.Selection.ToString().ToLower())
					{
						item.ActionType = ActionType.Selection;
					}
					else if(context == ActionType.Transfer.ToString().ToLower())
					{
						item.ActionType = ActionType.Transfer;
					}
					context					= element.GetAttribute("contextmenu");
					if (context != null && context != string.Empty && context == "true")
					{
						item.IsContextMenu = true;
						// Context-menu items go into the field directly, while every item goes
						// into the list passed in.
						_contextmenus.Add(item);
					}
					else
					{
						item.IsContextMenu = false;
					}

					config.Add(item);
				}

				nodelist = configElement.SelectNodes(".//builtin");
				for (int i=0; i < nodelist.Count; i++)
				{
					element = (XmlElement) nodelist[i];
					BuiltinConfig builtin	= new BuiltinConfig();
					builtin.FirstKey		= element.GetAttribute("firstkey");
					builtin.SecondKey		= element.GetAttribute("secondkey");
					builtin.Name			= element.GetAttribute("name");
					context					= element.GetAttribute("contextmenu");
					if (context != null && context != string.Empty && context == "true")
					{
						builtin.IsContextMenu = true;
					}
					else
					{
						builtin.IsContextMenu = false;
					}
					_builtin.Add(builtin);
				}
			}
			catch(Exception) {}
		}

		/// <summary>
		/// Exact, case-sensitive comparison; the first match in file order wins and its index is
		/// kept for the double-click handler.
		/// </summary>
		private Config FindKeyEventMatchConfig(string firstkey, string secondkey)
		{
			int i = -1;
			Config config = null;
			for(i=0;i<_config.Count;i++)
			{
				config = (Config) _config[i];
				if(config.FirstKey == firstkey && config.SecondKey == secondkey)
				{
					_currentConfigIndex = i;
					return config;
				}
			}
			return null;
		}

		private BuiltinConfig FindKeyEventMatchBuiltinConfig(string firstkey, string secondkey)
		{
			int i = -1;
			BuiltinConfig config = null;
			for(i=0;i<_builtin.Count;i++)
			{
				config = (BuiltinConfig) _builtin[i];
				// Compared case-insensitively; GetAttribute returns an empty string for a missing
				// attribute, so ToLower has no null to act on.
				if(config.FirstKey.ToLower() == firstkey.ToLower() && config.SecondKey.ToLower() == secondkey.ToLower())
				{
					return config;
				}
			}
			return null;
		}

		/// <summary>
		/// Any Name other than the exact enum names does nothing, though the shortcut is still
		/// consumed.
		/// </summary>
		private void CallBuiltinFunctions(BuiltinConfig bc)
		{
			if(bc.Name == NavigationButtons.Back.ToString())
			{
				BuiltinNavigation(NavigationButtons.Back);
			}

			else if(bc.Name == NavigationButtons.Forward.ToString())
			{
				BuiltinNavigation(NavigationButtons.Forward);
			}
		}

		/// <summary>
		/// Joins the text of every match of the region expression.
		/// </summary>
		private void GetRegionString(string regexp, ref string region)
		{
			// Matches are appended to the ref argument with nothing between them, so the caller
			// must pass an empty string; two matches "int a" and "int b" become "int aint b".
			TextDocument doc = null;
			string docContents = string.Empty;

			if(_applicationObject.ActiveDocument != null)
			{
				doc = (TextDocument) _applicationObject.ActiveDocument.Object("");
				EditPoint start = doc.StartPoint.CreateEditPoint();
				docContents = start.GetText(doc.EndPoint);
				MatchCollection matches = Regex.Matches(docContents, regexp, RegexOptions.Singleline);
				foreach(Match m in matches)
				{
					region = region + m.Value;
				}
			}
		}

		private Point GetLocation()
		{
			TextDocument doc = (TextDocument) _applicationObject.ActiveDocument.Object("");
			int col = doc.Selection.ActivePoint.VirtualDisplayColumn;
			int row = doc.Selection.ActivePoint.Line;
			return new Point(col*1000,row*1000);
		}

		/// <summary>
		/// A new form and list box are built each time, and the double-click handler is attached to
		/// the new list box.
		/// </summary>
		private void CreateUIElements()
		{
			frm = new MatchForm();
			listBoxMatches = new ListBox();
			frm.Size = new Size(300,240);
			frm.Controls.Add(listBoxMatches);
			listBoxMatches.DoubleClick += new EventHandler(this.listBoxMatches_DoubleClick); 
		}

		private void DisplayResults(Config config, ArrayList result)
		{
			// Replaces frm and listBoxMatches, so later code works with this newest form.
			CreateUIElements();
			frm.Text = config.Caption;
			listBoxMatches.Items.Clear();
			listBoxMatches.Size = new Size(280,200);
			listBoxMatches.BeginUpdate();
			for(int i=0;i<result.Count;i++)
			{
				MatchInfo matchInfo = (MatchInfo) result[i];
				listBoxMatches.Items.Add(matchInfo.MatchName);
			}
			listBoxMatches.EndUpdate();
			// Shown modeless, so typing continues in the editor while the list is open.
			frm.Show();
		}

		private void listBoxMatches_DoubleClick(object sender, System.EventArgs e)
		{
			ListBox listBox = (ListBox) sender;
			// The index comes from the last pattern shortcut; the range check protects against a
			// stale value. A double click on the empty area selects no name and only closes the form.
			if(listBox.SelectedItem != null && _currentConfigIndex >= 0 && _currentConfigIndex < _config.Count)
			{
				// Uses the item recorded by the last pattern shortcut, whatever list was clicked.
				Config config = (Config) _config[_currentConfigIndex];
				if(config.ActionType == ActionType.Navigation)
				{
					Navigate(config, listBox.SelectedItem.ToString()); 
				}
				else if(config.ActionType == ActionType.Selection)
				{
					SelectAndInsert(listBox.SelectedItem.ToString());
				}
				else if(config.ActionType == ActionType.Transfer)
				{
					// The prefix plus the chosen name form the pattern whose match the current
					// line is moved under.
					string regexp = config.Expression + listBox.SelectedItem.ToString(); 
					TransferCurrentLine(regexp);
				}
			}
			// Closes the form whether or not an action ran.
			frm.Close();
		}
	}
}
