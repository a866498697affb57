using System.Collections;

namespace QuaneniaSoftware.SyntaxEditor
{
    /// <summary>
    /// Represents the EventArgs for an IntelliPromptMemberList pre-filter event.
    /// </summary>
    public class IntelliPromptMemberListPreFilterEventArgs : System.EventArgs
    {
        /// <summary>
        /// Items is the same Hashtable passed in, not a copy, so changes that handlers make to it
        /// reach the code that raised the event.
        /// </summary>
        private object context = null;
        private Hashtable items = null;
        private SyntaxEditor syntaxEditor = null;

        /// <summary>
        /// Creates a new instance of <see cref="IntelliPromptMemberListPreFilterEventArgs"/>.
        /// </summary>
        /// <param name="syntaxEditor">The <see cref="SyntaxEditor"/> instance.</param>
        /// <param name="context">The context.</param>
        /// <param name="items">The items.</param>
        public IntelliPromptMemberListPreFilterEventArgs(SyntaxEditor syntaxEditor, object context, Hashtable items)
        {
            this.syntaxEditor = syntaxEditor;
            this.context = context;
            this.items = items;
        }

        /// <summary>
        /// Gets the context.
        /// </summary>
        public object Context
        {
            get { return context; }
        }

        /// <summary>
        /// Gets the items.
        /// </summary>
        public Hashtable Items
        {
            get { return items; }
        }

        /// <summary>
        /// Gets the <see cref="SyntaxEditor"/> instance.
        /// </summary>
        public SyntaxEditor SyntaxEditor
        {
            get { return syntaxEditor; }
        }
    }
}
