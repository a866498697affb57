using System;

namespace QuaneniaSoftware.SyntaxEditor
{
    /// <summary>
    /// Represents the EventArgs for an IntelliPromptParameterInfo event.
    /// </summary>
    internal class IntelliPromptParameterInfoEventArgs : EventArgs
    {
        /// <summary>
        /// Set once in the constructor; handlers receive the link target that was activated.
        /// </summary>
        private Uri uri;

        /// <summary>
        /// Creates a new instance of <see cref="IntelliPromptParameterInfoEventArgs"/>.
        /// </summary>
        /// <param name="uri">The <see cref="Uri"/> instance.</param>
        public IntelliPromptParameterInfoEventArgs(Uri uri)
        {
            this.uri = uri;
        }

        /// <summary>
        /// Gets the target <see cref="Uri"/>.
        /// </summary>
        public Uri Uri
        {
            get { return uri; }
        }
    }
}
