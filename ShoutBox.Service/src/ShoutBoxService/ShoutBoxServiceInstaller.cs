using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ShoutBoxService
{
	/// <summary>
	/// RunInstaller lets ManagedInstallerClass.InstallHelper, as called for "/i" and "/u", find
	/// this installer.
	/// </summary>
	[RunInstaller(true)]
	public class ShoutBoxServiceInstaller : Installer
	{
		private ServiceInstaller serviceInstaller;
		private ServiceProcessInstaller serviceProcessInstaller;

		public ShoutBoxServiceInstaller()
		{
			// Instantiate installers for process and services.
			this.serviceInstaller = new ServiceInstaller();
			this.serviceProcessInstaller = new ServiceProcessInstaller();

			// The services run under the system account.
			this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;

			// The services are started automatically.
			this.serviceInstaller.StartType = ServiceStartMode.Automatic;

			// The name of the service as it appears in the Services 
			// dialog box in the Computer Management.
			this.serviceInstaller.ServiceName = "Shoutbox Service";
			// This text is shown as the service description in the Services console.
			this.serviceInstaller.Description = "Push-to-Talk communication within home networks";

			// Add installers to collection. Order is not important.
			Installers.Add(this.serviceInstaller);
			Installers.Add(this.serviceProcessInstaller);
		}
	}
}
