/*
 * Turns an assistant reply into a diff against OriginalCode, or returns the reply as plain text
 * when it holds no diff. A diff that fails to parse or merge gets one correction round through the
 * prompt's Followup messages. A diff that merges but adds compilation errors gets one RetryAsync
 * round for a replacement diff. The replacement is kept only when it leaves fewer errors.
 */
using LINQPad.AI;
using LINQPad.Patcher;
using LINQPad.SumTypes;

using static LINQPad.AI.AIUtils;

using Role = LINQPad.AI.RoleKind;

namespace LINQPad.UI.AI;

partial class AIAgent
{
	/// <summary>
	/// Iteratively tries to receive a successful output from the assistant, correcting errors where it can, and requesting corrections where it can't.
	/// </summary>
	async Task<Either<Diff, string, ResponseError>> GetDiffAsync(string responseText)
	{
		var res = ExtractDiffs(responseText, OriginalCode);

		ErrorReport? errs;
		// A reply with neither a patch nor a parse error counts as ordinary text and is returned
		// as the string case.
		if (res.Patch != null)
			errs = await GetManufacturedErrorsBSync(res.Patch);
		else if (res.StructuralDiffError == null)
			return responseText;
		else
			errs = null;

		if (_enableAgent && (res.StructuralDiffError != null || errs?.IsDiffError == true))
		{
			// The assistant's own reply goes in first, so the correction request that follows has
			// it as context.
			_prompt.Followup.Add(new(Role.Assistant, responseText));

			if (res.StructuralDiffError != null)
			{
				ReportStep("My diff failed to parse. Finding out why...");
				_prompt.Followup.Add(new(Role.User, $"{res.StructuralDiffError}\nPlease provide a new diff."));
			}
			else
			{
				ReportStep("My diff failed to integrate. Finding out why...");
				_prompt.Followup.Add(new(Role.User, $"The diff you provided failed to merge. Here are the reported errors:\n\n{errs.ErrorText}\nPlease provide a new diff."));
			}

			var either = await GetResponseTextAsync(_prompt, true, "Diff failure");

			// Clearing Followup keeps these correction turns out of later requests that reuse
			// _prompt.
			_prompt.Followup.Clear();

			if (either.If(out var err, out responseText))
				return err;

			var explanation = res.Explanation;
			// The corrected reply keeps the first reply's explanation rather than any explanation
			// of its own.
			res = ExtractDiffs(responseText, OriginalCode) with { Explanation = explanation };
			if (res.Patch == null)
				return responseText;

			errs = await GetManufacturedErrorsBSync(res.Patch);

			if (errs == null || !errs.IsDiffError)
				ReportStep("Successfully corrected the diff.");
		}

		// Only compile errors from a diff that merged reach this point; merge failures were
		// handled above.
		if (_enableAgent && errs != null && !errs.IsDiffError)
		{
			ReportStep($"Fixing {errs.ErrorCount} error{(errs.ErrorCount == 1 ? "" : "s")}...");
			var first = $"The diff you provided would introduce the following new compilation errors (the position of an error is denoted by the special marker {ErrorMarker}):";
			var second = $"Please resubmit a *replacement diff* - that can operate on the *original text* - or output an empty response if you can't fix it.";
			var either = await RetryAsync(_prompt, responseText, errs.ErrorText, first, second);

			if (either.If(out var err, out responseText))
				return err;

			var diffs = ExtractDiffs(responseText, OriginalCode) with { Explanation = res.Explanation };
			if (diffs.Patch != null && diffs.Patch.Files[0].Edits.Any())
			{
				var errs2 = await GetManufacturedErrorsBSync(diffs.Patch);
				if (errs2?.IsDiffError == true)
				{
					// If the replacement doesn't merge with the original, it is re-read against
					// the first patch's output, and the two patches are combined.
					var diffs2 = ExtractDiffs(responseText, res.Patch.Files[0].OutputFullText);
					var combinedPatch = diffs2.Patch == null ? null : DiffUtil.CombinePatches(res.Patch, diffs2.Patch);
					Log?.Log("Combined Patch Successful", combinedPatch != null);

					if (combinedPatch != null && combinedPatch.Files[0].Edits.Any())
					{
						errs2 = await GetManufacturedErrorsBSync(combinedPatch);
						diffs = new(
							combinedPatch,
							res.Explanation,
							[.. res.RawDiffs, .. diffs.RawDiffs]);
					}
				}

				// Accept only if there are no errors or strictly fewer, e.g. 3 errors before and 1
				// after reports "Fixed 2/3 errors".
				if (errs2 == null || (!errs2.IsDiffError && errs2.ErrorCount < errs.ErrorCount))
				{
					if (errs2 == null)
						ReportStep("Errors successfully fixed.");
					else if (errs2 != null)
						ReportStep($"Fixed {errs.ErrorCount - errs2.ErrorCount}/{errs.ErrorCount} errors");

					return diffs;
				}

				if (Log != null)
				{
					Log.Log("Failed Second Attempt - Diffs", string.Join("\n\n", diffs.Patch));
					Log.Log("Failed Second Attempt - Errors", errs2.ErrorText);
				}
			}
		}

		// Otherwise the first diff result is returned, even if its errors remain.
		return res;
	}
}
