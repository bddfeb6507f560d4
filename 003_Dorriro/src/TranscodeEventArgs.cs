/*
 * Event data for transcoding: progress, a failure flag that starts false, and an error message.
 */
using System;

namespace Dorriro
{
    public class TranscodeEventArgs : EventArgs
    {
        public double Progress { get; set; }
        public bool Failed { get; set; }
        public string Error { get; set; }

        public TranscodeEventArgs()
        {
            Failed = false;
        }
    }
}
