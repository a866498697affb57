/*
 * Memberless tag that AddDiff attaches to each proposed deletion's full range.
 */
using QuaneniaSoftware.Text.Tagging;

namespace LINQPad.UI.EditorTagging;

class ProposedDeletionTag :ITag {  }
