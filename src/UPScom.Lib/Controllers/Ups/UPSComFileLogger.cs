/*
 * Keeps an event log as one semicolon-separated file per day in a Log folder under the application
 * directory. Every public method first calls createFile, which picks the platform folder, points
 * logFileName at today's file and writes the header if that file is new. Reading parses every
 * Events_*.log file in the folder; resetting deletes the folder's files and then logs the reset.
 */
using UPScom.Lib.Helpers;
using UPScom.Lib.Models.Bases;

namespace UPScom.Lib.Controllers.Ups
{
    public class UPSComFileLogger
    {
        const string linuxPath = "./Log/";

        const string windowsPath = ".\\Log\\";

        string logFileName;
        public UPSComFileLogger()
        {
            // Sets the process-wide current directory to the application's base directory, so the
            // relative Log paths resolve there for all code in the process.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        }

        public void WriteEvent(string eventMessage, LogEventEntry.LogType type)
        {
            createFile();

            // Writes type, timestamp and message in that order, matching the header. The / in the
            // format is the culture's date separator in .NET.
            string sMsg = $"{type};{DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffff")};{eventMessage}{Environment.NewLine}";
            File.AppendAllText(logFileName, sMsg , System.Text.Encoding.UTF8);
        }

        public List<LogEventEntry>? GetAllLogEvents()
        {
            createFile(); // sets logFileName, so that the files are found before the first event of this process
            string[] files = Directory.GetFiles(Path.GetDirectoryName(logFileName), "Events_*.log");

            List<LogEventEntry> eventsList = new List<LogEventEntry>();
            if (files == null) return null;
            foreach (var file in files)
            {
                using (TextReader tr = File.OpenText(file))
                {
                    string content = tr.ReadToEnd();
                    if (content != null)
                    {

                        string[] arrayLines = content.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                        // Starting at 1 skips each file's header line written by createFile. Lines
                        // are split on Environment.NewLine, and empty ones are dropped.
                        for (int i = 1; i < arrayLines.Length; i++)
                        {
                            eventsList.Add(LogEventEntry.ParseFromCsvLine(arrayLines[i]));
                        }
                    }
                }
            }

            // A run with no events returns null rather than an empty list.
            if (eventsList.Count > 0) return eventsList;
            return null;
        }

        public void ResetAllLogEvents()
        {
            createFile(); // sets logFileName, as GetAllLogEvents does
            // Deletes every file in the folder, not only Events_*.log, then recreates today's
            // header before the reset event is written.
            deleteFiles();
            WriteEvent("Logs deleted", LogEventEntry.LogType.INFO);
        }

        private void createFile()
        {
            if (Platform.IsWindows())
            {
                System.IO.Directory.CreateDirectory(windowsPath);
                // Month and day carry no zero padding. The date is read on every call, so the
                // first write of a new day starts a new file.
                logFileName = $"{ windowsPath }\\Events_{DateTime.Today.Year}_{DateTime.Today.Month}_{DateTime.Today.Day}.log";
            }

            if (Platform.IsLinux())
            {
                System.IO.Directory.CreateDirectory(linuxPath);
                logFileName = $"{ linuxPath }/Events_{DateTime.Today.Year}_{DateTime.Today.Month}_{DateTime.Today.Day}.log";
            }

            if (Filesystem.Exists(logFileName) == false)
            {
                File.AppendAllText(logFileName, "Type;Time;Message" + Environment.NewLine);
            }
        }

        private void deleteFiles()
        {
            if (Platform.IsWindows())
            {
                DirectoryInfo dir = new DirectoryInfo(windowsPath);
                foreach (FileInfo file in dir.EnumerateFiles())
                {
                    file.Delete();
                }
            }

            if (Platform.IsLinux())
            {
                DirectoryInfo dir = new DirectoryInfo(linuxPath);
                foreach (FileInfo file in dir.EnumerateFiles())
                {
                    file.Delete();
                }
            }

            if (Filesystem.Exists(logFileName) == false)
            {
                File.AppendAllText(logFileName, "Type;Time;Message" + Environment.NewLine);
            }
        }
    }
}
