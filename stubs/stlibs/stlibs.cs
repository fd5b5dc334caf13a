// Replacement for the outside library stlibs: the message and progress object that every action gets.
// It writes each message, with its level, to the console, and keeps the progress maximum and position.
using System;

namespace stlibs
{
    /// <summary>
    /// Messages and progress of an action
    /// </summary>
    public class stlibs
    {
        /// <summary>
        /// Maximum of the progress bar
        /// </summary>
        public int ProgressMaximum { get; private set; }

        /// <summary>
        /// Position of the progress bar
        /// </summary>
        public long ProgressValue { get; private set; }

        /// <summary>
        /// Writes an information message
        /// </summary>
        public void wtinfo(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        /// <summary>
        /// Writes a debug message
        /// </summary>
        public void wtdebug(string format, params object[] args)
        {
            Write("DEBUG", format, args);
        }

        /// <summary>
        /// Writes a warning
        /// </summary>
        public void wtwarning(string message)
        {
            Write("WARNING", "{0}", message);
        }

        /// <summary>
        /// Enables the progress bar with its maximum
        /// </summary>
        public void pbenable(int max)
        {
            ProgressMaximum = max;
            ProgressValue = 0;
        }

        /// <summary>
        /// Moves the progress bar
        /// </summary>
        public void pbupdate(long value)
        {
            ProgressValue = value;
        }

        /// <summary>
        /// Names the interface the action works through
        /// </summary>
        public void ActiveInterfaceName(string name)
        {
            Write("INFO", "Active interface: {0}", name);
        }

        private static void Write(string level, string format, params object[] args)
        {
            Console.WriteLine("[{0}] {1}", level, args.Length == 0 ? format : string.Format(format, args));
        }
    }
}
