namespace Updater.Properties
{
	/// <summary>
	/// Read by CurrentDomain_AssemblyResolve when an assembly whose name contains Hardcodet fails
	/// to load.
	/// </summary>
	internal static class Resources
	{
		// Empty: the Hardcodet tray library is not shipped and nothing references it, so CurrentDomain_AssemblyResolve never asks for it.
		internal static byte[] Hardcodet_Wpf_TaskbarNotification => null;
	}
}
