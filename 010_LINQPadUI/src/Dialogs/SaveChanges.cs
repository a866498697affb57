/*
 * Asks whether to save the scripts and maps the chosen button to a SaveChangesResult. When the
 * application is exiting it may also offer shelving, and choosing Always Shelve stores that as a
 * user option.
 */
using System.Collections.Generic;
using System.Windows;

namespace LINQPad.UI.Dialogs;

class SaveChanges(IEnumerable<string> files, bool isExiting)
{
    IEnumerable<string> files = files;
    bool isExiting = isExiting;

    public SaveChangesResult ShowDialog(Window owner)
	{
		if (isExiting)
		{
            // With NeverShelveOnExit only three buttons appear, so index 2 is Cancel.
            var butts = UserOptions.Instance.NeverShelveOnExit ? new[] { "_Yes", "_No", "Cancel" } : 
                        new [] { "_Yes", "_No", "_Shelve", "Always Shelve", "Cancel" };

            var resultCode = MessageBoxEx.Show(owner, "Save changes to your scripts?", MessageIcon.Question, buttons: butts);

            if (resultCode == 3)
            {
                UserOptions.Instance.AlwaysShelveOnExit = true;
                UserOptions.Instance.SaveSelectedFields(nameof(UserOptions.AlwaysShelveOnExit));
            }

            // The when guards make indexes 2 and 3 map to Cancel whenever shelving is not offered.
            return resultCode switch { 0 => SaveChangesResult.Yes, 1 => SaveChangesResult.No, 2 when !UserOptions.Instance.NeverShelveOnExit => SaveChangesResult.Shelve, 3 when !UserOptions.Instance.NeverShelveOnExit => SaveChangesResult.Shelve, _ => SaveChangesResult.Cancel };
		}
		
		return MessageBoxEx.Show ("Save changes to your scripts?", MessageIcon.Question, new[] { "_Yes", "_No", "Cancel" }) switch { 0 => SaveChangesResult.Yes, 1 => SaveChangesResult.No, _ => SaveChangesResult.Cancel };
	}
	
}
