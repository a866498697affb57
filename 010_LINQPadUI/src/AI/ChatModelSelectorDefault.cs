/*
 * Keeps chat reasoning effort in live user options: unset reads as Mid, and a default effort is
 * stored as null.
 */
using LINQPad.AI;
using LINQPad.Internal;

namespace LINQPad.UI.AI;

class ChatModelSelectorDefault : ModelSelectorDefault {
	public override ReasoningEffort VariableReasoningEffort {
		get => UserOptionsLive.Instance.LastReasoningEffort is { } val ? val : ReasoningEffort.Mid;
		set => UserOptionsLive.Instance.LastReasoningEffort = !value.IsDefault ? value.Fraction : null;
	}
}
