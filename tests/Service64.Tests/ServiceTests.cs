/*
 * Exercises the Service64 service and its ini and log helpers in a throwaway folder. Some tests
 * run it in-process: Open sets the statics, then the test calls GenericServiceProcessing.MainLoop
 * directly. Others start it as a mono or mono-service process. Assertions read every file under
 * the folder's Log directory through Log and tally text with Count. In-process tests close
 * LogFile.lFile before reading it back. WaitFor covers effects that arrive asynchronously.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GenericServiceNamespace;
using IniFileControlTool;
using LogFileTool;
using Xunit;

// The service keeps its state in statics and the current directory: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ServiceTests
{
	static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
	const string TrialNotice = "Trial version detected. Please purchase Service64 license at www.vendor.example.";

	static string Temp()
	{
		// Each call makes a new, uniquely named directory, so no two tests share files; nothing
		// deletes it afterwards.
		return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Service64-" + Guid.NewGuid().ToString("N"))).FullName;
	}

	// A service folder as the README lays it out, with the shipped ini run every 0 minutes.
	static string Folder(Func<string, string> edit = null)
	{
		string dir = Temp();
		foreach(string f in new[] { "Service64.exe", "libkernel32.so", "ClientApplication.exe" })
			File.Copy(Path.Combine(Bin, f), Path.Combine(dir, f));
		// An interval of 0 lets a test call MainLoop back to back without waiting; edit is then
		// applied on top of that change.
		string ini = File.ReadAllText(Path.Combine(Bin, "Service64.ini")).Replace("ProcessingIntervalInMinutes=3", "ProcessingIntervalInMinutes=0");
		File.WriteAllText(Path.Combine(dir, "Service64.ini"), edit == null ? ini : edit(ini));
		return dir;
	}

	// What MainExecution does before its loop.
	static void Open(string dir)
	{
		GenericServiceMain.ApplicationPath = dir;
		Directory.SetCurrentDirectory(dir);
		// LogFile is built last, after the current directory is set, because the log test shows it
		// puts its Log folder under the current directory.
		LogFile.lFile = new LogFile("Service64", LogNameType.PathAndAppendDateStampeWithLogExt);
	}

	static string Log(string dir)
	{
		string text = "", logs = Path.Combine(dir, "Log");
		// A missing Log directory gives an empty string. FileShare.ReadWrite lets files still held
		// open by a running service be read.
		foreach(string f in Directory.Exists(logs) ? Directory.GetFiles(logs) : new string[0])
			using(var r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				text += r.ReadToEnd();
		return text;
	}

	static int Count(string text, string part)
	{
		// Splitting on part gives one more piece than there are matches. For example, "a-b-c"
		// split on "-" gives 3 pieces, so the count is 2.
		return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
	}

	static void WaitFor(Func<bool> done)
	{
		// Polls every 100 ms, at most 300 times (about 30 s), then returns quietly; a timeout only
		// shows up as a failing assert afterwards.
		for(int i = 0; i < 300 && !done(); i++)
			Thread.Sleep(100);
	}

	static Process Run(string dir, string file, string args)
	{
		return Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false });
	}

	[Fact]
	public void MainLoopReadsIniStartsClientApplicationAndRereadsChangedIni()
	{
		string dir = Folder();
		Open(dir);
		var worker = new GenericServiceProcessing();
		worker.MainLoop();
		// Moving the write time a minute ahead makes the ini look changed, so the second MainLoop
		// is expected to log a second re-read.
		File.SetLastWriteTime(Path.Combine(dir, "Service64.ini"), DateTime.Now.AddMinutes(1));
		worker.MainLoop();
		LogFile.lFile.Close();

		string log = Log(dir);
		Assert.Equal(2, Count(log, "Re-reading configuration file"));
		Assert.Contains("Starting instance of application: ClientApplication.exe", log);
		// ClientApplication runs as its own process, so its log can appear after MainLoop returns.
		WaitFor(() => File.Exists(Path.Combine(dir, "ClientApplication.log")));
		Assert.Contains(dir, File.ReadAllText(Path.Combine(dir, "ClientApplication.log")));
	}

	[Fact]
	public void IniWithoutRequiredKeyEndsTheServiceWithExitCode1()
	{
		// Renaming the key keeps the line but removes the required FromAddress entry.
		string dir = Folder(ini => ini.Replace("FromAddress=", "From="));
		Process service = Run(dir, "mono", "Service64.exe");
		Assert.True(service.WaitForExit(30000));
		Assert.Equal(1, service.ExitCode);
		Assert.Contains("ERROR: No FromAddress entry found in:", Log(dir));
	}

	[Fact]
	public void LogCleanupDeletesLogsOlderThanDaysOfLogFilesToKeep()
	{
		string dir = Folder();
		string old = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "Log")).FullName, "old.log");
		string recent = Path.Combine(dir, "Log", "recent.log");
		// Mono takes the older of a file's change and write times as its creation time.
		File.WriteAllText(old, "");
		// The four-day and two-day ages sit on either side of the keep period the shipped ini
		// sets.
		File.SetLastWriteTime(old, DateTime.Now.AddDays(-4));
		File.WriteAllText(recent, "");
		File.SetLastWriteTime(recent, DateTime.Now.AddDays(-2));

		Process service = Run(dir, "mono", "Service64.exe");
		// The asserts rely on cleanup having run by the time the first application start is
		// logged.
		WaitFor(() => Log(dir).Contains("Starting instance"));
		service.Kill();
		service.WaitForExit();
		Assert.False(File.Exists(old));
		Assert.True(File.Exists(recent));
	}

	[Fact]
	public void MonoServiceStartsTheServiceAndSigtermStopsIt()
	{
		string dir = Folder();
		string lockFile = Path.Combine(dir, "service.lock");
		// mono-service puts the service in the background and writes its process id to the lock
		// file, which the kill below reads.
		Run(dir, "mono-service", "-l:" + lockFile + " Service64.exe").WaitForExit();
		WaitFor(() => Log(dir).Contains("Starting instance of application: ClientApplication.exe"));

		Run(dir, "kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
		WaitFor(() => Log(dir).Contains("Shutdown received"));
		Assert.Contains("Shutdown received", Log(dir));
	}

	[Fact]
	public void TrialNoticeFollowsTrialVersionMaxStartsAndIsMailedToEachRecipient()
	{
		// Binding to port 0 lets the system choose a free port, which is released at once so the
		// SMTP server can take it.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		var smtp = new ProcessStartInfo("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + port + " -c aiosmtpd.handlers.Debugging") { UseShellExecute = false, RedirectStandardOutput = true };
		// Unbuffered output keeps printed mail from being lost when the server is killed.
		smtp.EnvironmentVariables["PYTHONUNBUFFERED"] = "1";
		Process server = Process.Start(smtp);
		WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch(SocketException) { return false; } });

		// Adds a second recipient, so the notice should arrive as one message to each of the two
		// recipients.
		string dir = Folder(ini => ini.Replace("EMailServerPort=25", "EMailServerPort=" + port) + "Recipient1=ops@localhost\n");
		Open(dir);
		var worker = new GenericServiceProcessing();
		try
		{
			// This makes 51 calls: 50 are expected to start the application and reach the trial
			// limit, and the last logs the notice instead.
			for(int i = 0; i <= 50; i++)
				worker.MainLoop();
		}
		finally
		{
			server.Kill();
		}
		// ReadToEnd returns once the killed server's output stream closes.
		string mail = server.StandardOutput.ReadToEnd();
		// With the mail server gone, the failed send is logged and the service goes on.
		worker.MainLoop();
		LogFile.lFile.Close();

		string log = Log(dir);
		Assert.Equal(50, Count(log, "Starting instance of application"));
		Assert.True(log.LastIndexOf("Starting instance") < log.IndexOf(TrialNotice));
		Assert.Contains("ERROR: Unable to send e-mail", log);
		Assert.Equal(1, Count(mail, "To: admin@localhost"));
		Assert.Equal(1, Count(mail, "To: ops@localhost"));
		Assert.Equal(2, Count(mail, TrialNotice));
	}

	[Fact]
	public void CheckLicenseLogsTheTrialState()
	{
		string dir = Temp();
		Open(dir);
		new GenericServiceProcessing().CheckLicense();
		LogFile.lFile.Close();
		// A fresh folder with no earlier starts reports 0 of 50.
		Assert.Contains("Trial version: 0 of 50 instances started.", Log(dir));
	}

	[Fact]
	public void IniValueWrittenIsReadBackAndMissingKeyGivesDefault()
	{
		var ini = new IniFileControl(Path.Combine(Temp(), "Test.ini"));
		ini.IniWriteValue("General", "DaysOfLogFilesToKeep", "7");
		// The second write replaces the first value instead of adding a duplicate key.
		ini.IniWriteValue("General", "DaysOfLogFilesToKeep", "9");
		Assert.Equal("9", ini.IniReadValue("General", "DaysOfLogFilesToKeep", "3"));
		Assert.Equal("3", ini.IniReadValue("General", "Missing", "3"));
	}

	[Fact]
	public void LogFileNamedByPathAndDateStampsEachLine()
	{
		string dir = Temp();
		Directory.SetCurrentDirectory(dir);
		var log = new LogFile("out", LogNameType.PathAndAppendDateStampeWithLogExt);
		log.Log("hello");
		log.Close();
		// The expected name is the given name, a space, the date as yyyyMMdd, then ".log", inside
		// Log.
		string text = File.ReadAllText(Path.Combine(dir, "Log", "out " + DateTime.Now.ToString("yyyyMMdd") + ".log"));
		Assert.Matches(@"\n\d{4}-\d\d-\d\d \d\d:\d\d:\d\d - hello", text);

		// A log file that cannot be opened drops the lines and does not throw.
		Directory.CreateDirectory(Path.Combine(dir, "Log", "locked.log"));
		// A directory named locked.log sits on the path the log would open.
		log = new LogFile("locked", LogNameType.PathAndAppendLogExt);
		log.Log("lost");
		log.Close();
	}

	[Fact]
	public void FileWatcherLogsCreatedFile()
	{
		string dir = Temp();
		Open(dir);
		new GenericServiceProcessing().CreateFileWatcher(dir, "*.txt");
		// The folder is fresh, so its only log file is the one Open created.
		string file = Path.Combine(dir, "new.txt"), log = Directory.GetFiles(Path.Combine(dir, "Log"))[0];
		long size = new FileInfo(log).Length;
		File.WriteAllText(file, "");
		// Watcher events arrive on another thread, so the test waits for the log to grow before
		// closing it.
		WaitFor(() => new FileInfo(log).Length > size);
		LogFile.lFile.Close();
		Assert.Contains("File: " + file + " Created", Log(dir));
	}
}
