/*
 * Provides the WPF windows for choosing and configuring AI providers. ProviderUIHelper maps a
 * provider kind to its configuration window, and opens model or usage pages either in an
 * OpenRouter web window or in the system browser. ChooseAIProviderWindow shows one button per
 * provider kind. A click stores that kind in ChosenProvider and ends the dialog with a true
 * result. The OpenRouter and OpenAI windows build their content from sections that the
 * ProviderWindow base supplies (instance, API key, models, bottom). The OpenRouter window adds
 * browser-based sign-in and model browsing, and fills in model limits from the OpenRouter model
 * library.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using LINQPad.AI;
using LINQPad.UI.Dialogs;
using LINQPad.Web;

#nullable enable

namespace LINQPad.UI.AI.ProvidersUI;

static class ProviderUIHelper
{
  /// <summary>
  /// Any kind not listed gives null, so callers must handle a missing window. Both custom kinds
  /// share CustomAIProviderWindow, and the context tells that window which provider it edits.
  /// </summary>
  public static ProviderWindow? GetProviderWindow(AIKnownProvider provider, AIProviderUIContext context)
    => provider switch
    {
      AIKnownProvider.OpenRouter => new OpenRouterProviderWindow(context),
      AIKnownProvider.OpenAI => new OpenAIProviderWindow(context),
      AIKnownProvider.AzureOpenAI => new AzureOpenAIProviderWindow(context),
      AIKnownProvider.Anthropic => new AnthropicProviderWindow(context),
      AIKnownProvider.CustomOpenAI => new CustomAIProviderWindow(context),
      AIKnownProvider.CustomAnthropic => new CustomAIProviderWindow(context),
      _ => null
    };

  /// <summary>
  /// OpenAI and Azure OpenAI both open OpenAI's model documentation with modelID appended.
  /// Anthropic opens a general overview page whatever the modelID. Unlisted kinds, such as the
  /// custom ones, do nothing.
  /// </summary>
  public static void ShowModelOnline(AIKnownProvider provider, string modelID, Window owner)
  {
    switch (provider)
    {
      case AIKnownProvider.OpenRouter:
        OpenRouterWebWindow.RunTryModeless(win => win.ShowModel(modelID), owner: owner);
        break;

      case AIKnownProvider.OpenAI or AIKnownProvider.AzureOpenAI:
        WebHelper.LaunchBrowser("https://platform.openai.com/docs/models/" + modelID);
        break;

      case AIKnownProvider.Anthropic:
        WebHelper.LaunchBrowser("https://docs.anthropic.com/en/docs/about-claude/models/overview");
        break;
    }
  }

  /// <summary>
  /// Kinds without a case here, including both custom kinds, open nothing.
  /// </summary>
  public static void ShowActivityOnline(AIKnownProvider provider, Window owner)
  {
    switch (provider)
    {
      case AIKnownProvider.OpenRouter:
        OpenRouterWebWindow.RunTryModeless(w => w.ShowActivity(), owner: owner);
        break;

      case AIKnownProvider.OpenAI:
        WebHelper.LaunchBrowser("https://platform.openai.com/account/usage");
        break;

      case AIKnownProvider.AzureOpenAI:
        WebHelper.LaunchBrowser("https://portal.azure.com/#blade/Microsoft_Azure_Billing/UsageAndChargesBlade/overview");
        break;

      case AIKnownProvider.Anthropic:
        WebHelper.LaunchBrowser("https://console.anthropic.com/usage");
        break;
    }
  }
}

class ChooseAIProviderWindow : DialogWindow
{
  /// <summary>
  /// Holds a chosen kind only after a button click; otherwise it keeps the enum's default value.
  /// </summary>
  public AIKnownProvider ChosenProvider;

  public ChooseAIProviderWindow()
  {
    Title = "Add a New AI Provider";
    SizeToContent = SizeToContent.WidthAndHeight;

    // The boldLine predicate receives each description line's zero-based index. For example, line
    // => line == 1 bolds "ID upload may be required" for OpenAI.
    Content = new StackPanel() { Margin = new(20, 10, 20, 5) }
      .AddChildren(
        "Recommended".ToTextBlock(true, false, null, true).HorizontallyCentered()
          .SetMargin(bottom: 2),

        Create("OpenRouter", "Access every model without uploading ID\nIntegrated signup & login\nNo monthly fee",
          AIKnownProvider.OpenRouter.Instance, "https://openrouter.ai/", line => line == 0),

        Create("Anthropic (Claude)", "Access professional coding models\nClaude Sonnet, Opus & Haiku",
          AIKnownProvider.Anthropic.Instance),

        Create("OpenAI (GPT)", "Access consumer GPT models\nID upload may be required",
          AIKnownProvider.OpenAI.Instance, null, line => line == 1),

        Create("Azure OpenAI (classic)", "Connect to an Azure OpenAI resource",
          AIKnownProvider.AzureOpenAI.Instance),

        Create("Custom OpenAI", "Connect to any OpenAI-compatible endpoint\nUse this for Azure Foundry models",
          AIKnownProvider.CustomOpenAI.Instance, null, line => line == 1),

        Create("Custom Anthropic", "Connect to any Anthropic-compatible endpoint",
          AIKnownProvider.CustomAnthropic.Instance));

    // Focus moves on Loaded, once the controls exist, so that the first button takes keyboard
    // focus.
    Loaded += (sender, args) => MoveFocus(new(FocusNavigationDirection.First));
  }

  /// <summary>
  /// The description is split on '\n' into one centred TextBlock per line, and each line's index is
  /// passed to boldLine. A null boldLine means no line is bold. A null uri passes null in place of
  /// the "Find out more" link.
  /// </summary>
  Panel Create(string name, string description, AIKnownProvider provider, string? uri = null, Func<int, bool>? boldLine = null)
    => new StackPanel().AddChildren(
      new Button { Content = name }
        .SetPadding(10, 5, 10, 5)
        .SetMargin(bottom: 2)
        .AddClickHandler(_ => {
          // The choice is stored before DialogResult is set, because setting DialogResult closes a
          // modal dialog.
          ChosenProvider = provider;
          DialogResult = true;
        }),

      new StackPanel().AddChildren(description.Split('\n')
        .Select((line, i) => line.ToTextBlock(false, false, null, boldLine?.Invoke(i) ?? false).BindToTheme(TextBlock.ForegroundProperty, "GreenTextBrush").HorizontallyCentered())
        .ToArray()),

      uri == null ? null : new WpfLinkLabel(() => WebHelper.LaunchBrowser(uri)) { Text = "Find out more" }.HorizontallyCentered())
    .SetMargin(bottom: 18);

  protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
  {
    // Only a bare Escape cancels; Escape with any modifier held passes through unhandled. The base
    // handler still runs in both cases.
    if (e.Key == System.Windows.Input.Key.Escape && KeyboardManager.Modifiers == System.Windows.Input.ModifierKeys.None) {
      e.Handled = true;
      this.DialogResult = false;    
    }
    
    base.OnPreviewKeyDown(e);
  }
}

class OpenRouterProviderWindow : ProviderWindow
{
  System.Windows.Controls.Label lblApiKey;
  TextBlock tbOpenAILinks;
  Button btnSignIn;

  public OpenRouterProviderWindow(AIProviderUIContext providerInfo) : base(providerInfo)
  {
    Title = "Configure OpenRouter";
    SizeToContent = SizeToContent.Height;
    ResizeMode = ResizeMode.NoResize;

    // Star widths of 300 and 200 split the button row about 60/40 between sign-in and activity.
    Content = new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto }
      .AddChildren(new StackPanel() { Margin = StandardWindowContentMargin }.AddChildren(
        GetInstanceUI(),

        new System.Windows.Controls.Grid()
          .AddColumnDefinitions(new GridLength(300, GridUnitType.Star), new GridLength(200, GridUnitType.Star))
          .SetMargin(bottom: 10)
          .AddChildren(
            btnSignIn = new Button { Content = "Sign up / Sign In / Generate Key" }
              .SetPadding(10, 4, 10, 4)
              .AddClickHandler(_ => SignInGenerateKey()),

            new Button { Content = "Show Activity" }
              .SetPadding(10, 4, 10, 4)
              .SetMargin(left: 8)
              .SetRowColumn(column: 1)
              .AddClickHandler(_ => OpenRouterWebWindow.RunTryModeless(w => w.ShowActivity(), owner: this))),

        ControlFactory.ContainerStack(
          lblApiKey = ControlFactory.InternalHeading("OpenRouter API Key").AutoDescription(null),
          GetApiKeyUI(),
          GetApiKeyNoteUI()),

        GetModelsUI(), 

        GetBottomUI()));

    // Sets logical focus within the window, so the sign-in button starts focused.
    System.Windows.Input.FocusManager.SetFocusedElement(this, btnSignIn);
  }
  
  protected override bool CanBrowseOnline => true;
  
  /// <summary>
  /// The library download starts before the blocking model picker opens, so the two overlap. If no
  /// model is picked, the method returns and the download result is never read. OnAnyError turns a
  /// failed download into null, so the model is still added with only its ID.
  /// </summary>
  protected override async void BrowseOnlineBSync()
  {
    var libraryTask = OpenRouterModelLibrary.GetDataAsync();

    var browser = new OpenRouterWebWindow() { Owner = this };
    var modelID = browser.GetModel();
    
    if ( string.IsNullOrEmpty(modelID) )
      return;

    var model = new AIModel { ID = modelID };
    var libs = await libraryTask.OnAnyError((OpenRouterModelLibrary.ModelData[]?)null);

    // The first library entry whose id matches modelID (ordinal, ignoring case) supplies the
    // details.
    if (libs != null && libs.FirstOrDefault(l => l.id.EqualsNoCaseOrdinal(modelID)) is { } lib)
    {
      if (!string.IsNullOrWhiteSpace(lib.name))
        model.Name = lib.name;

      // The model's own positive context_length wins; otherwise a positive top-provider value is
      // used. For example, context_length 0 with a top-provider value of 128000 gives 128000. If
      // neither is positive, the limit is left unset.
      if (lib.context_length is > 0) 
        model.ContextWindowLimit = lib.context_length.Value;
      else if (lib.top_provider?.context_length is { } maxContext and > 0)
        model.ContextWindowLimit = maxContext;
      
      if (lib.top_provider?.max_completion_tokens is { } maxOutput and > 0) 
        model.OutputTokenLimit = maxOutput;

      // These flags are only ever set to true here, never cleared.
      if (lib.supported_parameters.Any(p => p == "temperature"))
        model.SupportsTemperature = true;

      if (lib.supported_parameters.Any(p => p == "reasoning"))
        model.SupportsReasoningHints = true;
    }
    
    // NewlyAddedModel is set after AddModel, so it refers to the model just added.
    AddModel(model);
    NewlyAddedModel = model;    
  }

  void SignInGenerateKey()
  {
    var browser = new OpenRouterWebWindow() { Owner = this };
    // The key is applied only when the browser returns non-blank text. A cancelled or empty result
    // leaves the current key unchanged.
    if (browser.GetApiKey() is { } apiKey && !string.IsNullOrWhiteSpace(apiKey))
      SetApiKey(apiKey);
  }
}

class OpenAIProviderWindow : ProviderWindow
{
  System.Windows.Controls.Label lblApiKey;
  TextBlock tbOpenAILinks;

  public OpenAIProviderWindow(AIProviderUIContext providerInfo) : base(providerInfo)
  {
    Title = "Configure OpenAI";
    SizeToContent = SizeToContent.Height;
    ResizeMode = ResizeMode.NoResize;

    Content = new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto }
      .AddChildren(new StackPanel() { Margin = StandardWindowContentMargin }.AddChildren(
        GetInstanceUI(),
        
        tbOpenAILinks = "".ToTextBlock(bold: true, lineSpacing: 1.5).AddChildren(
            ControlFactory.CreateHyperlink("Sign up for an OpenAI account", new Uri("https://platform.openai.com/signup")), new LineBreak(), 
            ControlFactory.CreateHyperlink("Generate an API key", new Uri("https://platform.openai.com/account/api-keys")), new LineBreak(), 
            ControlFactory.CreateHyperlink("Verify Identity", new Uri("https://platform.openai.com/settings/organization/general")), new Run(" (required to access deep reasoning models)"), new LineBreak(),
            ControlFactory.CreateHyperlink("Show account usage and fees", new Uri("https://platform.openai.com/account/usage")))
          .SetMargin(left: 1, bottom: 10),
        
        ControlFactory.ContainerStack(
          lblApiKey = ControlFactory.InternalHeading("OpenAI API Key").AutoDescription(null),
          GetApiKeyUI(),
          GetApiKeyNoteUI()),

        GetModelsUI(), 
        GetBottomUI()));
  }
}
