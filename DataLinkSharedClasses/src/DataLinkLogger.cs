using System;
using System.IO;
using System.Net.Mail;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;
using Ionic.Zip;

namespace DataLinkSharedClasses
{ 
    public class DataLinkLogger
    {
        public delegate void ForwardEventDelegate(string toLog);

        public ForwardEventDelegate forwardEvent;
        private EventLog dataLinkEventLog;
        private string config = null;
        private string logFileName;
        private static ReaderWriterLockSlim _readWriteLock;
        
        public Boolean internalLog = true;

        public DataLinkLogger()
        {
            logFileName = Constants.logFilePath;
            // The lock is static, so every new logger replaces the one shared by all instances; it
            // is not taken anywhere in this class.
            _readWriteLock = new ReaderWriterLockSlim();
        }

        public DataLinkLogger(string configName) : this()
        {
            config = configName;
            // Turns, for example, "log.txt" and config "A" into "logA.txt"; every ".txt" in the
            // path is removed before appending.
            logFileName = Constants.logFilePath.Replace(".txt", "") + config + ".txt";
        }

        public DataLinkLogger(string configName, EventLog eventLogToWriteTo) : this()
        {
            config = configName;
            logFileName = Constants.logFilePath.Replace(".txt", "") + config + ".txt";
            dataLinkEventLog = eventLogToWriteTo;
        }



        public void writeLog(string toLog, EventLogEntryType type, bool verbose = false)
        {
            // Verbose messages skip the config prefix.
            if (config != null && config != "" && !verbose)
                toLog = "(" + config + ")" + toLog;

            if (dataLinkEventLog != null)
                dataLinkEventLog.WriteEntry(toLog, type);

            if(forwardEvent != null)
                forwardEvent(toLog + "\r\n");

            makeLogEntry(toLog);
           
        }

        public void writeLog(string toLog, bool verbose = false)
        {
            if (config != null && config != "" && !verbose) 
                toLog = "(" + config + ")" + toLog; 
            
            if(forwardEvent != null) 
                forwardEvent(toLog);

            makeLogEntry(toLog);

        }

        private void makeLogEntry(string toLog)
        {
            if (!internalLog) 
                return;

            // Taken once before the loop, so an entry retried after an IOException keeps the time
            // the call was made.
            DateTime dt = DateTime.Now;

            bool written = false;
            int tries = 0;
            // Retries until the line is written: an IOException (file locked, or a roll-over in
            // progress) loops again after 100 ms, up to 50 times, then drops this entry; any other
            // exception drops this entry silently.
            while (!written && tries++ < 50)
            {
                try
                {
                if (!Directory.Exists(Path.GetDirectoryName(logFileName)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logFileName));
                }
                    if (!File.Exists(logFileName))
                    {
                        //If the file doesn't exist we have to create it with read permissions for everyone to all files now and in the future

                        SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        
                        FileSecurity fSecurity = new FileSecurity();
                        
                        fSecurity.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.Read, AccessControlType.Allow));

                         // Closed at once so the append below can open it; the ACL grants Everyone
                         // read access only at creation.
                         File.Create(logFileName, 4096, FileOptions.Asynchronous, fSecurity).Close();

                        //And then set the permissions to the existing directory as well
                        DirectoryInfo di = new DirectoryInfo(logFileName);

                        try
                        {
                        DirectorySecurity dSecurity = di.GetAccessControl();

                        dSecurity.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.Read, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, 
            PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                        di.SetAccessControl(dSecurity);
                        }
                        catch (PlatformNotSupportedException)
                        {   // No ACLs under Mono: the entry is still written
                        }
                    }
                    else
                    {
                        rollOverLogFile();
                    }

                    using (FileStream fileStream = File.Open(logFileName, FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(fileStream))
                        {
                            streamWriter.WriteLine(dt.ToString() + ":" + toLog);
                            written = true;
                        }
                    }
                }
                catch (IOException)
                {
                    Thread.Sleep(100);
                }
                catch
                {   // Don't write to the log if the file can't be created
                    return; 
                }
            }



        }

        private void rollOverLogFile()
        {
            //If the file is bigger than 10MB, roll it

            long len = new FileInfo(logFileName).Length;
            // 10485760 bytes is 10 * 1024 * 1024, so roll-over starts only once the file passes 10
            // MB; it is checked before each append, so a file can end a little above the limit.
            if (len > 10485760)
            { 
                bool done = false;
                int tries = 0;

                // Loops on IOException, 100 ms apart, up to 10 times (the next entry tries again);
                // if the move succeeds but the zip save fails, it stops: the moved log is kept.
                while (!done && tries++ < 10 && File.Exists(logFileName))
                {
                    try
                    {
                        //Move the log file
                        string newLogFile = logFileName.Replace(".txt", "") + System.DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";

                        File.Move(logFileName, newLogFile);

                        //Zip the log file
                        ZipFile zf = new ZipFile();

                        // Cuts at the first '.' in the whole path, so a dot in a directory name
                        // shortens the zip name to that point.
                        string newLogZip = newLogFile.Split('.')[0] + ".zip";

                        zf.AddFile(newLogFile);
                        zf.Save(newLogZip);

                        try
                        {
                            File.Delete(newLogFile);
                        }
                        catch
                        {
                           //only able to delete file if no other processes are reading it, best effort
                        }


                        done = true;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }
    }
}
