using System.Collections.Generic;
using LINQPad.AI;

#nullable enable

namespace LINQPad.UI.AI.ProvidersUI;

/// <summary>
/// ExpandModels defaults to false, so callers may leave it out.
/// </summary>
record struct AIProviderUIContext(
  AIProvider Provider,
  IEnumerable<AIProvider> AllProviders,
  bool InviteOtherProviders,
  bool ExpandModels = false);
