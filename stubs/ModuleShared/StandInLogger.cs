// Stand-in of the AMP host's logger: writes each warning and exception message to a TextWriter.
using System;
using System.IO;

namespace ModuleShared
{
    public class StandInLogger : ILogger
    {
        private readonly TextWriter output;

        public StandInLogger(TextWriter output)
        {
            this.output = output;
        }

        public void Warning(string message) => output.WriteLine("Warning: " + message);

        public void WriteException(Exception ex) => output.WriteLine("Exception: " + ex.Message);
    }
}
