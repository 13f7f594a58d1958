/*
 * Event arguments that carry one TFTPServerProcess, set once in the constructor and read through
 * NewProcess.
 */
using System;

namespace TFTPUtil
{
    public class TFTPServerTransferEventArgs : EventArgs
    {
        private TFTPServerProcess Process;

        public TFTPServerTransferEventArgs(TFTPServerProcess Process)
        {
            // A null argument is stored as given and later returned by NewProcess.
            this.Process = Process;
        }

        public TFTPServerProcess NewProcess
        {
            get
            {
                return Process;
            }
        }
    }
}
