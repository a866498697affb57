/*
 * Runs a modal acceptance dialog for a set of packages and returns true only when the user
 * accepts. Each package becomes a PackageTextBlock shown in a ListPicker, with an auto-accept
 * checkbox placed beside the list. Accepting with the box checked saves the merged auto-accept
 * list before returning.
 */
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'TextBlock' is unsupported on: 'ios', 'maccatalyst', 'tvos'
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'WindowsFormsIntegration' is unsupported on: 'ios', 'maccatalyst', 'tvos'
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'TextBlock' is unsupported on: 'ios', 'maccatalyst', 'tvos'
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'TextBlock' is unsupported on: 'ios', 'maccatalyst', 'tvos'
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using LINQPad.Security;
using LINQPad.NuGetInterop;

namespace LINQPad.UI;

#nullable enable

internal class NuGetAcceptWindow
{
	public static bool Show(PackageInfo[] packages)
	{
		var infoBlocks = packages.Select(p => new PackageTextBlock(p)).ToArray();

		var checkBox = new CheckBox
		{
			Content = $"Always accept {NuGetOptions.SuggestedLicensesToAutoAcceptDescription} licenses".ToTextBlock(),
			MaxWidth = 250
		};

		var picker = new ListPicker<PackageTextBlock>(infoBlocks, "License Acceptance", false, null, null, null, null, null, checkBox);

		checkBox.FlashControl();

		var suggestedAdditions = NuGetOptions.Instance.GetSuggestedAdditionaToAutoAcceptList();
		// The checkbox shows only when suggested additions exist and at least one package's
		// inferred licenses match one of them, ignoring case.
		checkBox.SetVisible(suggestedAdditions.Any() &&
			packages.Any(p => p.GetInferredLicenses().Intersect(suggestedAdditions, StringComparer.OrdinalIgnoreCase).Any()));

		picker.CancelButtonContent = "I _Decline";
		picker.OKButtonContent = "I _Accept";
		picker.Topmost = true;

		// Topmost is cleared three seconds after loading, so the dialog first surfaces above other
		// windows but doesn't stay pinned over them.
		picker.Loaded += async (_, _) =>
		{
			await Task.Delay(3000);
			picker.Topmost = false;
		};

		// A null dialog result counts as a decline.
		var result = picker.ShowDialog(true).GetValueOrDefault();
		
		if (result && checkBox.IsChecked.GetValueOrDefault())
		{
			// Union keeps the existing entries, adds only suggested licenses not already present
			// (ignoring case), then joins them with "; ".
			NuGetOptions.Instance.LicensesToAutoAccept = string.Join("; ",
				NuGetOptions.Instance.SeparateLicensesToAutoAccept().Union(NuGetOptions.SuggestedLicensesToAutoAccept, StringComparer.OrdinalIgnoreCase));

			NuGetOptions.Instance.SaveAndOverwrite();
		}

		return result;
	}

	private class PackageTextBlock : TextBlock
	{
		public PackageTextBlock(PackageInfo packageInfo)
		{
			var license = packageInfo.GetInferredLicense();

			Hyperlink? licenseLink;

			this.WithDefaultForeground().AddChildren([
				new Run(packageInfo.ID) { FontWeight = FontWeights.Bold },
				new Run(" (Author: " + string.Join(", ", packageInfo.Authors) + ")"),
				new LineBreak(),
				string.IsNullOrEmpty(license) ? null : new Run("License: " + license + " "),
				licenseLink = string.IsNullOrEmpty(packageInfo.LicenseUrl) ? null :
					new Hyperlink(new Run("View License Terms")),
			]);
				
			// The handler is attached only when a license URL exists, since licenseLink is null
			// otherwise.
			if (licenseLink != null) 
				licenseLink.Click += (_, _) => ExternalLinkGate.TryOpen(packageInfo.LicenseUrl.ToString());
		}
	}
}
