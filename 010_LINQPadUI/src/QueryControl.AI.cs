using System.Threading;
using LINQPad.UI.AI;
using LINQPad.UI.AI.Assistant;
using SqlParser.Completion;

namespace LINQPad.UI;

/// <summary>
/// The AI features of a query's tab: the SQL-to-LINQ panel over the editor (and the side channel that runs its SQL on the
/// query's connection), the chat panel at the right, the model's reasoning, and text that an agent writes into the editor.
/// </summary>
partial class QueryControl
{
	SqlToLinqElement _sqlToLinq;
	SideChannelResults _sideChannel;
	CancellationTokenSource _sideChannelCancel;
	ChatPanel _chat;
	DynamicSchemaProvider _schemaProvider;
	ThinkingPanel _reasoning;

	/// <summary>The SQL-to-LINQ panel, once it was shown.</summary>
	public SqlToLinqElement SqlToLinq => _sqlToLinq;

	/// <summary>Shows the SQL-to-LINQ panel above the editor (made the first time) and focuses its SQL.</summary>
	public void ShowSqlToLinq ()
	{
		if (_sqlToLinq == null) Children.Insert (0, (_sqlToLinq = new SqlToLinqElement (this)).SetDock (Dock.Top));
		_sqlToLinq.SetVisible (true);
		_sqlToLinq.FocusTextBox();
	}

	public LanguageEditorOptions GetLanguageOptions () => new()
	{
		ConvertTabsToSpaces = UserOptions.Instance.ConvertTabsToSpaces,
		TabSize = Editor.Document.TabSize
	};

	/// <summary>The schema of the query's connection, for SQL completion (one per tab; dropped when the connection changes).</summary>
	public ISchemaProvider GetSchemaProvider () =>
		_schemaProvider?.Query.Repository == Query.Repository && _schemaProvider != null ? _schemaProvider : _schemaProvider = new DynamicSchemaProvider (Query);

	/// <summary>Gets the provider of what the schema adds beyond tables and columns (the same schema provider).</summary>
	public Func<ISupplementarySchemaProvider> GetSupplementarySchemaProvider => () => (DynamicSchemaProvider)GetSchemaProvider();

	/// <summary>The outlining margin shows only when the text has something to collapse.</summary>
	public void NotifyOutliningCompleted (bool hasNodes) => Editor.IsOutliningMarginVisible = hasNodes;

	/// <summary>Shows HTML (the results of the side channel's SQL) under the SQL-to-LINQ panel; empty HTML clears it.</summary>
	public async Task SetSideChannelHtmlBSync (string html)
	{
		if (_sideChannel == null)
		{
			if (string.IsNullOrEmpty (html)) return;
			Children.Insert (_sqlToLinq == null ? 0 : Children.IndexOf (_sqlToLinq) + 1, (_sideChannel = new SideChannelResults { Height = 220 }).SetDock (Dock.Top));
			_sqlToLinq?.UpdateVerticalLayout (true);
		}
		await _sideChannel.SetHtmlBSync (html ?? "");
	}

	/// <summary>Runs SQL on the query's connection (not through the query) and returns its results as an HTML table, or the error.</summary>
	public async Task<string> RunSideChannelSqlQuery (string sql)
	{
		var repository = Query.Repository;
		if (repository?.Driver == null) return "<p>The query has no connection.</p>";
		var cancel = _sideChannelCancel = new CancellationTokenSource();
		var result = await Task.Run (() => QueryRunner.ReadSql (repository, sql, 1000, cancel.Token));
		return result.Canceled ? "<p>Cancelled</p>" : result.Error != null ? "<p>" + System.Net.WebUtility.HtmlEncode (result.Error) + "</p>" : result.Html;
	}

	public void CancelSideChannelSqlQuery () => _sideChannelCancel?.Cancel();

	/// <summary>The model's reasoning so far (shown in the reasoning panel at the right).</summary>
	public void SetThinkingText (string text)
	{
		Reasoning.Text = text ?? "";
		Reasoning.ScrollTextToBottom();
	}

	/// <summary>The reasoning panel at the right (made hidden the first time).</summary>
	ThinkingPanel Reasoning
	{
		get
		{
			if (_reasoning == null) Children.Insert (0, (_reasoning = new ThinkingPanel (this) { Visibility = Visibility.Collapsed }).SetDock (Dock.Right));
			return _reasoning;
		}
	}

	public void ToggleReasoningPanel () => Reasoning.ToggleVisibility();

	/// <summary>The inline AI instruction finished: a reasoning panel that it alone opened closes.</summary>
	public void NotifyInlineAIComplete () => _reasoning?.NotifyAIComplete();

	/// <summary>The chat at the right of the tab, or null when none was opened.</summary>
	public ChatPanel ChatPanel => _chat;

	/// <summary>Replaces the editor's text as one change that Undo takes back.</summary>
	public void ReplaceSourceNondestructively (string source) => Editor.Document.SetText (QuaneniaSoftware.Text.TextChangeTypes.Custom, source ?? "");

	/// <summary>Opens a new AI chat at the right of the tab (replacing any earlier one), with an empty message to type.</summary>
	public ChatPanel ActivateNewDefaultAiAssistant ()
	{
		if (!ValidateAI (false)) return null;
		if (_chat != null) Children.Remove (_chat);
		Children.Insert (0, (_chat = new ChatPanel { Width = 380 }).SetDock (Dock.Right));
		return _chat;
	}

	/// <summary>The AI providers changed: the tab's model selectors read them again.</summary>
	public void UpdateAIProviders ()
	{
		_sqlToLinq?.ModelSelectorProps.UpdateProviders();
		_chat?.ModelSelectorProps.UpdateProviders();
	}

	/// <summary>Continues the editor agent's work in a chat: the context it gave the model, the instruction and the model's
	/// explanation, then an empty message to type.</summary>
	public void PromoteToChat (AIAgent agent)
	{
		var chat = ActivateNewDefaultAiAssistant();
		if (chat == null || agent == null) return;
		chat.ModelSelectorProps.CopyFrom (agent.ModelSelectorProps);
		if (agent.GetExtraSystemPromptContentForChat() is { Length: > 0 } extra) chat.SystemPrompt += "\n\n" + extra;
		chat.ChatMessages.Last().ChatText = (agent.Instructions + "\n\n" + agent.GetExtraUserMessageForChat()).Trim();
		var reply = agent.Response?.Value switch { AIAgent.Diff d => d.Explanation, AIAgent.NewCode c => c.Explanation, string text => text, _ => "" };
		chat.ChatMessages.Add (MessagePanel.Create (chat, LINQPad.AI.RoleKind.Assistant, reply ?? ""));
		chat.ChatMessages.Add (MessagePanel.Create (chat, LINQPad.AI.RoleKind.User, ""));
	}

	/// <summary>Continues the SQL-to-LINQ agent's work in a chat: its task and its LINQ, then the user's message.</summary>
	public void PromoteToChat (SqlToLinqAgent agent, string message)
	{
		var chat = ActivateNewDefaultAiAssistant();
		if (chat == null || agent == null) return;
		chat.ModelSelectorProps.CopyFrom (agent.ModelSelectorProps);
		chat.ChatMessages.Last().ChatText = agent.FollowupUserChatMessage;
		chat.ChatMessages.Add (MessagePanel.Create (chat, LINQPad.AI.RoleKind.Assistant, agent.Response?.Value as string ?? ""));
		chat.ChatMessages.Add (MessagePanel.Create (chat, LINQPad.AI.RoleKind.User, message));
	}
}
