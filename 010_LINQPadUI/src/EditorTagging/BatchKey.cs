/*
 * Declares an empty type with no members.
 */
namespace LINQPad.UI.EditorTagging;

class BatchKey
;
