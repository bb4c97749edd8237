/*
 * Appends a log text to a per-day file under the folder named by the LogPath setting, without
 * making the caller wait for the disk. WriteError schedules a one-shot timer callback 100 ms
 * later. The callback locks on the Writelog type, builds the dated folder and file name, appends
 * the text and disposes the timer. Any failure inside the callback is swallowed, so logging never
 * raises an error back into the request.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading;

public class Writelog
{

    /// <summary>
    /// Synchronized locks on the type while the write is scheduled; the write itself runs later
    /// on a timer thread and takes the same lock, so writes from several requests are serialized.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public static void WriteError(string errorMessage, int logPrint = 0, string LogFileName = "ProxyAPI", string LogPathSuffix = "")
    {
        // A logPrint of 0 or less, the default, discards the message; PostLead passes 1.
        if (logPrint > 0)
        {
            Timer timer = null;
            // A due time of 100 ms with an Infinite period fires the callback once. The timer
            // variable is declared first so the callback can refer to it and dispose it.
            timer = new Timer(obj =>
            {
                lock (typeof(Writelog))
                try
                {
                    // The ddMMyyyy stamp names both the day folder and the file, so each day
                    // starts a new file.
                    var time = String.Format("{0:ddMMyyyy}", DateTime.Now);
                    string logPath = ConfigurationManager.AppSettings["LogPath"] + LogPathSuffix;
                    logPath += Path.Combine(logPath, "//" + time);
                    if (!Directory.Exists(logPath))
                    {
                        Directory.CreateDirectory(logPath);
                    }
                    // The file name has the form LogFileName-stamp.Log, for example
                    // PostLeadLogs-stamp.Log.
                    string filename = logPath + "//" + LogFileName + "-" + time + ".Log";
                    FileStream fs;
                    try
                    {
                        // Append mode creates the file if it is absent and otherwise writes at its
                        // end. The catch creates the folder again if it is missing when the file
                        // is opened.
                        fs = new FileStream(filename, FileMode.Append);
                    }
                    catch (DirectoryNotFoundException)
                    {
                        Directory.CreateDirectory(new FileInfo(filename).DirectoryName);
                        fs = new FileStream(filename, FileMode.Append);
                    }
                    var m_streamWriter = new StreamWriter(fs);
                    try
                    {
                        m_streamWriter.WriteLine(errorMessage);
                    }
                    finally
                    {
                        // The flush pushes the buffered text into the file stream before the
                        // writer and stream are closed.
                        m_streamWriter.Flush();
                        m_streamWriter.Dispose();
                        m_streamWriter.Close();
                        if (fs != null)
                        {
                            fs.Close();
                            fs.Dispose();
                        }
                    }
                }
                catch (Exception)
                {

                }
                finally
                {
                    // Runs even after an error, so each scheduled timer is released after its
                    // single firing.
                    timer.Dispose();
                }
            }, null, 100, Timeout.Infinite);
        }

    }
}
