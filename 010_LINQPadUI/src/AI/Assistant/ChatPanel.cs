using System.Collections.ObjectModel;
using System.Threading;
using LINQPad.AI;

namespace LINQPad.UI.AI.Assistant;

/// <summary>How a message's text came to be: typed or written by the program as it stands, or streamed from a model.</summary>
enum CodePopulationSource
{
	Literal,
	Model
}

/// <summary>A chat: its messages, and the model's responses among them.</summary>
interface IChatPanel
{
	Response[] Responses { get; }
}

/// <summary>One message of a chat.</summary>
interface IMessagePanel
{
	RoleKind Role { get; }
	string ChatText { get; set; }
}

/// <summary>A message of the chat: who wrote it and its text (the last user message is where the user types the next one).</summary>
class MessagePanel : Border, IMessagePanel
{
	public readonly IChatPanel ChatPanel;
	public RoleKind Role { get; }
	public readonly CodePopulationSource PopulationSource;
	readonly TextBox _text;

	MessagePanel (IChatPanel chatPanel, RoleKind role, string text, CodePopulationSource populationSource)
	{
		(ChatPanel, Role, PopulationSource) = (chatPanel, role, populationSource);
		_text = role == RoleKind.User
			? new CustomTextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 40 }
			: new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(), FontFamily = ThemerX.FixedFontFamily };
		_text.Text = text ?? "";
		Child = new StackPanel().AddChildren ((role == RoleKind.User ? "You" : "Assistant").ToTextBlock (bold: true).SetMargin (bottom: 2), _text);
		Padding = new Thickness (5);
		Margin = new Thickness (0, 0, 0, 6);
	}

	public static MessagePanel Create (IChatPanel chatPanel, RoleKind role, string text, CodePopulationSource populationSource = CodePopulationSource.Literal)
		=> new (chatPanel, role, text, populationSource);

	public string ChatText
	{
		get => _text.Text;
		set => _text.Text = value ?? "";
	}

	public void FocusText () => _text.Focus();
}

/// <summary>
/// The AI chat of a query: the messages so far, the last user message to type into, the model picker, and Send, which
/// streams the chosen model's reply (to the whole conversation, after the system prompt) into a new message.
/// </summary>
class ChatPanel : DockPanel, IChatPanel
{
	readonly StackPanel _panMessages = new();
	readonly Button _btnSend;
	readonly List<Response> _responses = new();
	CancellationTokenSource _cancel;

	/// <summary>The messages in order; the last is the user's next message.</summary>
	public readonly ObservableCollection<MessagePanel> ChatMessages = new();
	public readonly ModelSelectorProps ModelSelectorProps = new (new ChatModelSelectorDefault());
	/// <summary>What the model is told before the conversation (e.g. the context of an agent whose work the chat continues).</summary>
	public string SystemPrompt { get; set; } = "You are a LINQPad coding assistant. Answer briefly; put code in fences.";

	public Response[] Responses => _responses.ToArray();

	public ChatPanel ()
	{
		ModelSelectorProps.UpdateProviders();
		ChatMessages.CollectionChanged += (_, e) =>
		{
			_panMessages.Children.Clear();
			foreach (var m in ChatMessages) _panMessages.Children.Add (m);
		};
		this.AddChildren (
			new DockPanel().SetDock (Dock.Bottom).SetMargin (top: 4).AddChildren (
				(_btnSend = new Button { Content = "Send" }.SetPadding (12, 2, 12, 2).AddClickHandler (_ => SendOrCancel())).SetDock (Dock.Right),
				IModelSelector.Create (ModelSelectorProps).AsFrameworkElement()),
			new ScrollViewer { Content = _panMessages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
		ChatMessages.Add (MessagePanel.Create (this, RoleKind.User, ""));
	}

	async void SendOrCancel ()
	{
		if (_cancel != null) { _cancel.Cancel(); return; }
		if (!QueryControl.ValidateAI (false) || ModelSelectorProps.SelectedModel == null || string.IsNullOrWhiteSpace (ChatMessages.Last().ChatText)) return;

		var messages = ChatMessages.Select (m => new ChatMessage (m.Role, m.ChatText)).Prepend (new ChatMessage (RoleKind.System, SystemPrompt)).ToList();
		var reply = MessagePanel.Create (this, RoleKind.Assistant, "", CodePopulationSource.Model);
		ChatMessages.Add (reply);
		_responses.Add (new Response (this, _responses.Count, [reply], 0));
		_cancel = new CancellationTokenSource();
		_btnSend.Content = "Cancel";
		try
		{
			var input = new ChatInput (messages, ModelSelectorProps.ReasoningEffortActual);
			await foreach (var item in ModelSelectorProps.SelectedProvider.GetChatClient().GetChatStream (ModelSelectorProps.SelectedModel, input, _cancel.Token))
				if (item.If (out ChatMessage chunk)) reply.ChatText += chunk.Text;
				else reply.ChatText += "\n" + ((ResponseError)item.Value).Message;
		}
		catch (OperationCanceledException) { }
		finally
		{
			_cancel = null;
			_btnSend.Content = "Send";
		}
		var next = MessagePanel.Create (this, RoleKind.User, "");
		ChatMessages.Add (next);
		next.FocusText();
	}
}
