using System;
using System.IO;

public enum LogNameType
{
	ExactName,					// e.g. out.log
	AppendLogExt,				// e.g. out becomes out.log
	AppendDateTimeStampWithLogExt, // e.g. out becomes out 20120419_154335.log
	AppendDateStampeWithLogExt,  // e.g. out becomes out 20120419.log
	PathAndExactName,				// e.g. c:\log\out.log
	PathAndAppendLogExt,				// e.g. out becomes c:\log\out.log
	PathAndAppendDateTimeStampWithLogExt, // e.g. out becomes c:\log\out 20120419_154335.log
	PathAndAppendDateStampeWithLogExt  // e.g. out becomes c:\log\out 20120419.log
}

namespace LogFileTool
{
	/// <summary>
	/// lFile is the shared instance the whole service logs through. It must be assigned before any
	/// Log call, because callers use it without a null check.
	/// </summary>
	public class LogFile
	{
		public static LogFile lFile = null;
		
		///////////////////////////
		//
		// P R I V A T E  V A R I A B L E S
		//
		///////////////////////////

		private FileStream filStream = null;
		private BufferedStream bufStream = null;
		private StreamWriter sWriter = null;
		
		private bool LogFileOpen = false;
		////////////// 
		//
		// MAIN ENTRYPOINT
		//
		//////////////
		public LogFile(string appName, LogNameType fType) // Constructor
		{
			DateTime currentTime = DateTime.Now;
			string logFileName = "";
			// This path is relative to the current directory at construction time, which
			// MainExecution sets first. Only the Path* cases create this Log folder. The other
			// cases write into the current directory itself.
			string logPath = Path.Combine(Directory.GetCurrentDirectory(), "Log") + Path.DirectorySeparatorChar;
			
			switch(fType)
			{
				case LogNameType.ExactName:					// e.g. out.log
				{
					logFileName = appName;
					break;
				}
				case LogNameType.AppendLogExt:				// e.g. out becomes out.log
				{
					logFileName = appName + ".log";
					break;
				}
				case LogNameType.AppendDateTimeStampWithLogExt: // e.g. out becomes out 20120419_154335.log
				{
					// For example, appName "out" at 2012-04-19 15:43:35 gives "out
					// 20120419_154335.log".
					logFileName = appName + " " + String.Format("{0:yyyyMMdd_HHmmss}", currentTime) + ".log" ;
					break;
				}
				case LogNameType.AppendDateStampeWithLogExt:  // e.g. out becomes out 20120419.log
				{
					logFileName = appName + " " + String.Format("{0:yyyyMMdd}", currentTime)       + ".log";
					break;
				}
				case LogNameType.PathAndExactName:				// e.g. c:\log\out.log
				{
					// Check for path.
					if (!Directory.Exists(logPath))
					{
						Directory.CreateDirectory(logPath);
					}
					logFileName = logPath + appName;
					break;
				}
				case LogNameType.PathAndAppendLogExt: // e.g. out becomes c:\log\out.log
				{
					// Check for path.
					if (!Directory.Exists(logPath))
					{
						Directory.CreateDirectory(logPath);
					}
					logFileName = logPath + appName + ".log";
					break;
				}
				case LogNameType.PathAndAppendDateTimeStampWithLogExt: // e.g. out becomes c:\log\out 20120419_154335.log
				{
					// Check for path.
					if (!Directory.Exists(logPath))
					{
						Directory.CreateDirectory(logPath);
					}
					logFileName = logPath + appName + " " + String.Format("{0:yyyyMMdd_HHmmss}", currentTime)+ ".log";
					break;
				}
				case LogNameType.PathAndAppendDateStampeWithLogExt: // e.g. out becomes c:\log\out 20120419.log 
				{
					// Check for path.
					if (!Directory.Exists(logPath))
					{
						Directory.CreateDirectory(logPath);
					}
					logFileName = logPath + appName + " " + String.Format("{0:yyyyMMdd}", currentTime)  + ".log";
					break;
				}
			}
			
			// Open file stream for writing
			try
			{
			    // Append creates a missing file and keeps existing content. A restart on the same
			    // day therefore continues that day's dated file after a new divider.
			    filStream = new FileStream(logFileName, FileMode.Append, FileAccess.Write);
			    bufStream = new BufferedStream(filStream);
			    sWriter   = new StreamWriter(bufStream);
			    
			    // Write beginning divider
				string strOutput = new string('-', 80);		// '-' x 80 = 80 '-' characters
				sWriter.WriteLine(strOutput);
				sWriter.WriteLine(strOutput);
				sWriter.WriteLine(strOutput);
				sWriter.Flush();
				
				LogFileOpen = true;

			}
			catch(Exception Err)
			{
				// On failure LogFileOpen stays false, so Log and Close quietly do nothing. The
				// error reaches only the console.
				Console.WriteLine(Err.Message);
			}
		}
		
		public void Log(string message)
		{
			DateTime currentTime = DateTime.Now;
			string strLogMessage = "" ;

			if(!LogFileOpen)
				return;
			strLogMessage = String.Format("{0:yyyy-MM-dd HH:mm:ss}", currentTime) + " - " + message;
			sWriter.WriteLine(strLogMessage);
			// Flushing every line keeps the file complete even if the process ends without Close.
			sWriter.Flush();
		}
		
		public void Close()
		{
			if(!LogFileOpen)
				return;
			sWriter.WriteLine(" ");
			sWriter.Flush();
			// Closing the writer also closes the buffered and file streams beneath it.
			sWriter.Close();
			
			LogFileOpen = false;
		}
		
		~LogFile()
		{
			// Runs only when Close was never called.
			if(LogFileOpen)
				sWriter.Close();
		}
	}
}
