/*
 * Pairs a repository node with optional text, exposes the node's repository, and caches whether
 * that repository is queryable.
 */
using System.Windows;
using LINQPad.UI.SchemaTreeInternal;


namespace LINQPad.UI
{
    internal class RepositoryDragData
    {
        public readonly RepositoryNode RepositoryNode;
        public readonly string DragText;

        public Repository Repository => RepositoryNode.Repository;

        private bool? _isQueryable;
        /// <summary>
        /// Evaluated on first read and then cached, so a null repository caches false and later
        /// changes are not seen.
        /// </summary>
        public bool IsQueryable => _isQueryable ??= Repository?.IsQueryable ?? false;
        public RepositoryDragData(RepositoryNode r)
        {
            RepositoryNode = r;
        }
        
        public RepositoryDragData(RepositoryNode r, string dragText)
            : this(r)
        {
            DragText = dragText;
        }
    }
}
