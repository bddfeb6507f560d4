using System;

namespace FileServerSDK
{
    /// <summary>
    /// Upload error event data.
    /// </summary>
    public class UploadEventArgs : EventArgs
    {	
        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        /// <value>A string of error message.</value>
        public string Error { get; set; }

        /// <summary>
        /// Gets or sets the current upload progress.
        /// </summary>
        /// <value>A double of the current upload progress.</value>
        public double Progress { get; set; }

        /// <summary>
        /// Gets or sets the flag if upload completed or not.
        /// </summary>
        public bool IsCompleted { get; set; }

        /// <summary>
        /// HasError depends only on Error being non-null. The progress constructor leaves Error
        /// null, so progress events never report an error.
        /// </summary>
        public bool HasError { get { return (Error != null); } }

		/// <summary>
		/// Initializes a new instance of the <see cref="FileServerSDK.UploadEventArgs"/> class.
		/// </summary>
		/// <param name="error">Error message.</param>
		public UploadEventArgs( string error)
        {
			// This constructor leaves Progress at 0 and IsCompleted false. Callers set IsCompleted
			// separately.
			Error = error;
        }

		/// <summary>
		/// Initializes a new instance of the <see cref="FileServerSDK.UploadEventArgs"/> class.
		/// </summary>
		/// <param name="progress">Current upload progress.</param>
		public UploadEventArgs(double progress)
        {
            Progress = progress;
        }
    }
}
