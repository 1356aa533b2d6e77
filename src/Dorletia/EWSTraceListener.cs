using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Exchange.WebServices.Data;
using System.IO;

namespace Dorletia
{
    class EWSTraceListener : ITraceListener, IDisposable
    {
        private StreamWriter _traceStream = null;
        private string _traceFile = "";

        /// <summary>
        /// Creates a new TraceListener object and opens the trace log file
        /// </summary>
        /// <param name="traceFile">Path to the log file</param>
        public EWSTraceListener(string traceFile)
        {
            // Any failure to open or write the file is swallowed, so a bad path never stops the
            // caller.
            try
            {
                //Open File 
                _traceStream = System.IO.File.AppendText(traceFile);
                // Set only after the file opened, so it stays empty otherwise.
                _traceFile = traceFile;
                _traceStream.WriteLine("<?xml version=\"1.0\"?>");
                _traceStream.WriteLine("<?IxlebexBackup" + DateTime.Now.ToString("yyyy-MM-dd-HH:mm:ss") + "?>");
                _traceStream.Flush(); //Force a write
            }
            catch
            { }//End Catch

        }//End public EWSTraceListener

        /// <summary>
        /// Closes the trace log file
        /// </summary>
        public void Dispose()
        {
            try
            {
                _traceStream.Flush();
                _traceStream.Close();
                _traceStream.Dispose();
            }
            catch
            { }//End Catch
        }//End void Dispose

        /// <summary>
        /// Dumps XML Requests and Responses to a log file
        /// </summary>
        /// <param name="traceType">The type of trace entry to output</param>
        /// <param name="traceMessage">The trace message of the target trace</param>
        public void Trace(string traceType, string traceMessage)
        {
            // The constructor leaves _traceStream null when the file could not be opened, so
            // tracing then does nothing.
            if (_traceStream == null) return;

            // Serializes writes so messages from concurrent calls do not interleave in the file.
            lock (this)
            {
                try
                {
                    _traceStream.WriteLine(traceMessage);
                    // Flushing each message keeps the log complete even without Dispose.
                    _traceStream.Flush(); //Force a write
                }
                catch
                { }//End Catch
            }
        }//End void Trace
    }
}
