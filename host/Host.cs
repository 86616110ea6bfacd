// Example host: plays Visual Studio's part for the add-in on the stand-in automation model in
// stubs/VisualStudio. Usage: Host.exe File.cs, then one line at a time on standard input:
//   >Caption   runs the context-menu entry with that caption (a popup opens and lists its entries)
//   !Command   runs the named command through ExecuteCommand
//   anything else is typed into the document key by key
namespace CodeOrganizer.Host
{
	using System;
	using System.IO;
	using System.Reflection;
	using System.Threading;
	using System.Windows.Forms;
	using System.Xml;
	using EnvDTE;
	using EnvDTE80;
	using Extensibility;
	using Microsoft.VisualStudio.CommandBars;

	internal class Program
	{
		/// <summary>The editor's context menu, the bar that Visual Studio hands its add-ins.</summary>
		const string _contextMenu			= "Code Window";
		static DTE2 _application			= new DTE2();
		static CommandBarPopup _openPopup	= null;
		static Control _uiThread			= new Control();

		/// <summary>
		/// Creates the add-in that CodeOrganizer.AddIn names, as Visual Studio does, and runs the
		/// message loop for its match window while standard input is read on another thread.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			string path					= Path.GetFullPath(args[0]);
			string folder				= AppDomain.CurrentDomain.BaseDirectory;
			XmlDocument addInFile		= new XmlDocument();
			addInFile.Load(Path.Combine(folder, "CodeOrganizer.AddIn"));
			Assembly assembly			= Assembly.LoadFrom(Path.Combine(folder, addInFile.GetElementsByTagName("Assembly")[0].InnerText));
			AddIn addIn					= new AddIn();
			addIn.ProgID				= addInFile.GetElementsByTagName("FullClassName")[0].InnerText;
			addIn.Object				= assembly.CreateInstance(addIn.ProgID);
			IDTExtensibility2 extension	= (IDTExtensibility2) addIn.Object;
			Array custom				= new object[0];
			_application.ActiveDocument	= new Document(path, File.ReadAllText(path));
			extension.OnConnection(_application, ext_ConnectMode.ext_cm_AfterStartup, addIn, ref custom);
			extension.OnStartupComplete(ref custom);

			// Creating the handle here ties Invoke to this thread, where the message loop runs.
			IntPtr handle				= _uiThread.Handle;
			Thread reader				= new Thread(new ThreadStart(ReadInput));
			reader.IsBackground			= true;
			reader.Start();
			Application.Run();

			extension.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
			TextDocument doc			= (TextDocument) _application.ActiveDocument.Object("TextDocument");
			File.WriteAllText(path, doc.StartPoint.CreateEditPoint().GetText(doc.EndPoint));
		}

		/// <summary>Hands each line to the UI thread, where the add-in and its window live.</summary>
		static void ReadInput()
		{
			string line;
			while((line = Console.ReadLine()) != null)
			{
				string current = line;
				_uiThread.Invoke((MethodInvoker) delegate { Run(current); });
			}
			_uiThread.Invoke(new MethodInvoker(Application.ExitThread));
		}

		static void Run(string line)
		{
			if(line.StartsWith(">"))
			{
				Click(line.Substring(1));
			}
			else if(line.StartsWith("!"))
			{
				try
				{
					_application.ExecuteCommand(line.Substring(1), "");
					Console.WriteLine("handled");
				}
				catch(Exception e)
				{
					Console.WriteLine("not handled: " + e.Message);
				}
			}
			else
			{
				_application.TypeKeys(line);
			}
			VirtualPoint caret = ((TextDocument) _application.ActiveDocument.Object("TextDocument")).Selection.ActivePoint;
			Console.WriteLine("caret {0},{1}: {2}", caret.Line, caret.VirtualDisplayColumn, caret.CreateEditPoint().GetLines(caret.Line, caret.Line + 1));
		}

		/// <summary>Runs a context-menu entry, or an entry of the popup that is open.</summary>
		static void Click(string caption)
		{
			CommandBarControl control = Find(((CommandBars) _application.CommandBars)[_contextMenu].Controls, caption);
			if(control == null && _openPopup != null)
			{
				control = Find(_openPopup.Controls, caption);
			}
			if(control == null)
			{
				Console.WriteLine("no entry " + caption);
				return;
			}
			control.Execute();
			_openPopup = control as CommandBarPopup;
			if(_openPopup != null)
			{
				foreach(CommandBarControl item in _openPopup.Controls)
				{
					Console.WriteLine("  " + item.Caption);
				}
			}
		}

		static CommandBarControl Find(CommandBarControls controls, string caption)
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
	}
}
