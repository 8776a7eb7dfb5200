/*
 * Windows service that installs itself or runs the ShoutBox end point. Main installs on /i,
 * uninstalls on /u, and otherwise runs the service. OnStart hands setup to a worker thread. That
 * thread creates the audio adapter, end point and discovery server, starts network services, and
 * opens a named-pipe WCF host for the controller. Power events stop or restart network services,
 * and session changes rename the end point after the logged-on user. OnPowerEvent, OnSessionChange
 * and ShutDown all use fields that the worker assigns, so they rely on it having finished.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.Threading;

using log4net;

using NProtocol.ShoutBoxDiscoveryProtocol;

using ShoutBox.Core;
using System.Management;

// log4net reads its configuration from the service's own config file.
[assembly: log4net.Config.XmlConfigurator(Watch = false)]

namespace ShoutBox.Service
{
	public class ShoutBoxService : ServiceBase
	{
		#region Private member variables

		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private IPlatformAdapterAudioOut platformAdapter;
		private ShoutBoxDiscoveryServer shoutBoxDiscoveryServer;
		private ShoutBoxEndPoint shoutBoxEndPoint;
		private ShoutBoxEndPointController shoutBoxEndPointController;
		private ServiceHost controllerHost;

		#endregion // Private member variables

		#region Constructors, dectructors, and public member functions

		public ShoutBoxService()
		{
			this.CanHandlePowerEvent = true;
			this.CanHandleSessionChangeEvent = true;
			this.CanShutdown = true;
		}

		#endregion // Constructors, dectructors, and public member functions

		#region Public static functions

		public static void Main(String[] args)
		{
			try
			{
				// String.Concat joins the arguments with no separator, so only a lone "/i"
				// matches; arguments such as {"/i", "x"} become "/ix" and the service runs
				// instead.
				if (String.Concat(args).Equals("/i"))
				{
					ManagedInstallerClass.InstallHelper(new String[] { Assembly.GetExecutingAssembly().Location });
				}
				else if (String.Concat(args).Equals("/u"))
				{
					// A leading "/u" makes the installer helper uninstall the assembly's service
					// installers instead of installing them.
					ManagedInstallerClass.InstallHelper(new String[] { "/u", Assembly.GetExecutingAssembly().Location });
				}
				else
				{
					ServiceBase.Run(new ShoutBoxService());
				}
			}
			catch (Exception e)
			{
				// An install failure or a Run failure is only logged, and the process then ends.
				log.Fatal(e.Message, e);
			}
		}

		#endregion // Public static functions

		#region Protected member functions

		protected override void OnStart(String[] args)
		{
			base.OnStart(args);

			// OnStart returns quickly while setup goes on here; a foreground thread keeps the
			// process alive until setup completes.
			Thread onStartWorkerThread = new Thread(OnStartWorker);
			onStartWorkerThread.Name = "ShoutBoxServiceWorkerThread";
			onStartWorkerThread.IsBackground = false;
			onStartWorkerThread.Start();
		}

		protected override Boolean OnPowerEvent(PowerBroadcastStatus powerStatus)
		{
			log.Info("OnPowerEvent: " + powerStatus.ToString());
			if (powerStatus == PowerBroadcastStatus.Suspend)
			{
				// Network services stop on suspend and start again on resume. A wake without user
				// activity brings only ResumeAutomatic, and a second start does nothing.
				this.shoutBoxEndPoint.StopNetworkServices();
			}
			else if (powerStatus == PowerBroadcastStatus.ResumeSuspend || powerStatus == PowerBroadcastStatus.ResumeAutomatic)
			{
				this.shoutBoxEndPoint.StartNetworkServices();
			}
			return base.OnPowerEvent(powerStatus);
		}

		protected override void OnSessionChange(SessionChangeDescription changeDescription)
		{
			log.Info("OnSessionChange - Reason: " + changeDescription.Reason);
			base.OnSessionChange(changeDescription);

			// Retrieve the user name using WMI.
			ManagementClass win32_computerSystem = new ManagementClass("Win32_ComputerSystem");
			// Each Win32_ComputerSystem instance overwrites Name, so the last instance decides.
			// The order of preference is the logged-on user name, then the computer name, then
			// "ShoutBox".
			foreach (ManagementObject win32_computerSystem_instance in win32_computerSystem.GetInstances())
			{
				if ((win32_computerSystem_instance.Properties["UserName"] != null) &&
					(win32_computerSystem_instance.Properties["UserName"].Value != null))
				{
					this.shoutBoxEndPoint.Name = win32_computerSystem_instance.Properties["UserName"].Value.ToString();

					// Strip of the domain name, if part of the user name string.
					if (this.shoutBoxEndPoint.Name.Contains("\\"))
					{
						Int32 index = this.shoutBoxEndPoint.Name.IndexOf("\\");
						this.shoutBoxEndPoint.Name = this.shoutBoxEndPoint.Name.Substring(index + 1);
					}
				}
				else if ((win32_computerSystem_instance.Properties["Name"] != null)
					 && (win32_computerSystem_instance.Properties["Name"].Value != null))
				{
					this.shoutBoxEndPoint.Name = win32_computerSystem_instance.Properties["Name"].Value.ToString();
				}
				else
				{
					this.shoutBoxEndPoint.Name = "ShoutBox";
				}
			}
		}

		protected override void OnStop()
		{
			log.Info("OnStop");
			base.OnStop();
			this.ShutDown();
		}

		protected override void OnShutdown()
		{
			log.Info("OnShutDown");
			base.OnShutdown();
			this.ShutDown();
		}

		#endregion // Protected member functions

		#region Private member functions

		/// <summary>
		/// Audio and network parts are released first. The controller then sends OnShutDown to each
		/// client and drops it while the host is still open, and the host is closed last.
		/// </summary>
		private void ShutDown()
		{
			this.platformAdapter.Dispose();
			this.shoutBoxEndPoint.Dispose();
			this.shoutBoxDiscoveryServer.Dispose();
			this.shoutBoxEndPointController.ShutDown();
			this.controllerHost.Close();
		}

		private void OnStartWorker()
		{
			log.Debug("OnStart worker thread started.");

			Properties.Settings settings = Properties.Settings.Default;
			// Parsed once so the end point and the discovery server share the same group address.
			IPAddress multicastGroup = IPAddress.Parse(settings.ShoutBoxDiscoveryMulticastGroup);

			this.platformAdapter = new WindowsWaveOutPlatformAdapter();
			this.shoutBoxEndPoint = new ShoutBoxEndPoint(
				settings.RtpPort,
				settings.RtcpPort,
				settings.ShoutBoxDiscoveryPort,
				multicastGroup,
				settings.ShoutBoxDiscoveryInterval,
				this.platformAdapter);

			// Start up shoutbox discovery server.
			this.shoutBoxDiscoveryServer = new ShoutBoxDiscoveryServer(
				this.shoutBoxEndPoint.ShoutBoxId,
				multicastGroup,
				settings.ShoutBoxDiscoveryPort,
				settings.RtpPort,
				settings.RtcpPort);

			// Network services start only after the discovery server has been built from the end
			// point's ShoutBoxId.
			this.shoutBoxEndPoint.StartNetworkServices();

			// Start up endpoint controller for GUI to attach to.
			this.shoutBoxEndPointController = new ShoutBoxEndPointController(this.shoutBoxEndPoint);

			// If the Windows service stays running during a reboot, the GUI application
			// cannot start as ServiceHost class cannot open the named pipe if already in use
			// by the service.
			this.controllerHost = new ServiceHost(this.shoutBoxEndPointController, new Uri("net.pipe://localhost"));
			Binding binding = new NetNamedPipeBinding();
			// Default receive time out is only 10 minutes, so set to maximum.
			binding.ReceiveTimeout = TimeSpan.MaxValue;
			this.controllerHost.AddServiceEndpoint(typeof(IShoutBoxEndPointController), binding, "ShoutBoxEndPointController");
			this.controllerHost.Open();

			log.Debug("OnStart worker thread ended.");
		}

		#endregion // Private member functions

	}
}
