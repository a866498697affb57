/*
 * Defines how hosts lay out, focus and listen to a provider/model/reasoning picker bound to
 * ModelSelectorProps; the static Create is its factory and can leave out the reasoning control.
 */
using System.Windows;
using System.Windows.Input;
using LINQPad.AI;

namespace LINQPad.UI.AI;

interface IModelSelector {
    ModelSelectorProps ModelSelectorProps { get; }
    FrameworkElement AsFrameworkElement();
    CornerRadius ModelComboCornerRadius { get; set; }
    double RequiredWidth { get; }
    void SetSingleRowLayout(double? separationOverride = null);
    void SetDualRowLayout();
    event EventHandler DropDownClosed;
    bool HandleShortcutKeys(KeyEventArgs e);
    void FocusProvider();
    void FocusModel();

    static IModelSelector Create(ModelSelectorProps viewModel, bool noReasoningControl = false) => new ModelSelector(viewModel, noReasoningControl);
}
