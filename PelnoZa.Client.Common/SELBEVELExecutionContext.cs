/*
 * Sets up process-wide logging once per process. Create builds a single instance whose constructor
 * picks and creates the log folder, then ConfigureSerilog connects Serilog to a local file and,
 * depending on settings, to console-redirect files, an event sink and remote Azure table sinks.
 * The static logger, loggerFactory and logsPath fields are shared by the other members and are set
 * by that constructor path, so they must not be read before Create has run. After the sinks are
 * built, it deletes dated log folders older than the retention window and logs application, OS,
 * memory, network and display details.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
using Serilog.Formatting.Display;
using Serilog.Sinks.AzureTableStorage;
using ServiceStack;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PelnoZa.Client.Common.Http;

namespace PelnoZa.Client.Common
{
	public partial class SELBEVELExecutionContext
	{
		private static readonly string logsRootPath = Path.Combine(AppSettings.LocalAppDataDirectory, "Logs");
		/// <summary>
		/// Evaluated once when the type initializes. A process that runs past midnight keeps using
		/// its start day's folder, and cleanup measures age from that day.
		/// </summary>
		private static readonly string logsFolderName = DateTime.Now.ToString("yyyy-MM-dd");

		public const string SerilogMessageTemplate = "{Timestamp:yyyy-MM-ddTHH:mm:ss.fff} (Thd:{ThreadId}) [{Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}";

		private static Microsoft.Extensions.Logging.ILogger logger;
		private static ILoggerFactory _loggerFactory;
		private static string logsPath;
		private static SELBEVELExecutionContext CurrentContext;

		private SELBEVELExecutionContext(bool useRootLogsPath, string logFileName)
		{
			if (!Directory.Exists(LogsRootPath))
			{
				Directory.CreateDirectory(LogsRootPath);
			}
			// A retention of 0 days puts logs directly in the root folder with no dated subfolder,
			// which matches CleanUpOldLogDirectories skipping all deletion in that case.
			SetLogsPath(useRootLogsPath || AppSettings.LogFileRetentionDays == 0 ? LogsRootPath : Path.Combine(LogsRootPath, GetLogsFolderName()));
			// Stores the chosen logs path in a per-user registry value each time an instance is
			// constructed.
			Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Dynamo\\Dynamo Core\\2.1", "RootModelPath", LogsPath);
			if (!Directory.Exists(LogsPath))
			{
				Directory.CreateDirectory(LogsPath);
			}
			ConfigureSerilog(logFileName);
		}

		public static Version ApplicationVersion => Assembly.GetEntryAssembly().GetName().Version;
		public static string ApplicationCopyright => Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;

		public static string LogsRootPath => logsRootPath;
		private static string GetLogsFolderName() => logsFolderName;

		public static ILoggerFactory loggerFactory
		{
			get { return _loggerFactory; }
			set { _loggerFactory = value; }
		}
		public static string LogsPath => logsPath;
		private static void SetLogsPath(string path) => logsPath = path;

		// Static method to create (if necessary) and get CurrentContext singleton instance
		public static SELBEVELExecutionContext Create(bool useRootLogsPath, string logFileName)
		{
			// Only the first call constructs the instance. Later calls return it and ignore their
			// useRootLogsPath and logFileName arguments.
			if (CurrentContext == null)
			{
				CurrentContext = new SELBEVELExecutionContext(useRootLogsPath, logFileName);
			}
			return CurrentContext;
		}

		private static void ConfigureSerilog(string logFileName)
		{
			// The factory is created before Log.Logger is configured. Its logger is only obtained
			// after Log.Logger is assigned.
			loggerFactory = LoggerFactory.Create(builder => builder.AddSerilog());

			string logFileNameWithPath = Path.Combine(LogsPath, logFileName);
			if (File.Exists(logFileNameWithPath))
			{
				// Dynamo Analytics will scan and fail if file is already in use so we create it fresh and then serilog will try to append
				File.Delete(logFileNameWithPath);
			}

			//Serilog Console Window

			if (AppSettings.LogConsoleOutput)
			{
				// For a logFileName of "app.log" this gives "app.CW.log". The standard-error file
				// below becomes "app.CE.log".
				string logFileNameWithPathCW = Path.Combine(LogsPath, Path.GetFileNameWithoutExtension(logFileName) + ".CW.log");
				if (File.Exists(logFileNameWithPathCW))
				{
					// Dynamo Analytics will scan and fail if file is already in use so we create it fresh and then serilog will try to append
					File.Delete(logFileNameWithPathCW);
				}
				// AutoFlush writes each console write to disk at once, so the file stays current
				// if the process ends abruptly.
				Console.SetOut(new StreamWriter(logFileNameWithPathCW) { AutoFlush = true });

				//Serilog Console Error
				string logFileNameWithPath_CE = Path.Combine(LogsPath, Path.GetFileNameWithoutExtension(logFileName) + ".CE.log");
				if (File.Exists(logFileNameWithPath_CE))
				{
					// Dynamo Analytics will scan and fail if file is already in use so we create it fresh and then serilog will try to append
					File.Delete(logFileNameWithPath_CE);
				}
				Console.SetError(new StreamWriter(logFileNameWithPath_CE) { AutoFlush = true });
			}

			// Remote setup runs before any logger exists. Its outcome is collected here and in the
			// string below, then logged once the logger is created.
			var remoteLogEntriesAdded = new List<string>();
			var serilogAzureTableStorageLoggingLastException = string.Empty;
			var serilogConfiguration = new LoggerConfiguration()
				.ReadFrom.Configuration(AppSettings.Configuration)      //read app config settings, these are used by override our defined setting below
				.Enrich.WithProperty("InstallationId", AppSettings.InstallationId)
				.Enrich.WithProperty("ClientLogId", AppSettings.ClientLogId)
				.Enrich.WithProperty("ProcessName", Process.GetCurrentProcess().ProcessName)
				.Enrich.WithProperty("ProcessId", Process.GetCurrentProcess().Id)
				.Enrich.WithDynamicProperty("FlightId", SELBEVELExecutionContext.GetFlightId)
				.Enrich.WithThreadId()
				.WriteTo.File(Path.Combine(LogsPath, logFileName), outputTemplate: SerilogMessageTemplate, fileSizeLimitBytes: 1024 * 1024 * 1024, rollingInterval: RollingInterval.Infinite, retainedFileCountLimit: 31);

			if (AppSettings.AppDevTestMode)
			{
				serilogConfiguration.WriteTo.EventLoggerSink(new MessageTemplateTextFormatter(SerilogMessageTemplate, null));
			}

			//log to remote azure tables if configured to do so
			if (AppSettings.RemoteAppLoggingEnabled || AppSettings.RemoteErrorLoggingEnabled)
			{
				try
				{
					Process thisProcess = Process.GetCurrentProcess();

					//generate a new CLIENTLOG record and retrieve  back sas token url for the azure tables close them we can load into
					var response = RestApi.client.Api(new TFI.Web.Contracts.Common.ClientLoggingParamsRequest()
					{
						InstallationId = AppSettings.InstallationId,
						ClientLogId = AppSettings.ClientLogId,
						ProcessName = thisProcess.ProcessName,
						ProcessId = thisProcess.Id,
						ApplicationVersion = ApplicationVersion.ToString(),
					});

					if (response.Succeeded)
					{
						// Decrypt is called on the response before its ConnectionString and table
						// names are read.
						response.Response.Decrypt();
						if (AppSettings.RemoteAppLoggingEnabled)
						{
							// The app and error sinks share one connection string but write to
							// different tables, each with its own minimum level.
							serilogConfiguration.WriteTo.AzureTableStorage(response.Response.ConnectionString, AppSettings.RemoteAppLoggingMinimumLevel, storageTableName: response.Response.AppLogsStorageTableName, keyGenerator: new LogKeyGenerator());

							remoteLogEntriesAdded.Add($"Remote app logging configured to table {nameof(AppSettings.ClientLogId)}:[{AppSettings.ClientLogId}] {nameof(response.Response.AppLogsStorageTableName)}:[{response.Response.AppLogsStorageTableName}] {nameof(AppSettings.RemoteAppLoggingMinimumLevel)}:[{AppSettings.RemoteAppLoggingMinimumLevel}]");
						}
						if (AppSettings.RemoteErrorLoggingEnabled)
						{
							serilogConfiguration.WriteTo.AzureTableStorage(response.Response.ConnectionString, AppSettings.RemoteErrorLoggingMinimumLevel, storageTableName: response.Response.ErrorLogsStorageTableName, keyGenerator: new LogKeyGenerator());

							remoteLogEntriesAdded.Add($"Remote error logging configured to table {nameof(AppSettings.ClientLogId)}:[{AppSettings.ClientLogId}] {nameof(response.Response.ErrorLogsStorageTableName)}:[{response.Response.ErrorLogsStorageTableName}] {nameof(AppSettings.RemoteErrorLoggingMinimumLevel)}:[{AppSettings.RemoteErrorLoggingMinimumLevel}]");
						}
					}
					else
						serilogAzureTableStorageLoggingLastException = $"LogToRemoteAppLoggingTable failed to create the log record using the ClientLog web api, [{response.ErrorMessage}]";
				}
				catch (Exception e)
				{
					// Any failure in the remote setup is caught, so local file logging still
					// starts. The failure text is logged as an error after the logger is built.
					serilogAzureTableStorageLoggingLastException = $"LogToRemoteAppLoggingTable failed to configured the logger exception occurred, {e}";
				}
			}

			Log.Logger = serilogConfiguration.CreateLogger();

			// Obtained only after Log.Logger is assigned, so the queued messages below reach every
			// configured sink.
			logger = loggerFactory.CreateLogger<SELBEVELExecutionContext>();
			foreach (var message in remoteLogEntriesAdded)
				logger.LogInformation(message);

			if (!string.IsNullOrEmpty(serilogAzureTableStorageLoggingLastException))
				logger.LogError(serilogAzureTableStorageLoggingLastException);

			// Cleanup runs after logging is configured so that its debug entries and errors are
			// recorded.
			CleanUpOldLogDirectories();
			//log useful application and OS info
			LogBasicEnvironmentInformation();
			LogDetailedEnvironmentInformation();
		}

		// Method to log the environment information
		private static void LogBasicEnvironmentInformation()
		{
			logger.LogInformation($"{AppSettings.AppDisplayName}");
			if (!string.IsNullOrEmpty(ApplicationCopyright))
				logger.LogInformation($"{ApplicationCopyright}");
			logger.LogInformation($"[{ApplicationVersion}] (InstallationId:{AppSettings.InstallationId})");
			// The path shown here is built from AppSettings.LogFileName under the root Logs
			// folder, not from the logFileName argument or LogsPath.
			logger.LogInformation($"Log file: " + Path.Combine(AppSettings.LocalAppDataDirectory, "Logs", AppSettings.LogFileName));
			logger.LogInformation($"{RuntimeInformation.FrameworkDescription} -- [{RuntimeInformation.ProcessArchitecture}]");
			logger.LogInformation($"{RuntimeInformation.OSDescription} -- [{RuntimeInformation.OSArchitecture}]");
			logger.LogInformation($"RID: {RuntimeInformation.RuntimeIdentifier}");
			logger.LogInformation($"{AppSettings.ApplicationDirectory}");
		}
		private static void LogDetailedEnvironmentInformation()
		{
			object operatingSystemName = null;
			double? memoryTotal = null;
			try
			{
				using var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
				// Returns null when the query yields no rows, which is logged below as "??".
				operatingSystemName = searcher.Get().Cast<ManagementObject>().Select(os => os.Properties["Caption"]?.Value).FirstOrDefault();

				using var search = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
				memoryTotal = search.Get().Cast<ManagementObject>().Select(mem => Convert.ToDouble(mem.Properties["TotalPhysicalMemory"]?.Value)).FirstOrDefault();
			}
			catch (Exception wex)
			{
				logger.LogWarning(wex, "Failed to query browser version number from the system");
			}

			logger.LogInformation($"OS:{operatingSystemName ?? "??"} ({Environment.OSVersion.VersionString})");
			if (memoryTotal.HasValue)
				logger.LogInformation($"Memory:{memoryTotal/(1024 * 1024 * 1024):N2} GB");
			else
				logger.LogInformation($"Memory:??");
			logger.LogInformation($"{nameof(Environment.Is64BitOperatingSystem)}:{Environment.Is64BitOperatingSystem}");
			logger.LogInformation($"{nameof(Environment.Is64BitProcess)}:{Environment.Is64BitProcess}");
			logger.LogInformation($"IP:{GetIPAddress()}");
			LogDisplays();
		}
		private static void LogDisplays()
		{
			string Text = "Displays:" + Environment.NewLine;
			WindowsDisplayAPI.DisplayConfig.PathInfo[] ActivePaths = WindowsDisplayAPI.DisplayConfig.PathInfo.GetActivePaths();
			foreach (var screen in Screen.AllScreens)
			{
				// Matches each screen to an active display path by source name and uses the first
				// target. With no match, the name prints as "??" and the device path is empty.
				WindowsDisplayAPI.DisplayConfig.PathDisplayTarget DisplayTarget = ActivePaths.FirstOrDefault(x => x.SourceInfo.SourceName == screen.DeviceName)?.TargetsInfo[0].DisplayTarget;
				Text += $"[{screen.DeviceName}] [{(!string.IsNullOrEmpty(DisplayTarget?.FriendlyName) ? DisplayTarget?.FriendlyName : "??")}] [{DisplayTarget?.DevicePath}] [Primary:{screen.Primary}] [Bits:{screen.BitsPerPixel}] [Bounds:{screen.Bounds}] [WorkingArea:{screen.WorkingArea}]" + Environment.NewLine;
			}
			logger.LogInformation(Text);
		}

		// Method to get the IP address
		private static string GetIPAddress()
		{
			string localIP = "??";
			try
			{
				// A malformed or missing BaseEndpointUrl throws here and is caught, so the result
				// stays "??".
				string host = new Uri(AppSettings.BaseEndpointUrl).Host;
				using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
				{
					// Connecting a UDP socket sends no packet. It only makes the OS choose the
					// local IPv4 interface that routes toward the host, whose address is then
					// read.
					socket.Connect(host, 65530);
					localIP = (socket.LocalEndPoint as IPEndPoint).Address.ToString();
				}
			}
			catch (Exception ex)
			{
				logger.LogWarning(ex, "Failed to query ip address from the system");
			}
			return localIP;
		}

		// Method to clean up old log directories
		private static void CleanUpOldLogDirectories()
		{
			try
			{
				// A retention of 0 or less skips all deletion.
				if (AppSettings.LogFileRetentionDays > 0)
				{
					logger.LogDebug($"{nameof(CleanUpOldLogDirectories)} only retaining {nameof(AppSettings.LogFileRetentionDays)}:{AppSettings.LogFileRetentionDays}");

					// Parses the folder name created at startup, so age is measured from the day
					// the process started.
					var nowDT = DateTime.ParseExact(GetLogsFolderName(), "yyyy-MM-dd", null);
					var logDir = new DirectoryInfo(LogsRootPath).GetDirectories();
					for (int i = 0; i < logDir.Length; i++)
					{
						var logFolder = logDir[i];
						// Only subfolders whose names parse exactly as yyyy-MM-dd are considered.
						// Other folders and any files in the root are left alone.
						if (DateTime.TryParseExact(logFolder.Name, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out DateTime logDateDT))
						{
							// The comparison is strictly greater than. With a retention of 7, a
							// folder 8 days older than today is deleted and one 7 days older is
							// kept.
							if ((nowDT.Subtract(logDateDT).TotalDays) > AppSettings.LogFileRetentionDays)
							{
								logger.LogDebug($"Log Retention Policy: removing log folder [{logFolder.FullName}]");
								// Deletes recursively. A failure stops the loop, leaving any later
								// folders for the next run.
								logFolder.Delete(true);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				logger.LogError(e, "Failed to remove old logs folders");

				//Exception will just be logged
			}
		}
	}
}
