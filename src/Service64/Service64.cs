using System;
using System.Threading;
using System.IO;
using System.Reflection;
using LogFileTool;
using IniFileControlTool;
	
namespace GenericServiceNamespace
{	
	class GenericServiceMain : System.ServiceProcess.ServiceBase
	{
		public static bool bKeepRunning = true;
		public static bool bIsRunning   = false;  // Is service loop currently running?
		
		const string Copyright  = "Copyright Galroren ";
		const float  fMinimumVersion = 3.5f;
		public static string  ApplicationPath;
		
		private static Thread tMainExecution;
		public GenericServiceMain()
		{
			this.ServiceName = "Service64";
			this.CanStop = true;
			this.CanShutdown = true;
			this.CanPauseAndContinue = false;

			// Initialize the main execution worker thread
			ThreadStart start = new ThreadStart(GenericServiceMain.MainExecution);
			// The worker starts in the constructor, before OnStart is called, so processing begins
			// as soon as the service object exists.
			tMainExecution = new Thread(start);
			tMainExecution.Start();
		}

		protected override void OnStart(string[] args)
		{
			bKeepRunning = true;
			base.OnStart(args);
		}

		protected override void OnStop()
		{
			int iCoeff = 0;
			bKeepRunning = false;
			base.OnStop();
			// Waits for MainExecution to clear bIsRunning. With 250 ms sleeps, 240 passes make 60
			// seconds; each time that is reached, another minute is requested so the stop does not
			// time out.
			while(bIsRunning)
			{
				// Allow thread to completely close
				Thread.Sleep(250); 
				iCoeff++;
				// If processing Stop request takes too long, ask SCM for some more time
				if(iCoeff >= 240)  // 60 secs
				{
					// Request more time
					RequestAdditionalTime(1000*60);
					iCoeff = 0;
				}
			}
		}

		protected override void OnShutdown()
		{
			bKeepRunning = false;
			base.OnShutdown();
			// Shutdown waits the same way but never asks for more time.
			while(bIsRunning)
			{
				// Allow thread to completely close
				Thread.Sleep(250);
			}
		}

		static void MainExecution()
		{
			System.DateTime dCurrentDateTime = System.DateTime.Today;
			GenericServiceProcessing Worker = new GenericServiceProcessing();

			// Set before any setup, so a stop arriving now still waits for the loop to finish.
			bIsRunning = true;       // Used by OnStop() and OnShutdown()
			
			string strServicePath = Assembly.GetExecutingAssembly().Location;
			ApplicationPath = Path.GetDirectoryName(strServicePath);
			// The Log folder, the cleanup pass and the relative ShellToApplication name all depend
			// on this directory.
			Directory.SetCurrentDirectory(ApplicationPath);  // Set current directory to read external files
			
			string AssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			string strServiceName = Path.GetFileNameWithoutExtension(strServicePath);
			string strINIPath = Path.GetDirectoryName(ApplicationPath) + "\\" + strServiceName + ".ini";

			// Open log file
			LogFile.lFile = new LogFile(strServiceName, LogNameType.PathAndAppendDateStampeWithLogExt);
			LogFile.lFile.Log("Copyright Galroren 2013");
			LogFile.lFile.Log("Version " + AssemblyVersion);
			LogFile.lFile.Log("");

			while(bKeepRunning) 
			{
				// Service main processing loop
				Worker.MainLoop();
				// bKeepRunning is checked once per pass, so a stop waits up to one second plus one
				// MainLoop run.
				Thread.Sleep(1000);  // Sleep 1 second
				
				// Start a new log file when the date changes.
				System.DateTime dDate = System.DateTime.Today;
				// Today changes at midnight. The old file is closed before the new dated file
				// opens, and license status is logged at the top of it.
				if(dDate != dCurrentDateTime)
				{
					LogFile.lFile.Close();
					LogFile.lFile = new LogFile(strServiceName, LogNameType.PathAndAppendDateStampeWithLogExt);
					dCurrentDateTime = dDate;
					LogFile.lFile.Log("Copyright Galroren 2013");
					LogFile.lFile.Log("Version " + AssemblyVersion);
					LogFile.lFile.Log("");
					LogFile.lFile.Log("");
					
					Worker.CheckLicense();
					
					LogFile.lFile.Log("");
				}
			}
			LogFile.lFile.Log("Shutdown received");
			bIsRunning = false;
		}

		static void Main(string[] args)
		{
			// Check to see if the service is running in interactive mode vs started by the system.
			
			if(Environment.UserInteractive)
			{
                // In interactive mode nothing clears bKeepRunning, so this call never returns.
                MainExecution();
			}
			else
			{
				bKeepRunning = true;
                System.ServiceProcess.ServiceBase.Run(new GenericServiceMain());
			}
		}
	}
}
