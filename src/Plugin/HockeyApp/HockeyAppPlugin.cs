/*
 * Collects error reports and uploads them to a crash-report server. Start stores the config in a
 * static field, builds an AndroidPlatform, and hooks Unity's log stream and the domain's unhandled
 * exceptions. When online, it also uploads .log files left from earlier runs, and it starts the
 * platform crash manager once per process. Each accepted entry goes from OnHandleLogCallback or
 * OnHandleUnresolvedException to HandleException and then WriteLogToDisk, which writes a
 * timestamped file with headers and a hash of message and stack. SendLogs posts each file and
 * deletes it only after a response without error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Princess.Utils;
using Princess.Game.Config;
using Princess.Game.Events;
using Princess.Game.Flow.GameState;
using Princess.Utils.Diagnostics;
using Princess.Game.Server.Utils;
using Princess.Game.Server.Commands.DeviceLog;
using UnityEngine;

namespace Princess.Plugin.HockeyApp
{
    public class HockeyAppPlugin : IDisposable, IPlugin
    {
        public HockeyAppPlugin()
        {
        }

        /// <summary>
        /// Raised after each log file is written, with the log type, the text before and after the
        /// first colon of the trimmed message, and the stack hash.
        /// </summary>
        public event WriteLogToDiskCallback WriteLogToDiskCallback; 


        /// <summary>
        /// Gates both the log subscriptions and the upload of stored logs in Start, so it has to be
        /// set before Start to take effect.
        /// </summary>
        public bool exceptionLogging = true;

        protected const string HOCKEYAPP_BASEURL = "https://crashreports.example/";
        /// <summary>
        /// SendLogs replaces [APPID] with Platform.AppID and appends the result to
        /// Platform.ServerURL.
        /// </summary>
        protected const string HOCKEYAPP_CRASHESPATH = "api/2/apps/[APPID]/crashes/upload";

        /// <summary>
        /// Byte limit for an uploaded log: 200 * 999 = 199800. CreateForm cuts larger files to
        /// their last 199800 bytes.
        /// </summary>
        protected const int MAX_CHARS = 200 * 999;

        /// <summary>
        /// Folder under Application.persistentDataPath. GetLogFiles deletes every file in it that
        /// lacks a .log extension.
        /// </summary>
        protected const string LOG_FILE_DIR = "/hockeyapplogs/";
        protected const string AUTH_TYPE = "BITAuthenticatorIdentificationTypeAnonymous";

        private Platform platform;
        /// <summary>
        /// Static, so the crash manager is started at most once per process even when several
        /// plugin instances call Start.
        /// </summary>
        private static bool crashManagerStarted = false;

        /// <summary>
        /// Static and set by Start, so every instance shares the last config passed in. While it is
        /// null, OnHandleLogCallback ignores all messages.
        /// </summary>
        private static HockeyAppPluginConfig Config = null;

        void IDisposable.Dispose()
        {
            Stop();
          }

        /// <summary>
        /// Changes the shared config, so later Error messages stop being reported by every
        /// instance. Exceptions and asserts are still reported.
        /// </summary>
        public void DisableLogErrorReporting()
        {
            Config.ReportLogError = false;
        }

        public bool ReportUniqueId
		{
			get
			{
               return Config.ReportUniqueId;
			}
			set
			{
                Config.ReportUniqueId = value;
			}
		}

        protected string GetVersion()
        {
            return platform.GetVersion();
        }

        /// <summary>
        /// In production with ReportUniqueId off, it returns a placeholder and reads Config, so
        /// Start must have run. Otherwise it returns the PlayerId from ANDIHelper, or "NO UNIQUE
        /// ID" when GetAppData fails.
        /// </summary>
        public static string GetUniqueId()
        {
			if (GameConfig.IsProductionEnvironment && !Config.ReportUniqueId)
            {
                return "Not reported";
			}
			else 
            {
                ANDIHelper.ANDIAppData andiData = new ANDIHelper.ANDIAppData();
                bool andiDataSet = ANDIHelper.GetAppData(andiData);
                if (!andiDataSet)
                {
                    return "NO UNIQUE ID";
			    }

				return andiData.PlayerId;
			}
		}

        private List<string> GetLogHeaders()
        {
            return platform.GetLogHeaders();
        }

        /// <summary>
        /// Builds a form with the file under the field "log". Files above MAX_CHARS are sent as the
        /// platform headers, a "[...]" marker and the file's tail, while smaller files are sent
        /// byte for byte. If reading fails, the form comes back without the field.
        /// </summary>
        protected virtual WWWForm CreateForm(string log)
        {
            WWWForm postForm = new WWWForm();

            byte[] logBytes = null;

            using (FileStream stream = File.OpenRead(log))
            {
                if (stream.Length > MAX_CHARS)
                {
                    string logContent = null;

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        // Example: a 250000-byte file is read from offset 250000 - 199800 = 50200.
                        // The cut can fall inside a line or a multibyte character.
                        reader.BaseStream.Seek(stream.Length - MAX_CHARS, SeekOrigin.Begin);
                        logContent = reader.ReadToEnd();
                    }

                    List<string> logHeader = GetLogHeaders();
                    string headerContent = string.Empty;
                    foreach(string header in logHeader)
                    {
						headerContent = headerContent + header + "\n";
                    }
                    logContent = headerContent + "\n[...]" + logContent;

                    try
                    {
                        // The tail is re-encoded with Encoding.Default, whereas the short-file
                        // branch keeps the file's original bytes.
                        logBytes = Encoding.Default.GetBytes(logContent);
                    }
                    catch (ArgumentException e)
                    {
                        if (Debug.isDebugBuild)
                        {
                            Debug.Log("Failed to read bytes of log file: " + e);
                        }
                    }
                }
                else
                {
                    try
                    {
                        logBytes = File.ReadAllBytes(log);
                    }
                    catch (SystemException e)
                    {
                        if (Debug.isDebugBuild)
                        {
                            Debug.Log("Failed to read bytes of log file: " + e);
                        }
                    }
                }
            }

            if (logBytes != null)
            {
                // The file's full path is used as the upload file name.
                postForm.AddBinaryData("log", logBytes, log, "text/plain");
            }

            return postForm;
        }

        // Assumes that the only logs in the directory are exception logs
        // Any other files will be deleted
        protected virtual List<string> GetLogFiles()
        {
            // The directory is created here and in WriteLogToDisk, which writes into it.
            // Errors are swallowed, so the list holds whatever was collected
            // before the failure.
            List<string> pathsToLogFiles = new List<string>();

            string directoryPath = Application.persistentDataPath + LOG_FILE_DIR;

            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }


                var dirInfo = new DirectoryInfo(directoryPath);

                var info = dirInfo.GetFiles();

                if (info.Length > 0)
                {
                    foreach (var item in info)
                    {
                        // The comparison is exact and case-sensitive, so files ending in ".LOG" or
                        // ".txt" are deleted too.
                        if (item.Extension == ".log")
                        {
                            pathsToLogFiles.Add(item.FullName);
                        }
                        else
                        {
                            File.Delete(item.FullName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (Debug.isDebugBuild)
                {
                    Debug.Log("Failed to write exception log to file: " + e);
                }
            }


            return pathsToLogFiles;
        }

		/// <summary>
		/// Coroutine run on GameEvents. It posts one file per request and waits for each request to
		/// finish before starting the next.
		/// </summary>
		protected virtual IEnumerator SendLogs(List<string> logs)
		{
            string url = platform.ServerURL + HOCKEYAPP_CRASHESPATH.Replace ("[APPID]", platform.AppID);

			Log.Info("[HockeyApp] Sending {0} log files to {1}", logs.Count, url);

            foreach (string log in logs)
            {
                WWWForm postForm = CreateForm(log);

                // Double quotes are removed from the form's Content-Type value before it is sent
                // as the request header.
                string lContent = postForm.headers["Content-Type"].ToString();
                lContent = lContent.Replace("\"", string.Empty);

                Dictionary<string, string> headers = new Dictionary<string, string>();
                headers.Add("Content-Type", lContent);

                WWW www = new WWW(url, postForm.data, headers);
                
                yield return www;

                // On any error the file stays in the folder, and GetLogFiles picks it up again on
                // a later Start.
                if (string.IsNullOrEmpty(www.error))
                {
                    try
                    {
                        File.Delete(log);
                    }
                    catch (Exception e)
                    {
                        if (Debug.isDebugBuild)
                        {
                            Debug.Log("Failed to delete exception log: " + e);
                        }
                    }
                }
            }
		}

        /// <summary>
        /// Each entry goes to a file named by local time to the millisecond. Two entries in the
        /// same millisecond share a file because the writer appends.
        /// </summary>
        protected virtual void WriteLogToDisk(string logString, string stackTrace, LogType logType)
        {
            string date = DateTime.Now.ToString("yyyy-MM-dd-HH_mm_ss_fff");

            // Newlines in the message are flattened so it fills one line, and each non-empty stack
            // line is then indented with "  at ".
            string formattedLog = logString.Replace("\n", " ");
            string[] stackTraceLines = stackTrace.Split('\n');
            formattedLog = "\n" + formattedLog +"\n";
            foreach (string line in stackTraceLines)
            {
                if (line.Length > 0)
                {
                    formattedLog = formattedLog + "  at " + line + "\n";
                }
            }

            string stackHash = string.Empty;
            try
            {
                // For the hash and the callback, the message is cut to start at "ERROR" for errors
                // or "CRITICAL" for exceptions when that word appears after the first character.
                // This keeps any prefix before it out of the hash.
                if (logType == LogType.Error)
                {
                    int start = logString.IndexOf("ERROR");
                    if (start>0)
                        logString = logString.Substring(start);
                }
                else if (logType == LogType.Exception)
                {
                    int start = logString.IndexOf("CRITICAL");
                    if (start > 0)
                        logString = logString.Substring(start);
                }

                string stackText = string.Format("{0} {1}", logString, stackTrace);
                // Any failure leaves stackHash empty, and the entry is still written.
                stackHash = Md5.hash(Encoding.UTF8.GetBytes(stackText));
            }
            catch (System.Exception e)
            {

            }

            List<string> logHeader = GetLogHeaders();
            // The hash is written as one more header line, and each header line comes before the
            // entry.
            logHeader.Add(string.Format("LogStackHash: {0}", stackHash));

            string logFile = Application.persistentDataPath + LOG_FILE_DIR + "LogFile_" + date + ".log";
            // The folder is created here as well because GetLogFiles, which also creates it, only
            // runs in Start when a connection is present.
            Directory.CreateDirectory(Application.persistentDataPath + LOG_FILE_DIR);

            using (StreamWriter writer = new StreamWriter(logFile, true))
            {
                foreach (string header in logHeader)
                {
                    writer.WriteLine(header);
                }
                writer.WriteLine(formattedLog);
            }

            if (WriteLogToDiskCallback != null)
            {
                string message = string.Empty;
                string exceptionType = string.Empty;
                // Uses the trimmed logString. Example: "NullReferenceException: Object reference
                // not set" gives the type "NullReferenceException" and the message " Object
                // reference not set" with its leading space. Text after a second colon is dropped,
                // and with no colon both values stay empty.
                string[] firstBit = logString.Split(':');
                if (firstBit.Length > 1)
                {
                    exceptionType = firstBit[0];
                    message = firstBit[1];
                }
                WriteLogToDiskCallback(logType, exceptionType, message, stackHash);
            }
        }

        /// <summary>
        /// Counts only LAN or carrier reachability as connected. No request to the server is made
        /// here.
        /// </summary>
        protected virtual bool IsConnected()
        {
            bool isConnected = false;

            if (Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork ||
              Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork)
            {
                isConnected = true;
            }

            return isConnected;
        }

		/// <summary>
		/// Single entry point for both handlers, so overriding it changes what happens to every
		/// accepted report.
		/// </summary>
		protected virtual void HandleException (string logString, string stackTrace, LogType logType)
		{
			WriteLogToDisk(logString, stackTrace, logType);
		}

        public void OnHandleLogCallback(string logString, string stackTrace, LogType type)
        {
            if (Config == null)
            {
                return;
            }

			// Exceptions and asserts are always kept, while warnings and plain logs are always
			// ignored. Errors are kept only when ReportLogError is set and the message is not on
			// the known-noise list below.
			if (type == LogType.Exception || type == LogType.Assert || (type == LogType.Error && Config.ReportLogError))
            {
				if (type == LogType.Error)
				{
					// Each entry is matched exactly, by prefix or by substring, and a matching
					// error is dropped without being written.
					if ( logString == "Font size and style overrides are only supported for dynamic fonts."
						|| logString.FastStartsWith ("[EGL] Unable to acquire context: EGL_BAD_NATIVE_WINDOW:")
						|| logString.FastStartsWith ("[EGL] Unable to acquire context: EGL_BAD_SURFACE:")
						|| logString.FastStartsWith ("[EGL] Unable to acquire context: EGL_BAD_ALLOC:")
						|| logString.FastStartsWith ("[EGL] Failed to create window surface: EGL_BAD_ALLOC:")
						|| logString.FastStartsWith("Request response headers [\"X-Swrve-Error\"]: 400 at http://SWRVE_APP_ID.content.swrve.com/api/1/user_resources_and_campaigns")
						|| logString.FastStartsWith ("Stale touch detected!")
						|| (logString.FastStartsWith ("java.lang.NullPointerException") && logString.Contains("com.prime31.util.IabHelper$1.onServiceConnected"))
						|| (logString.FastStartsWith("The AssetBundle '") && (logString.Contains("with the same files is already loaded")))
						|| (logString.Contains("IAPPlatformIOS.purchaseFailed purchase failed - error: Canceled by user.") || logString.Contains("In app purchase returned with failure. Product = '' - error = Canceled by user.")))
					{
						return;
					}
				}

                HandleException(logString, stackTrace, type);
            }
        }

		public void OnHandleUnresolvedException(object sender, UnhandledExceptionEventArgs args)
        {
			if (args == null || args.ExceptionObject == null)
			{
				return;
			}
			else if (!(args.ExceptionObject is Exception))
			{
				return;
			}

			Exception e = (Exception)args.ExceptionObject;
			// The "TypeName: message" form matches the colon split in WriteLogToDisk, so the
			// callback receives the exception type name.
			HandleException(e.GetType().Name + ": " + e.Message, e.StackTrace, LogType.Exception);
        }

        /// <summary>
        /// Expects a HockeyAppPluginConfig, whose AppId and the GameConfig bundle id set up the
        /// platform. Handlers are attached before old logs are uploaded.
        /// </summary>
        public void Start(PluginConfig config)
        {
            Config = config as HockeyAppPluginConfig;
			this.platform = new AndroidPlatform(Service.Get<GameConfig>().BundleId, Config.AppId, true, true);

            if (exceptionLogging)
            {
                AppDomain.CurrentDomain.UnhandledException += OnHandleUnresolvedException;
                Application.logMessageReceived += OnHandleLogCallback;
            }

            if (exceptionLogging && IsConnected() )
            {
                List<string> pathsToLogFiles = GetLogFiles();
                if (pathsToLogFiles.Count > 0)
                {
                    Princess.Utils.Diagnostics.Log.Info("[HockeyApp] getting log files");
                    // SendLogs receives a second, fresh scan of the folder rather than
                    // pathsToLogFiles.
                    Service.Get<GameEvents>().StartCoroutine(SendLogs(GetLogFiles()));
                }
            }

            if (platform != null)
            {
                Princess.Utils.Diagnostics.Log.Info("[HockeyApp] Version: {0}", platform.GetVersion());

                if (!crashManagerStarted)
                {
                    Princess.Utils.Diagnostics.Log.Info("[HockeyApp] starting crash manager");
                    platform.StartCrashManager();
                    crashManagerStarted = true;
                }
                else
                {
                    Princess.Utils.Diagnostics.Log.Info("[HockeyApp] crash manager already started");
                }
            }
        }

        /// <summary>
        /// Removes only the Unity log subscription. The unhandled-exception handler, the static
        /// Config and crashManagerStarted stay as they are.
        /// </summary>
        public void Stop()
        {
            Application.logMessageReceived -= OnHandleLogCallback;
        }

        #region Platform

        /// <summary>
        /// Platform hooks used by the plugin: AppID feeds the upload URL, and subclasses such as
        /// AndroidPlatform supply StartCrashManager, GetVersion and GetLogHeaders.
        /// </summary>
        public abstract class Platform
        {
            public Platform(string appID, bool autoUpload = false, bool updateManager = false)
            {
                this.AppID = appID;
                this.AutoUpload = autoUpload;
                this.UpdateManager = updateManager;
            }

            public string AppID
            {
                get;
                private set;
            }

            /// <summary>
            /// SendLogs appends the crashes path to this base.
            /// </summary>
            public string ServerURL
            {
                get
                {
                    return HockeyAppPlugin.HOCKEYAPP_BASEURL;
                }
            }

            public string CrashURL
            {
                get
                {
                    return HockeyAppPlugin.HOCKEYAPP_BASEURL + "api/2/";
                }
            }

            public bool AutoUpload
            {
                get;
                private set;
            }

            public bool UpdateManager
            {
                get;
                private set;
            }

            public abstract void StartCrashManager();

            public abstract string GetVersion();

            public abstract List<string> GetLogHeaders();
        }

        #endregion
    }
}
