namespace CodeOrganizer
{
	using System;
	using System.Collections;
	using Microsoft.VisualStudio.CommandBars;
	using Extensibility;
	using EnvDTE;
	using EnvDTE80;

	public partial class Connect
	{
		ArrayList _controlrefs				= new ArrayList();

		/// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Reads the configuration and joins the editor's key presses, the context menu and the named command to it.</summary>
		/// <param term='application'>Root object of the host application.</param>
		/// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
		/// <param term='addInInst'>Object representing this Add-in.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
			_applicationObject	= (DTE2) application;
			_addInInstance		= (AddIn) addInInst;
			LoadConfiguration(ref _config);
			_keyPressEvents		= ((Events2) _applicationObject.Events).get_TextDocumentKeyPressEvents(null);
			_keyPressEvents.BeforeKeyPress += new _dispTextDocumentKeyPressEvents_BeforeKeyPressEventHandler(BeforeKeyPress);

			CommandBar commandBar = ((CommandBars) _applicationObject.CommandBars)[_commandBarName];
			foreach(BuiltinConfig builtin in _builtin)
			{
				if(builtin.IsContextMenu)
				{
					CommandBarButton button = (CommandBarButton) commandBar.Controls.Add(MsoControlType.msoControlButton, Type.Missing, builtin.Name, Type.Missing, true);
					button.Caption = _menuPrefix + builtin.Name;
					button.Click += new _CommandBarButtonEvents_ClickEventHandler(oNavigateButton_Click);
					_controlrefs.Add(button);
				}
			}
			foreach(Config config in _contextmenus)
			{
				CommandBarPopup popup = (CommandBarPopup) commandBar.Controls.Add(MsoControlType.msoControlPopup, Type.Missing, Type.Missing, Type.Missing, true);
				popup.Caption = _menuPrefix + config.Caption;
				// The events object raises Click when the popup opens; it is kept so that it stays
				// connected.
				CommandBarEvents events = (CommandBarEvents) _applicationObject.Events.get_CommandBarEvents(popup);
				events.Click += new _dispCommandBarControlEvents_ClickEventHandler(popup_Click);
				_popuprefs.Add(popup);
				_eventrefs.Add(events);
				_controlrefs.Add(popup);
			}

			object[] contextGUIDS = new object[] { };
			((Commands2) _applicationObject.Commands).AddNamedCommand2(_addInInstance, "CodeOrganizer", "Code Organizer", "Code Organizer", true, 59, ref contextGUIDS, (int) vsCommandStatus.vsCommandStatusSupported + (int) vsCommandStatus.vsCommandStatusEnabled, (int) vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton);
		}

		/// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Takes away what OnConnection added, so that keys are only typed again.</summary>
		/// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
		{
			_keyPressEvents.BeforeKeyPress -= new _dispTextDocumentKeyPressEvents_BeforeKeyPressEventHandler(BeforeKeyPress);
			foreach(CommandBarControl control in _controlrefs)
			{
				control.Delete(Type.Missing);
			}
			_controlrefs.Clear();
			_popuprefs.Clear();
			_eventrefs.Clear();
		}

		/// <summary>
		/// Refills a popup each time it opens, so that it lists what its item finds in the document as
		/// it is now. Parameter holds the item's index counted from the end, as oControl_Click reads it.
		/// </summary>
		private void popup_Click(object control, ref bool Handled, ref bool CancelDefault)
		{
			CommandBarPopup popup	= (CommandBarPopup) control;
			int index				= _popuprefs.IndexOf(popup);
			TextDocument doc		= (TextDocument) _applicationObject.ActiveDocument.Object("TextDocument");
			string code				= doc.StartPoint.CreateEditPoint().GetText(doc.EndPoint);
			while(popup.Controls.Count > 0)
			{
				popup.Controls[1].Delete(Type.Missing);
			}
			foreach(FunctionInfo funcInfo in EnumerateMatches((Config) _contextmenus[index], ref code))
			{
				CommandBarButton button = (CommandBarButton) popup.Controls.Add(MsoControlType.msoControlButton, Type.Missing, (_contextmenus.Count - index).ToString(), Type.Missing, true);
				button.Caption = funcInfo.FunctionName;
				button.Click += new _CommandBarButtonEvents_ClickEventHandler(oControl_Click);
			}
		}
	}
}
