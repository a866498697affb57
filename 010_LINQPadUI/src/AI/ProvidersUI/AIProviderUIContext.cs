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
  bool ExpandModels = false)
{
  // The custom providers' settings, which their window binds by these names (through to the provider).
  public string? Protocol { get => Provider.Protocol; set => Provider.Protocol = value; }
  public string? AuthHeaderName { get => Provider.AuthHeaderName; set => Provider.AuthHeaderName = value; }
  public string? AdditionalHeaders { get => Provider.AdditionalHeaders; set => Provider.AdditionalHeaders = value; }
}
