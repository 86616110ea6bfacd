// Stand-in for Visual Studio's Extensibility assembly: only what the add-in and its host call.
namespace Extensibility
{
	using System;

	public enum ext_ConnectMode
	{
		ext_cm_AfterStartup
	}

	public enum ext_DisconnectMode
	{
		ext_dm_HostShutdown
	}

	/// <summary>What the host calls on an add-in that it has created from its .AddIn file.</summary>
	public interface IDTExtensibility2
	{
		void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
		void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
		void OnStartupComplete(ref Array custom);
	}
}
