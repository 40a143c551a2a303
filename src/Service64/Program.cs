using System.Security.Principal;
using System.Configuration.Install;
using LogFileTool;
using IniFileControlTool;
		
namespace GenericServiceNamespace
{
	/// <summary>
	/// Registers the service under LocalSystem with automatic start. RunInstaller lets installer
	/// tools find this class in the assembly.
	/// </summary>
	[System.ComponentModel.RunInstaller(true)]
	public class GenericServiceInstaller: Installer
	{
		public GenericServiceInstaller()
		{
			// Instantiate installers for process and services.

			var spInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			var siInstaller = new System.ServiceProcess.ServiceInstaller();

			// The service runs under the system account.
			spInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;

			// The service is started automatically.
			siInstaller.DisplayName = "Service64";
			siInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			siInstaller.Description = "Galroren Service Builder";
			// Must equal the ServiceName set in GenericServiceMain's constructor, or the running
			// service will not match this registration.
			siInstaller.ServiceName = "Service64";    // Must match service in main() .

			// Add installers to collection. Order is not important.
			Installers.Add(spInstaller);
			Installers.Add(siInstaller);
		}
	}
}
