/*
 * Runs one tick of the service's scheduled work each time MainLoop is called; MainExecution calls
 * it about once a second. Each tick reloads the INI settings when the file's write time changes,
 * then uses static timestamps to run the license report and log cleanup once a day and the client
 * launch every configured number of minutes. Configuration errors end the process, and the
 * notification settings feed the e-mail path used when the launch counter reaches its cap.
 * Everything writes through the shared LogFile.lFile, so MainExecution must open the log and set
 * ApplicationPath before the first MainLoop call.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net.Mail;
using System.Net;
using LogFileTool;
using IniFileControlTool;

namespace GenericServiceNamespace
{
	class GenericServiceProcessing
	{
		const string Copyright  = "Copyright Galroren ";
		/////
		//
		// Private Variables
		//

		// Times are used to detect configuration file target date and time changes
		private static DateTime iLastConfigurationRead = new DateTime(2012,01,01,00,00,00);
		/// <summary>
		/// The 2012 starting values are older than any real run time, so the first MainLoop call
		/// runs every scheduled step right away.
		/// </summary>
		private static DateTime iLastProcessingTime    = new DateTime(2012,01,01,00,00,00);
		private static DateTime iLastLicenseCheck      = new DateTime(2012,01,01,00,00,00);
		private static DateTime iLastLogFileCleanup    = new DateTime(2012,01,01,00,00,00);
		
		private string  Command2Execute           = "";
		private string  Command2ExecuteArgs       = "";
		private string  WorkingDirectory          = "";
		private string  ShellToApplication        = "ClientApplication.exe";
		/// <summary>
		/// Counts launches only in memory, so it starts again at zero when this object is created
		/// again.
		/// </summary>
		private long    NumberOfProcesses;
		private long    TrialVersionMax           = 50;
		
		private int     DaysOfLogFilesToKeep      = 3;
		
		/// <summary>
		/// Stays 0 until the first configuration read, which MainLoop always does before its
		/// interval check.
		/// </summary>
		private int     ProcessingIntervalInMinutes;

		
		// NOTIFICATION
		const int    MaxRecipients = 100;
		private int     NotificationRecipientCount      = 0;
		private bool    NotificationEMailUseSSL;
		private int     NotificationEMailServerPort;
		private string  NotificationEMailServer;
		private string  NotificationEMailAccount;
		private string  NotificationEMailPassword;
		private string  NotificationFromAddress;
		
		/// <summary>
		/// Only the first NotificationRecipientCount slots hold addresses; ReadNotificationSettings
		/// packs them from index 0.
		/// </summary>
		private string[] NotificationRecipientList = new String[MaxRecipients]; 
		
		
		// Constructors...
		public GenericServiceProcessing() // Constructor
		{
		}
		
		private void ProcessingRoutine()
		{
		   // Once the counter reaches 50, each later interval sends the notice to every recipient
		   // instead of starting a process.
		   if(NumberOfProcesses < TrialVersionMax)
		   {
				LogFile.lFile.Log("Processing....");
				Process ClientProcess = new Process();
				ClientProcess.StartInfo.UseShellExecute = false;
				ClientProcess.StartInfo.FileName = ShellToApplication;
				ClientProcess.StartInfo.Arguments = "";
				// Start does not wait for the child to exit, so launches that are still running
				// can overlap.
				ClientProcess.Start();			
				LogFile.lFile.Log("Starting instance of application: "+ ShellToApplication);
				
				NumberOfProcesses++;
			}
			else
			{
				LogFile.lFile.Log("Trial version detected. Please purchase Service64 license at www.vendor.example.");
				NotificationHandler("Service64", "Trial version detected. Please purchase Service64 license at www.vendor.example.");
			}			
		}

		public void CheckLicense()
		{
			LogFile.lFile.Log("Trial version: " + NumberOfProcesses + " of " + TrialVersionMax + " instances started.");
		}
		
		/// <summary>
		/// The watcher is only held in a local variable, and its Created events go to
		/// DirectoryChanged, which just logs the path and change type.
		/// </summary>
		public void CreateFileWatcher(string sPath, string sFilter)
		{
			// Create a new FileSystemWatcher and set its properties.
			FileSystemWatcher watcher = new FileSystemWatcher();
			watcher.Path = sPath;
		   
			// Watch for changes in LastAccess and LastWrite times, and 
			// the renaming of files or directories.
			watcher.NotifyFilter = NotifyFilters.LastAccess 
				| NotifyFilters.LastWrite | NotifyFilters.FileName 
				| NotifyFilters.DirectoryName;
		   
			// Only watch for file creation events, or sFilter in general
			watcher.Filter = sFilter;
		   
			// Add event handler for creation of a file.
			watcher.Created += new FileSystemEventHandler(DirectoryChanged);
			
			// Begin watching.
			watcher.EnableRaisingEvents = true;
		}
		
		private static void DirectoryChanged(object source, FileSystemEventArgs e)
		{
			LogFile.lFile.Log("File: " +  e.FullPath + " " + e.ChangeType);
		}
		
		private int ExecuteCommandLine(string sCommandLine, string sArgs, string sWorkingDirectory)
		{
			// Drops the first three characters and the last one before taking the extension; for
			// example, "\"C:\\jobs\\run.bat\"" (17 characters) gives "\\JOBS\\RUN.BAT" and the
			// extension ".BAT".
			string sCmd = sCommandLine.Substring(3,sCommandLine.Length-4).ToUpper();
			string sExt = Path.GetExtension(sCmd);
			
			ProcessStartInfo psi = new ProcessStartInfo(sCommandLine);
			// Batch and command scripts run through the shell with nothing redirected; any other
			// program runs directly so its output can be captured.
			if( sExt == ".CMD"    ||
				sExt == ".BAT"      )
			{
				psi.UseShellExecute = true;
				psi.RedirectStandardOutput = false;
				psi.RedirectStandardError = false;
			}
			else
			{
				psi.UseShellExecute = false;
				psi.RedirectStandardOutput = true;
				psi.RedirectStandardError = true;			
			}
			
			psi.Arguments = sArgs;
			psi.CreateNoWindow = true;
			psi.WorkingDirectory = sWorkingDirectory;
			
			Process process = new Process();
			process.StartInfo = psi;
			process.Start();
			process.WaitForExit();
			
			// Only the non-shell branch redirected standard output, so only that branch can read
			// it; the text goes into the log.
			if( sExt != ".CMD"    &&
				sExt != ".BAT"      )
			{			
				string sOut = process.StandardOutput.ReadToEnd();
				LogFile.lFile.Log("\n\n" + sOut + "\n");
			}
			
			return process.ExitCode;
		}
		
		private void LogFileCleanup()
		{
			// This matches the Log folder that LogFile builds, because MainExecution sets the
			// current directory to ApplicationPath.
			string LogPath = Path.Combine(Directory.GetCurrentDirectory(), "Log");
			string[] LogFileList = Directory.GetFiles(LogPath);
			
			// Get the current date.
			DateTime currentDate = System.DateTime.Now;
			
			for (int i = 0; i < LogFileList.Length; i++)
			{ 
				string file = LogFileList[i];
				
				// Get the creation time of the log file.
				DateTime creationTime = File.GetCreationTime(file);
				
				TimeSpan days = currentDate.Subtract(creationTime);
				
				// Fractional ages count, so with the default of 3 a file 3.5 days old is deleted;
				// a file that fails to delete is logged and the loop goes on.
				if(days.TotalDays > DaysOfLogFilesToKeep)
				{
					try
					{
						File.Delete(file);
					}
					catch(Exception e)
					{
						string sMsg = "ERROR: Unable to delete log file: \n\t" + e.Message + "\n\n"  + file ;
						LogFile.lFile.Log(sMsg);
					}
				}
			}			
		}
		
		///////////////////////////////////////////////////////////////////////////////
		//
		// GenericProcessing.MainLoop() is the main processing routine called by the
		//  daemon/thread process
		//
		///////////////////////////////////////////////////////////////////////////////
		public void MainLoop()
		{
			// The file name is fixed, whatever the executable is called.
			string strINIPath         = Path.Combine(GenericServiceMain.ApplicationPath, "Service64.ini");
			
			/////
			//
			// Re-read configuration file?
			//
			DateTime TempTime = File.GetLastWriteTime(strINIPath);
			// For a missing file the write time returns the fixed placeholder date, not an
			// exception, which still differs from the stored time, so the read runs and reports
			// the missing file.
			if(TempTime != iLastConfigurationRead)
			{
				LogFile.lFile.Log("");
				LogFile.lFile.Log("Re-reading configuration file --- ");
				
				int iErrorCode = ReadConfigurationFile(strINIPath);
				
				if(iErrorCode != 0) // Error in reading configuration file.
				{
					// Any configuration error ends the whole process with exit code 1.
					Environment.Exit(1);
				}
				// Stored only after a good read, so a file that failed is never marked as read.
				iLastConfigurationRead = TempTime;
			}
			
			
			/////
			//
			// Check license?
			//
			DateTime iTempTime    = System.DateTime.Now;
			TimeSpan tsTimeDifLic = iTempTime.Subtract(iLastLicenseCheck);
			// Strictly more than 1440 minutes must pass, so the report runs about once a day,
			// measured from the last check.
			if(tsTimeDifLic.TotalMinutes > 24 * 60) // One day
			{
				CheckLicense();
				iLastLicenseCheck = iTempTime;
			}
			
			
			/////
			//
			// Log file cleanup?
			//
			iTempTime    = System.DateTime.Now;
			TimeSpan tsTimeDifCleanup = iTempTime.Subtract(iLastLogFileCleanup);
			if(tsTimeDifCleanup.TotalMinutes > 24 * 60) // One day
			{
				LogFileCleanup();
				iLastLogFileCleanup = iTempTime;
			}
			
			
			/////
			//
			// Time to run the processing routine?
			//
			iTempTime = System.DateTime.Now;
			TimeSpan tsTimeDif = iTempTime.Subtract(iLastProcessingTime);
			// The gap must exceed the interval, and the loop sleeps a second between ticks; with 3
			// minutes, runs come a little over 3 minutes apart.
			if(tsTimeDif.TotalMinutes > ProcessingIntervalInMinutes)
			{
				ProcessingRoutine();
				iLastProcessingTime = iTempTime;
			}
		}
		
		private void NotificationHandler(string sSubject, string sMessage)
		{
			// Each recipient gets a separate message, and SendMessage logs any failure, so one bad
			// address does not stop the rest.
			for(int i=0; i < NotificationRecipientCount; i++)
			{
				SendMessage(NotificationRecipientList[i], sSubject, sMessage);
			}
		}

		/// <summary>
		/// Returns 0 on success or 1 on the first missing or invalid entry; general settings are
		/// read before notification settings.
		/// </summary>
		private int ReadConfigurationFile(string iniFileName)
		{
			int iRetVal = 0;

			if(File.Exists(iniFileName) == false)
			{
				LogFile.lFile.Log("ERROR: Configuration file not found!\n\t" + iniFileName);
				return 1;
			}
			
			IniFileControl ini = new IniFileControl(iniFileName);
			
			iRetVal = ReadGeneralSettings(ini, iniFileName);
			if(iRetVal != 0)
			{
				return iRetVal;
			}
			
			iRetVal = ReadNotificationSettings(ini, iniFileName);
			if(iRetVal != 0)
			{
				return iRetVal;
			}

			return iRetVal;
		}

		private int ReadGeneralSettings(IniFileControl ini, string iniFileName)
		{
			// Read ProcessingIntervalInMinutes
			string strTemp = ini.IniReadValue("General", "ProcessingIntervalInMinutes", "3");
			// A missing key gives the default "3"; text that does not parse (TryParse sets 0) is
			// replaced by 60.
			bool bIntervalParsed = Int32.TryParse(strTemp, out ProcessingIntervalInMinutes);
			if(!bIntervalParsed)
				ProcessingIntervalInMinutes = 60;
			
			strTemp = ini.IniReadValue("General", "DaysOfLogFilesToKeep", "3");
			bool bDaysParsed = Int32.TryParse(strTemp, out DaysOfLogFilesToKeep);
			if(!bDaysParsed)
				DaysOfLogFilesToKeep = 3;
			
			return 0;
		}
		
		/// <summary>
		/// Every notification entry is required: an empty value logs the key name and returns 1,
		/// and the fields already set stay as they are.
		/// </summary>
		private int ReadNotificationSettings(IniFileControl ini, string iniFileName)
		{
			// Read EMailServer
			string strTemp = ini.IniReadValue("Notification Parameters", "EMailServer", "");
				
			if(strTemp == "")
			{
				LogFile.lFile.Log("ERROR: No EMailServer entry found in:\n\t" + iniFileName);
				return 1;
			}
			NotificationEMailServer = strTemp;

			// Read EMailServerPort
			strTemp = ini.IniReadValue("Notification Parameters", "EMailServerPort", "");           
			if(strTemp == "")
			{
				LogFile.lFile.Log("ERROR: No EMailServerPort entry found in:\n\t" + iniFileName);
				return 1;
			}
			bool bRet = Int32.TryParse(strTemp, out NotificationEMailServerPort);
			if(!bRet)
			{
				LogFile.lFile.Log("ERROR: EMailServerPort MUST be numeric");
				return 1;
			}

			// Read EMailAccount
			strTemp = ini.IniReadValue("Notification Parameters", "EMailAccount", "");                
			if(strTemp == "")
			{
				LogFile.lFile.Log("ERROR: No EMailAccount entry found in:\n\t" + iniFileName);
				return 1;
			}
			NotificationEMailAccount = strTemp;

			// Read EMailPassword
			strTemp = ini.IniReadValue("Notification Parameters", "EMailPassword", "");                
			if(strTemp == "")
			{
				LogFile.lFile.Log("ERROR: No EMailPassword entry found in:\n\t" + iniFileName);
				return 1;
			}
			NotificationEMailPassword = strTemp;

			// Read UseSSL
			strTemp = ini.IniReadValue("Notification Parameters", "UseSSL", "");                
			if(strTemp == "")
			{
				LogFile.lFile.Log("ERROR: No UseSSL entry found in:\n\t" + iniFileName);
				return 1;
			}
			// Only the first character counts, so "Yes", "y" and "YES" turn SSL on and any other
			// value turns it off.
			if( String.Equals(strTemp.Substring(0,1), "Y", StringComparison.CurrentCultureIgnoreCase) )
			{
				NotificationEMailUseSSL = true;
			}
			else
			{
				NotificationEMailUseSSL = false;
			}
			
			// Read FromAddress
			strTemp = ini.IniReadValue("Notification Parameters", "FromAddress", "");               
			if(strTemp == "")
			{
				LogFile.lFile.Log("ERROR: No FromAddress entry found in:\n\t" + iniFileName);
				return 1;
			}
			NotificationFromAddress = strTemp;

			// Read Recipients
			NotificationRecipientCount = 0;
			// Reads Recipient0 through Recipient99 and skips empty keys; for example, with only
			// Recipient0 and Recipient5 set, they fill slots 0 and 1 and the count is 2.
			for(int i=0; i < MaxRecipients; ++i)
			{
				strTemp = ini.IniReadValue("Notification Recipients", "Recipient" + i.ToString(), "");                
				if(strTemp == "")
					continue;
				NotificationRecipientList[NotificationRecipientCount++] = strTemp;
			}
			if(NotificationRecipientCount == 0)
			{
				LogFile.lFile.Log("ERROR: No Recipients specified in:\n\t" + iniFileName);
				return 1;
			}

			return 0;
		}
		
		private void SendMessage(string sRecipient, string sSubject, string sMessage)
		{
			try
			{
				MailMessage mail = new MailMessage();
				// A new client is built for each message from the current settings, so a
				// configuration reload applies to the next send.
				SmtpClient SmtpServer = new SmtpClient(NotificationEMailServer);
				
				mail.From    = new MailAddress(NotificationFromAddress);
				mail.To.Add(sRecipient);
				mail.Subject = sSubject;
				mail.Body    = sMessage;
				SmtpServer.Port = NotificationEMailServerPort;
				SmtpServer.Credentials = new System.Net.NetworkCredential(NotificationEMailAccount, 
																			NotificationEMailPassword);
				SmtpServer.EnableSsl = NotificationEMailUseSSL;
				SmtpServer.Send(mail);
			}
			catch(Exception e)
			{
				LogFile.lFile.Log("ERROR: Unable to send e-mail: \n\t" + e.ToString());
			}
		}
	}
}
