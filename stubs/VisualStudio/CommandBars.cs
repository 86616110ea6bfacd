// Stand-in for Visual Studio's Microsoft.VisualStudio.CommandBars assembly: only what the add-in and
// its host call. Execute does what a click on the control does.
namespace Microsoft.VisualStudio.CommandBars
{
	using System;
	using System.Collections;

	public enum MsoControlType
	{
		msoControlButton	= 1,
		msoControlPopup		= 10
	}

	public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

	/// <summary>The host's command bars by name; a bar is there as soon as it is asked for.</summary>
	public class CommandBars
	{
		Hashtable _bars = new Hashtable();

		public CommandBar this[object Index]
		{
			get
			{
				if(!_bars.ContainsKey(Index))
				{
					_bars[Index] = new CommandBar();
				}
				return (CommandBar) _bars[Index];
			}
		}
	}

	public class CommandBar
	{
		public CommandBarControls Controls = new CommandBarControls();
	}

	public class CommandBarControls : IEnumerable
	{
		internal ArrayList Items = new ArrayList();

		public int Count
		{
			get { return Items.Count; }
		}

		/// <summary>Counts from 1.</summary>
		public CommandBarControl this[object Index]
		{
			get { return (CommandBarControl) Items[(int) Index - 1]; }
		}

		public CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary)
		{
			CommandBarControl control;
			if((MsoControlType) Type == MsoControlType.msoControlPopup)
			{
				control = new CommandBarPopup();
			}
			else
			{
				control = new CommandBarButton();
			}
			control.Parameter	= Parameter as string;
			control.Parent		= this;
			Items.Add(control);
			return control;
		}

		public IEnumerator GetEnumerator()
		{
			return Items.GetEnumerator();
		}
	}

	public class CommandBarControl
	{
		public string Caption;
		public string Parameter;
		internal CommandBarControls Parent;
		internal EnvDTE.CommandBarEvents Events;

		public void Delete(object Temporary)
		{
			Parent.Items.Remove(this);
		}

		/// <summary>Raises the Click of the events object that Events.get_CommandBarEvents handed out.</summary>
		public virtual void Execute()
		{
			if(Events != null)
			{
				Events.Raise(this);
			}
		}
	}

	public class CommandBarButton : CommandBarControl
	{
		public event _CommandBarButtonEvents_ClickEventHandler Click;

		public override void Execute()
		{
			bool cancelDefault = false;
			if(Click != null)
			{
				Click(this, ref cancelDefault);
			}
		}
	}

	/// <summary>A submenu; its Execute is its opening.</summary>
	public class CommandBarPopup : CommandBarControl
	{
		public CommandBarControls Controls = new CommandBarControls();
	}
}
