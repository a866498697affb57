/*
 * Lists four answers to a save-changes prompt, including Cancel and Shelve.
 */
namespace LINQPad.UI.Dialogs;

enum SaveChangesResult { Yes, No, Cancel, Shelve }
