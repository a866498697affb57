/*
 * Exposes an element to UI automation as a window with a fixed name and no children, so automation
 * clients see no subtree beneath it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;

namespace LINQPad.UI;

public class EmptyAutomationPeer : FrameworkElementAutomationPeer
{
	public EmptyAutomationPeer(FrameworkElement owner)
		: base(owner) { }

	protected override string GetNameCore()
	{
		return "EmptyAutomationPeer";
	}

	protected override AutomationControlType GetAutomationControlTypeCore()
	{
		return AutomationControlType.Window;
	}

	protected override List<AutomationPeer> GetChildrenCore()
	{
		return new List<AutomationPeer>();
	}
}
