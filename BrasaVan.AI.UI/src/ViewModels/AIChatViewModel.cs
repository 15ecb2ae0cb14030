/*
 * Drives the assistant chat panel. Typed text, feature-tile presses and follow-up chips become
 * streamed turns against a language-model client, and the model's tool calls run in Revit through
 * a command dispatcher and a map of trigger/completion pairs. Progress is mirrored into Messages,
 * StatusText, LiveStatus and Mood for the view to bind. A turn runs SendAsync, then
 * RunWithToolsAsync (when a command system is set) or RunPlainAsync, then batches of tool
 * requests, each through ExecuteToolCoreAsync; the finished transcript is saved to a per-project
 * history store. The host must call SetClient before anything can be sent, and
 * OnAnalysisResultReceived before tiles work. The same object also backs a bug-report form, the
 * clipboard and HTML exports, and a list of mapping-improvement proposals.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DalmeZa;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.AI.Commands;
using BrasaVan.AI.Core;
using BrasaVan.AI.Mapping;
using BrasaVan.AI.Models;
using BrasaVan.AI.UI.Avatar;
using BrasaVan.AI.UI.Services;
using BrasaVan.Sustainability.Contracts.Api.V2;

namespace BrasaVan.AI.UI.ViewModels
{
    /// <summary>
    /// Bound properties with setters raise PropertyChanged through OnPropertyChanged. Derived flags
    /// such as CanSend, HasResult, HasSuggestions and HasAttachedDocument have no setter, so each
    /// is raised by hand wherever one of its inputs changes. A new input to any of them needs its
    /// own matching OnPropertyChanged call, or the bound control keeps showing the old value.
    /// </summary>
    public class AIChatViewModel : INotifyPropertyChanged
    {
        // ── Messages ──────────────────────────────────────────────────
        public ObservableCollection<ChatMessage> Messages { get; }
            = new ObservableCollection<ChatMessage>();

        // ── Input ─────────────────────────────────────────────────────
        private string _inputText = "";
        /// <summary>
        /// Two-way bound to the input box. SendAsync reads it, trims it and clears it. Tiles, the
        /// help command and suggestion chips write into it and then call SendAsync, so whatever
        /// they put here is exactly what gets sent.
        /// </summary>
        public string InputText
        {
            get => _inputText;
            set { _inputText = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Null until SetClient supplies a client. While it is null, CanSend stays false, which
        /// disables sending, tiles, help and chips alike.
        /// </summary>
        private ClaudeStreamingClient _client;
              /// <summary>
              /// Model-facing history, kept apart from the visible Messages list. Only user text
              /// and the stored text of each finished assistant turn are written into it.
              /// ClearHistory and a repeated analysis clear it, which drops what the model is sent
              /// without necessarily touching what the user sees.
              /// </summary>
              private readonly ConversationHistory _history = new ConversationHistory(20);
              /// <summary>
              /// Set through SetTicketClient. While it is null, SubmitTicketAsync stops with an
              /// unavailability message before building any request.
              /// </summary>
              private TicketApiClient _ticketClient;

              // Persists this conversation to disk so the user can resume today's
              // conversation later and look back at previous days' conversations
              // from the History menu.
              private readonly ChatHistoryStore _historyStore = new ChatHistoryStore();

              // Notes about the user that Zaki remembers across sessions.
              private readonly ZakiMemoryStore _memory = new ZakiMemoryStore();

        /// <summary>
        /// Latest analysis. It feeds the context block sent with every request, is handed to the
        /// dispatcher when a tool command is prepared, and supplies the element counts shown in
        /// status texts.
        /// </summary>
        private UnifiedAnalysisResponse _lastResult;
        /// <summary>
        /// Exists only while a turn is streaming. SendAsync creates it and disposes and nulls it in
        /// its finally block, so the cancel command, ClearHistory and LoadHistoryDay have nothing
        /// to cancel between turns.
        /// </summary>
        private CancellationTokenSource _streamCts;
        /// <summary>
        /// Names the project whose saved chat history is listed, loaded and resumed, and appears in
        /// both exports. It is null until the first analysis; the history calls pass an empty
        /// string in that case.
        /// </summary>
        private string _projectName;

        /// <summary>
        /// Both this field and _eventMap must be set, through SetCommandSystem, for turns to take
        /// the tool path. If either is null, SendAsync streams plain replies with no tools offered.
        /// </summary>
        private CommandDispatcher _dispatcher;
        /// <summary>
        /// Maps a tool name to a pair. Trigger starts the work in Revit; Done returns a task that
        /// completes when that work has finished. A tool name with no entry here is answered with
        /// an error JSON before the dispatcher is even asked to prepare it.
        /// </summary>
        private Dictionary<string, (Func<Task> Trigger, Func<CancellationToken, Task> Done)> _eventMap;
        private bool _deterministicTurn; // true when the user clicked a feature tile

        // Structural layout rounds within one turn, shown in the live status line.
        private int _layoutRound;
        /// <summary>
        /// Used only to label the live status rounds. The preview limit the model is told to obey
        /// is written separately as a literal in the system prompt, so the two numbers have to be
        /// changed together.
        /// </summary>
        private const int MaxRounds = 4;
        /// <summary>
        /// Decided once per user turn from the text typed, and read by Say, so every live status
        /// line of that turn stays in the same language.
        /// </summary>
        private bool _replyInArabic;

        // A tool call whose completion is still outstanding in Revit.
        private (string Name, Task Done)? _pendingTool;

        /// <summary>
        /// These three names must equal the name fields of the built-in tool definitions at the end
        /// of the class. ExecuteToolCoreAsync and ExtractToolBadge route and label by these
        /// constants, while the definitions spell the names as separate literals.
        /// </summary>
        internal const string RememberPreferenceToolName = "remember_preference";
        internal const string ForgetPreferenceToolName = "forget_preference";
        internal const string SuggestFollowupsToolName = "suggest_followups";

        /// <summary>
        /// Null until SetMappingImprovementHost runs. While it is null, the three mapping tools are
        /// neither offered to the model nor routed in ExecuteToolCoreAsync, and the mapping
        /// guidance is left out of the system prompt.
        /// </summary>
        private MappingImprovementSession _mappingSession;
        private ICommand _dismissProposalCommand;

        /// <summary>
        /// True from the moment SendAsync adds the streaming bubble until its finally block runs.
        /// CanSend and the cancel command's CanExecute both read it.
        /// </summary>
        public bool IsStreaming
        {
            get => _isStreaming;
            // The setter also raises CanSend, because CanSend reads this flag and has no setter of
            // its own.
            private set { _isStreaming = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanSend)); }
        }

        /// <summary>
        /// Initial text shown before any client or analysis arrives. SetClient,
        /// OnAnalysisResultReceived and each finished turn replace it.
        /// </summary>
        private string _statusText = "No analysis loaded yet. Run an analysis first.";
        public string StatusText
        {
            get => _statusText;
            private set { _statusText = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Lets other classes in the assembly write a message into the status line. The next turn,
        /// analysis or history action replaces it.
        /// </summary>
        internal void SetDiagnosticStatus(string message) => StatusText = message;

        private bool _isStreaming;

        private string _liveStatus;
        /// <summary>
        /// Set only while structural tools run quietly, before and after each one, and reset to
        /// null when the turn ends. The panel forwards it to its web renderer as a status message.
        /// </summary>
        public string LiveStatus
        {
            get => _liveStatus;
            private set { _liveStatus = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Chooses one reply format for the whole pipeline. The system prompt asks for HTML or
        /// Markdown accordingly, and every cancel, error, running-line and badge text this class
        /// appends to the assistant message follows the same choice. In HTML mode, exception
        /// messages and badges are HTML-encoded before they are inserted.
        /// </summary>
        public bool UseHtmlFormat { get; set; } = false;

        /// <summary>
        /// The tile list shown in the panel. Pressing a tile sends its Prompt as a normal user
        /// turn.
        /// </summary>
        public IReadOnlyList<FeatureTileDefinition> FeatureTiles { get; } = BrasaVan.AI.Models.FeatureTiles.All;

        // ── Avatar mood ───────────────────────────────────────────────
        private AvatarMood _mood = AvatarMood.Idle;
        /// <summary>
        /// Thinking while a turn streams. At the end of a turn it becomes Happy when an analysis is
        /// loaded and Idle otherwise, Concerned after a cancel, and Error after a failure.
        /// OnAnalysisResultReceived sets Happy, and ClearHistory and LoadHistoryDay set Idle.
        /// </summary>
        public AvatarMood Mood
        {
            get => _mood;
            private set { _mood = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Optional hook that supplies the project's capacity-ratio thresholds, passed
        /// into the analysis context the AI reads.
        /// </summary>
        public Func<IReadOnlyList<double>> RatingThresholds { get; set; }

        // ── User profile ──────────────────────────────────────────────
        private string _userDisplayName;
        /// <summary>
        /// The logged-in user's display name, injected by the host panel. Lets Zaki
        /// address the user by first name.
        /// </summary>
        public string UserDisplayName
        {
            get => _userDisplayName;
            // The setter also raises UserFirstName, which is derived from this value.
            set { _userDisplayName = value; OnPropertyChanged(); OnPropertyChanged(nameof(UserFirstName)); }
        }

        /// <summary>
        /// Takes the text before the first space after trimming, so "  First Last " gives "First".
        /// A null, empty or all-blank name gives "there", so the prompt's greeting still reads
        /// naturally. The value is inserted into the system prompt on every request.
        /// </summary>
        public string UserFirstName =>
            string.IsNullOrWhiteSpace(_userDisplayName)
                ? "there"
                : _userDisplayName.Trim().Split(' ')[0];

        // ── Document attachment (internal regulations) ─────────────────
        private AttachedDocument _attachedDocument;
        /// <summary>
        /// Changes only through UploadDocument, RemoveDocument and ClearHistory. Each of them
        /// raises both document properties and, where a command depends on it, re-queries commands
        /// so the remove button updates.
        /// </summary>
        public bool HasAttachedDocument => _attachedDocument != null;
        public string AttachedDocumentName => _attachedDocument?.FileName;

        // ── Analysis state ────────────────────────────────────────────
        private bool _hasResult;
        /// <summary>
        /// _hasResult is set to true in OnAnalysisResultReceived and never reset. Once an analysis
        /// has arrived, tiles stay available for the life of the view model.
        /// </summary>
        public bool HasResult => _hasResult;
        public bool HasNoResult => !_hasResult;
        /// <summary>
        /// Requires a client and no turn in progress. SendAsync checks this again itself, so paths
        /// that do not consult CanExecute first still cannot start a second turn.
        /// </summary>
        public bool CanSend => _client != null && !IsStreaming;

        /// <summary>
        /// Every command is created here except ShowMessagesCommand and DismissProposalCommand,
        /// which are created lazily. Asynchronous work is started with a discarded task. SendAsync
        /// and SubmitTicketAsync report their failures in the chat or in the ticket status text
        /// instead of through the command.
        /// </summary>
        public AIChatViewModel()
        {
            SendCommand = new RelayCommand(_ => _ = SendAsync(), _ => CanSend);
            // Needs both a loaded analysis and CanSend. The parameter is expected to be the
            // pressed tile; anything else becomes null, which OnTilePressed ignores.
            TilePressedCommand = new RelayCommand(p => _ = OnTilePressed(p as FeatureTileDefinition), _ => HasResult && CanSend);
            // Cancels the running turn's token. The cancellation surfaces in SendAsync as an
            // OperationCanceledException, and SendAsync marks the reply as cancelled.
            CancelStreamCommand = new RelayCommand(_ => _streamCts?.Cancel(), _ => IsStreaming);
            // Always enabled. ClearHistory works whether or not a turn is running, and cancels one
            // if so.
            ClearHistoryCommand = new RelayCommand(_ => ClearHistory(), null);
            // Both exports are enabled only while the chat has messages; each method also returns
            // early on an empty list.
            ExportToClipboardCommand = new RelayCommand(_ => ExportToClipboard(), _ => HasMessages);
            ExportToHtmlCommand = new RelayCommand(_ => ExportToHtml(), _ => HasMessages);
            ShowHelpCommand = new RelayCommand(_ => _ = SendHelpAsync(), _ => CanSend);
            // Opens a file picker. A failed load is reported in the chat rather than disabling the
            // command.
            UploadDocumentCommand = new RelayCommand(_ => UploadDocument(), null);
            RemoveDocumentCommand = new RelayCommand(_ => RemoveDocument(), _ => HasAttachedDocument);
            // Disabled while a submission is in flight. SubmitTicketAsync re-queries commands when
            // it sets and clears the flag, so the button state follows.
            SubmitTicketCommand = new RelayCommand(_ => _ = SubmitTicketAsync(), _ => !IsSubmittingTicket);
            AttachTicketScreenshotCommand = new RelayCommand(_ => AttachTicketScreenshot(), null);
            RemoveTicketScreenshotCommand = new RelayCommand(_ => RemoveTicketScreenshot(), _ => HasTicketScreenshot);
            NewTicketCommand = new RelayCommand(_ => StartNewTicket(), null);
            // Sends a chip's text straight away, replacing whatever was in the input box. A null,
            // non-string or blank parameter does nothing.
            UseSuggestionCommand = new RelayCommand(p =>
            {
                var text = p as string;
                if (text == null || string.IsNullOrWhiteSpace(text)) return;
                InputText = text;
                _ = SendAsync();
            }, _ => CanSend);

            // The Has* flags are computed from the collections, so each collection change raises
            // the matching flag for the bindings.
            Messages.CollectionChanged += (_, __) => OnPropertyChanged(nameof(HasMessages));
            Suggestions.CollectionChanged += (_, __) => OnPropertyChanged(nameof(HasSuggestions));
            ProposalGroups.CollectionChanged += (_, __) => OnPropertyChanged(nameof(HasProposal));
        }

        /// <summary>
        /// Passing null makes the assistant unavailable: CanSend turns false and the status says
        /// so. With a client, the status reports the loaded element count when an analysis is
        /// present, or asks for an analysis otherwise.
        /// </summary>
        public void SetClient(ClaudeStreamingClient client)
        {
            _client = client;
            // Raised explicitly because CanSend reads _client and has no setter.
            OnPropertyChanged(nameof(CanSend));
            StatusText = _client != null
                ? (_hasResult
                    ? $"Ready - {_lastResult?.Elements?.Count ?? 0} elements loaded"
                    : "Ready - run an analysis to load data.")
                : "AI assistant unavailable. Check API connectivity.";
        }

        /// <summary>
        /// Handles both the first analysis and later ones. On the first, both histories are
        /// normally empty, so today's saved conversation for this project may be restored into
        /// them. On later ones only the model history is cleared. The next request then carries the
        /// new analysis without earlier answers built on old data, while the visible chat keeps its
        /// messages and gains an update note.
        /// </summary>
        public void OnAnalysisResultReceived(UnifiedAnalysisResponse result, string projectName)
        {
            // Captured before _hasResult is set, so it tells a first analysis apart from a
            // repeated one.
            bool hadResult = _hasResult;
            _lastResult = result;
            _projectName = projectName;
            _hasResult = true;
            // The store is given the project first; the day list read next and today's session
            // looked up after it both use the new project name.
            _historyStore.SetProject(projectName);
            RefreshHistoryDays();
            // Resuming is tried only on the first analysis; after that the left side of &&
            // short-circuits it away. TryResumeTodaySession also refuses when either history
            // already has content.
            bool resumed = !hadResult && TryResumeTodaySession();

            if (hadResult)
            {
                // Only the model-facing history is cleared here. The visible messages stay on
                // screen but are no longer sent as context.
                _history.Clear();
                Messages.Add(new ChatMessage
                {
                    Role = "assistant",
                    Text = $"✓ **Analysis updated** - {result.Elements?.Count ?? 0} elements loaded. My context has been refreshed with the latest model data.",
                });
            }

            // HasResult and HasNoResult have no setter, so they are raised by hand after
            // _hasResult changed.
            OnPropertyChanged(nameof(HasResult));
            OnPropertyChanged(nameof(HasNoResult));
            Mood = AvatarMood.Happy;
            // The status mentions the resume only when a saved session was actually restored
            // above.
            StatusText = resumed
                ? $"Ready - {result.Elements?.Count ?? 0} elements loaded. Resumed today's conversation."
                : $"Ready - {result.Elements?.Count ?? 0} elements loaded";
            // Tiles' CanExecute reads HasResult, so WPF is asked to re-query commands now that it
            // has changed.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Adds the note to the visible chat only; it is not written into the model history. With
        /// no analysis loaded it does nothing.
        /// </summary>
        public void AddStaleStructuralNote()
        {
            if (!_hasResult) return;
            Messages.Add(new ChatMessage
            {
                Role = "assistant",
                Text = "⚠\uFE0F **Structural data may be stale**: capacity ratios (CR) shown above reflect the previous analysis. If you have changed element geometry since then, re-run the structural analysis to get updated CR values before asking me structural questions.",
            });
        }

        /// <summary>
        /// Runs one user turn end to end. The user message and an empty streaming assistant message
        /// are added first, and the reply is streamed into that assistant message. Cancellation,
        /// API errors and any other exception each leave a readable note in that message instead of
        /// propagating. Whatever happens, the finally block restores the idle state and saves the
        /// transcript.
        /// </summary>
        private async Task SendAsync()
        {
            // Re-checked here because tiles, help and chips call in directly, and the panel's
            // Enter key executes the command without consulting CanExecute. Blank input is
            // dropped.
            if (!CanSend || string.IsNullOrWhiteSpace(InputText)) return;

            var userText = InputText.Trim();
            // Cleared before streaming starts, so the box is free at once and a repeated send
            // finds nothing to send.
            InputText = string.Empty;
            _deterministicTurn = false;

            // Chips from the previous reply no longer apply once the user has said something new.
            if (Suggestions.Count > 0)
            {
                Suggestions.Clear();
                OnPropertyChanged(nameof(HasSuggestions));
            }

            Messages.Add(new ChatMessage { Role = "user", Text = userText });
            // Added before the request is built. Both streaming paths send _history.Messages, so
            // the new question is the last user message the model sees.
            _history.AddUserMessage(userText);
            // Resets the counter that LiveStatusBefore increments on each checking preview, so
            // rounds are counted per turn and restart at 1.
            _layoutRound = 0;
            // Any character in the Unicode Arabic block (U+0600 to U+06FF) switches this turn's
            // live status lines to the Arabic texts. A message with no such character uses the
            // English ones.
            _replyInArabic = userText.Any(ch => ch >= '\u0600' && ch <= '\u06FF');

            // Created empty and marked as streaming. Both run methods write the growing reply into
            // its Text, and the panel re-renders the bubble on each change.
            var assistantMsg = new ChatMessage { Role = "assistant", Text = "", IsStreaming = true };
            Messages.Add(assistantMsg);

            IsStreaming = true;
            StatusText = "Zaki is thinking…";
            Mood = AvatarMood.Thinking;
            // A fresh source per turn, so a cancel aimed at an earlier turn cannot affect this
            // one.
            _streamCts = new CancellationTokenSource();
            // The default end mood; each catch below overwrites it.
            var endMood = _hasResult ? AvatarMood.Happy : AvatarMood.Idle;

            try
            {
                // The tool path needs both halves of the command system; otherwise the reply is
                // streamed without tools.
                if (_dispatcher != null && _eventMap != null)
                    await RunWithToolsAsync(assistantMsg, _streamCts.Token);
                else
                    await RunPlainAsync(assistantMsg, _streamCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Keeps whatever text had already streamed and appends a cancelled marker; an
                // empty reply becomes a single cancelled note instead. This branch also catches
                // the cancellation thrown from the rate-limit countdown and from waiting on a
                // Revit tool.
                if (UseHtmlFormat)
                    assistantMsg.Text = string.IsNullOrEmpty(assistantMsg.Text)
                        ? "<p><em>Response cancelled.</em></p>"
                        : assistantMsg.Text + "<p><em>[cancelled]</em></p>";
                else
                    assistantMsg.Text = string.IsNullOrEmpty(assistantMsg.Text)
                        ? "_Response cancelled._"
                        : assistantMsg.Text + "\n\n_[cancelled]_";
                endMood = AvatarMood.Concerned;
            }
            catch (ClaudeApiException ex)
            {
                // Replaces any partial reply with the error. It is reached only when the single
                // rate-limit retry is already spent, or when the error is not a rate limit,
                // because the run methods catch the first rate-limit failure themselves.
                assistantMsg.Text = UseHtmlFormat
                    ? "<p><strong>Error:</strong> " + WebUtility.HtmlEncode(ex.Message) + "</p>"
                    : "**Error:** " + ex.Message;
                endMood = AvatarMood.Error;
            }
            catch (Exception ex)
            {
                // Any other exception, including a failure inside a tool that ExecuteToolAsync
                // rethrows, ends the turn with this message.
                assistantMsg.Text = UseHtmlFormat
                    ? "<p><strong>Unexpected error:</strong> " + WebUtility.HtmlEncode(ex.Message) + "</p>"
                    : "**Unexpected error:** " + ex.Message;
                endMood = AvatarMood.Error;
            }
            finally
            {
                // Runs on every outcome. LiveStatus is cleared so a leftover structural round line
                // does not stay visible, and the bubble's IsStreaming turns false so the renderer
                // can finish it.
                LiveStatus = null;
                assistantMsg.IsStreaming = false;
                IsStreaming = false;
                Mood = endMood;
                // Returns the status line to its ready text; any QuietStatus label was already
                // restored by ExecuteQuietBatchAsync.
                StatusText = _hasResult
                    ? $"Ready - {_lastResult?.Elements?.Count ?? 0} elements loaded"
                    : "Ready";
                // Disposed and nulled here, so the cancel command and the history actions find
                // nothing to cancel once the turn is over.
                _streamCts?.Dispose();
                _streamCts = null;
                // Saved last, so the snapshot includes this turn's final, cancelled or error text.
                PersistTranscript();
            }
        }

        /// <summary>
        /// Matches on lower-cased substrings, so plurals and longer words also count. "add beams on
        /// level 2" is true through the verb "add" and the noun "beam". "what is a beam?" is false
        /// because no listed verb appears. Any listed phrase alone is enough, for example "explain
        /// the structural system". Null or blank text is false.
        /// </summary>
        internal static bool LooksLikeStructuralDesignRequest(string userText)
        {
            if (string.IsNullOrWhiteSpace(userText)) return false;

            var text = userText.ToLowerInvariant();
            if (StructuralDesignPhrases.Any(p => text.Contains(p))) return true;
            // A verb needs a noun in the same text; neither list matches on its own.
            return StructuralDesignVerbs.Any(v => text.Contains(v))
                && StructuralDesignNouns.Any(n => text.Contains(n));
        }

        /// <summary>
        /// Streams one reply without tools. Each token is appended to a local builder and the whole
        /// text is assigned to the message again, so the bubble always holds the complete reply so
        /// far.
        /// </summary>
        private async Task RunPlainAsync(ChatMessage assistantMsg, CancellationToken ct)
        {
            var sb = new StringBuilder();
            // Progress<T> captures the synchronization context it is created on, so when SendAsync
            // runs from a UI command the callbacks update the bubble on the UI thread.
            var progress = new Progress<string>(token =>
            {
                sb.Append(token);
                assistantMsg.Text = sb.ToString();
            });

            // At most one retry. The first rate-limit or overload failure waits out the countdown
            // and restarts the stream from scratch with the partial text cleared. A second such
            // failure, or any other API error, goes on to SendAsync.
            bool retried = false;
            while (true)
            {
                try
                {
                    // The system prompt and the analysis context are rebuilt for this call, and
                    // again on a retry.
                    await _client.StreamAsync(BuildSystemPrompt(), _history.Messages, progress, 2048, ct, BuildAnalysisContextBlock());
                    // Only a completed reply is stored; a stream that fails or is cancelled does
                    // not reach this line.
                    _history.SetLastAssistantMessage(sb.ToString());
                    break;
                }
                catch (ClaudeApiException ex) when (!retried && IsRateLimit(ex))
                {
                    retried = true;
                    // Cleared so the restarted stream does not append to the tokens of the failed
                    // attempt.
                    sb.Clear();
                    await CountdownRetryAsync(assistantMsg, ct);
                    assistantMsg.Text = "";
                }
            }
        }

        /// <summary>
        /// Streams a reply in which the model may call tools. The client hands each batch of tool
        /// requests to the callback, which runs them and returns one result string per request.
        /// Batches that include a structural tool run quietly, without badges; all others show a
        /// running line and then badges.
        /// </summary>
        private async Task RunWithToolsAsync(ChatMessage assistantMsg, CancellationToken ct)
        {
            var sb = new StringBuilder();
            // The offered tools are the dispatcher registry's definitions, the three built-in
            // tools and, only while a mapping session exists, the three mapping tools. A tool
            // missing from this list cannot be requested; ExecuteToolCoreAsync is what actually
            // routes each name.
            var tools = _dispatcher.Registry.All.Select(cmd => cmd.ToolDefinition).Cast<object>().ToList();
            tools.Add(SuggestFollowupsTool);
            tools.Add(RememberPreferenceTool);
            tools.Add(ForgetPreferenceTool);
            if (_mappingSession != null)
            {
                tools.Add(MappingImprovementTools.ProposeToolDefinition);
                tools.Add(MappingImprovementTools.StatusToolDefinition);
                tools.Add(MappingImprovementTools.ListToolDefinition);
            }

            // Built once per turn and reused on the rate-limit retry. It carries the trimmed
            // history plus the attached document, which the plain path does not send.
            var messages = BuildToolMessages();
            var progress = new Progress<string>(token =>
            {
                sb.Append(token);
                assistantMsg.Text = sb.ToString();
            });

            bool retried = false;
            while (true)
            {
                try
                {
                    await _client.StreamWithToolsAsync(
                        BuildSystemPrompt(),
                        messages,
                        tools,
                        progress,
                        (reqs, token) =>
                        {
                            // One structural tool in a batch is enough to run the whole batch
                            // quietly. Text streamed so far is wiped from both the bubble and the
                            // builder, so only the text that follows the structural rounds stays
                            // visible. The system prompt separately asks the model to write no
                            // text alongside such calls.
                            if (reqs.Any(r => QuietTools.Contains(r.Name)))
                            {
                                sb.Clear();
                                assistantMsg.Text = "";
                                return ExecuteQuietBatchAsync(reqs, token);
                            }
                            // Every other batch shows a running line in the bubble and then leaves
                            // badges after it.
                            return ExecuteToolBatchAsync(reqs, assistantMsg, token);
                        },
                        ct,
                        BuildAnalysisContextBlock(),
                        10);
                    // The displayed text is stored, including any badges appended by the tool
                    // batches, so the model sees those lines in later turns.
                    _history.SetLastAssistantMessage(assistantMsg.Text);
                    break;
                }
                catch (ClaudeApiException ex) when (!retried && IsRateLimit(ex))
                {
                    retried = true;
                    // Cleared so tokens streamed after the retry start a fresh reply.
                    sb.Clear();
                    // Captured after the builder is cleared but before the countdown overwrites
                    // the bubble, and put back when the countdown ends, so the bubble does not
                    // keep showing the countdown line.
                    var savedText = assistantMsg.Text;
                    await CountdownRetryAsync(assistantMsg, ct);
                    assistantMsg.Text = savedText.Length > 0 ? savedText : "";
                }
            }
        }

        // Structural tools run without a chat badge: only the status line moves.
        private async Task<IReadOnlyList<string>> ExecuteQuietBatchAsync(IReadOnlyList<ToolUseRequest> reqs, CancellationToken ct)
        {
            // The status line is borrowed for each tool's English label and restored in the
            // finally block, even when cancellation ends the batch part-way.
            var thinking = StatusText;
            // One slot per request, filled in order, so result i always belongs to request i.
            var results = new string[reqs.Count];
            try
            {
                for (int i = 0; i < reqs.Count; i++)
                {
                    // StatusText takes the English label from QuietStatus, while LiveStatus takes
                    // the language-matched text from LiveStatusBefore. A checking preview also
                    // advances the round counter in that call, before the tool runs.
                    StatusText = QuietStatus(reqs[i].Name);
                    LiveStatus = LiveStatusBefore(reqs[i]);
                    try
                    {
                        results[i] = await ExecuteToolCoreAsync(reqs[i], ct);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown untouched so the turn stops; later requests in
                        // the batch do not run.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure becomes that tool's result, so the model can see it
                        // and react, and the remaining tools still run.
                        results[i] = JsonConvert.SerializeObject(new { error = ex.Message, success = false });
                    }
                    // LiveStatusAfter returns null for anything but a counted preview; in that
                    // case the before-text stays on screen.
                    LiveStatus = LiveStatusAfter(reqs[i], results[i]) ?? LiveStatus;
                    // The full result is logged before compaction, so the log keeps detail the
                    // model does not receive.
                    RecordStructuralResult(reqs[i], results[i]);
                    // Only the compacted form is returned to the model.
                    results[i] = ToolResultCompactor.ForModel(reqs[i].Name, results[i]);
                }
            }
            finally
            {
                StatusText = thinking;
            }
            // Reached only when no cancellation escaped the loop; every slot has been filled by
            // then.
            return results;
        }

        // Appends each structural tool call and its full result next to the session log.
        private static void RecordStructuralResult(ToolUseRequest req, string result)
        {
            // Writes one JSON line per call to a file beside the current session log, named after
            // the log's base name with "_structural.jsonl" appended; a log "session.log" gets
            // "session_structural.jsonl" in the same folder. Nothing is written while the logger
            // has no path. Each line holds the local time, the tool name, its input and its
            // result.
            try
            {
                var logPath = DortaRex.Instance.CurrentSessionLogPath;
                if (string.IsNullOrEmpty(logPath)) return;

                var structuralPath = Path.Combine(Path.GetDirectoryName(logPath),
                    Path.GetFileNameWithoutExtension(logPath) + "_structural.jsonl");

                // A result that is valid JSON is embedded as structured data; anything else is
                // stored as a JSON string, so every line remains valid JSON either way.
                JToken parsed;
                try
                {
                    parsed = JToken.Parse(result);
                }
                catch
                {
                    parsed = result;
                }

                // Any failure here, in building the path or in the write, is swallowed by the
                // empty catch below, so logging can never fail the tool round.
                File.AppendAllText(structuralPath,
                    JsonConvert.SerializeObject(new
                    {
                        time = DateTime.Now.ToString("HH:mm:ss"),
                        tool = req.Name,
                        input = req.Input,
                        result = parsed,
                    }) + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The preview tool is handled first because it alone counts rounds. A preview with
        /// commit_dry_run=true only draws the last dry run and is not counted. Any other preview
        /// increments _layoutRound, so the third checking preview of a turn shows "Round 3 of 4:
        /// checking the layout…" in English.
        /// </summary>
        private string LiveStatusBefore(ToolUseRequest req)
        {
            if (req.Name == "preview_structural_members")
            {
                // A missing input or a missing flag counts as false.
                if (req.Input?["commit_dry_run"]?.Value<bool>() ?? false)
                    return Say("بيرسم الـ layout…", "Drawing the layout…");

                _layoutRound++;
                return Say($"الجولة {_layoutRound} من {MaxRounds}: بيراجع الـ layout…",
                           $"Round {_layoutRound} of {MaxRounds}: checking the layout…");
            }

            switch (req.Name)
            {
                // The guarded case has to stay above the plain inspect case, because a switch
                // takes the first case label that matches.
                case "inspect_structural_geometry" when (req.Input?["spacing_only"]?.Value<bool>() ?? false):
                    return Say("بيشوف الـ spacing…", "Checking the column spacing…");
                case "inspect_structural_geometry":
                case "read_structural_geometry":
                    return Say("بيقرا الموديل…", "Reading the model…");
                case "create_structural_members":
                case "create_structural_system":
                    return Say("بينشئ العناصر…", "Creating the structure…");
                case "clear_structural_preview":
                    return Say("بيمسح الـ preview…", "Clearing the preview…");
                // Every other tool name, including the structural system tools, falls to this
                // generic text.
                default:
                    return Say("بيجهز الـ preview…", "Preparing the preview…");
            }
        }

        /// <summary>
        /// Reports only after a counted preview whose result yields an error count through
        /// ToolResultCompactor.ErrorCount; otherwise it returns null and the before-text stays.
        /// With _layoutRound at 2 and 3 errors the English text is "Round 2 of 4: 3 error(s) left —
        /// fixing…". From round 4 onward, remaining errors are reported as the best layout being
        /// drawn instead.
        /// </summary>
        private string LiveStatusAfter(ToolUseRequest req, string result)
        {
            if (req.Name != "preview_structural_members" || (req.Input?["commit_dry_run"]?.Value<bool>() ?? false))
                return null;

            int? errorCount = ToolResultCompactor.ErrorCount(result);
            // No count in the result means nothing new to say.
            if (!errorCount.HasValue) return null;

            int errors = errorCount.Value;
            if (errors == 0)
                return Say($"الجولة {_layoutRound} من {MaxRounds}: مفيش أخطاء",
                           $"Round {_layoutRound} of {MaxRounds}: no errors");

            // Once the round counter reaches MaxRounds, the text changes from fixing to drawing
            // the best layout.
            return _layoutRound >= MaxRounds
                ? Say($"الجولة {_layoutRound} من {MaxRounds}: باقي {errors} خطأ — بيرسم أحسن layout…",
                      $"Round {_layoutRound} of {MaxRounds}: {errors} error(s) left — drawing the best layout…")
                : Say($"الجولة {_layoutRound} من {MaxRounds}: باقي {errors} خطأ — بيصلحها…",
                      $"Round {_layoutRound} of {MaxRounds}: {errors} error(s) left — fixing…");
        }

        /// <summary>
        /// Chooses between the two texts by the language of this turn's user message.
        /// </summary>
        private string Say(string arabic, string english) => _replyInArabic ? arabic : english;

        /// <summary>
        /// English-only labels for StatusText. Any tool name not listed, the previews included,
        /// gets the default label.
        /// </summary>
        private static string QuietStatus(string toolName)
        {
            switch (toolName)
            {
                case "inspect_structural_geometry":
                case "read_structural_geometry":
                    return "Reading the model…";
                case "create_structural_members":
                case "create_structural_system":
                    return "Creating the structure…";
                case "clear_structural_preview":
                    return "Clearing the preview…";
                default:
                    return "Preparing the structural preview…";
            }
        }

        /// <summary>
        /// Runs one tool request and always returns a JSON string for the model. Suggestion and
        /// memory tools, and the mapping tools while a session exists, are answered in process.
        /// Everything else goes through the dispatcher and the Revit trigger/completion pair, with
        /// a per-tool timeout and a guard against overlapping Revit calls. Foreseen failures come
        /// back as JSON with an error and success=false; cancellation and unexpected exceptions
        /// escape to the batch methods.
        /// </summary>
        private async Task<string> ExecuteToolCoreAsync(ToolUseRequest req, CancellationToken ct)
        {
            if (req.Name == SuggestFollowupsToolName)
                return CaptureFollowupSuggestions(req.Input);

            if (req.Name == RememberPreferenceToolName)
            {
                // A missing note is treated as empty text. The success flag is whatever the memory
                // store reports, and the echoed note is trimmed.
                var note = req.Input?["note"]?.ToString() ?? "";
                var saved = _memory.Add(note);
                return JsonConvert.SerializeObject(new { success = saved, remembered = note.Trim() });
            }

            if (req.Name == ForgetPreferenceToolName)
                return JsonConvert.SerializeObject(new { success = true, removed = _memory.Forget(req.Input?["match"]?.ToString()) });

            // The three mapping tools are routed only while a mapping session exists; without one
            // they fall through to the event-map lookup and get its error.
            if (_mappingSession != null && req.Name == "propose_mapping_improvements")
                return await ProposeMappingImprovementsAsync(req.Input, ct);

            if (_mappingSession != null && req.Name == "get_mapping_improvement_status")
                return MappingImprovementStatusJson();

            if (_mappingSession != null && req.Name == "list_mapping_rows")
                return MappingImprovementTools.ListResultJson(_mappingSession.CurrentRows(), req.Input);

            // Reached only on the tool path, where both are normally set; kept so a dispatched
            // name never meets a null map.
            if (_dispatcher == null || _eventMap == null)
                return JsonConvert.SerializeObject(new { error = "No command system available.", success = false });

            // Checked before Prepare, so a tool without a registered event never reaches the
            // dispatcher.
            if (!_eventMap.TryGetValue(req.Name, out var handlers))
                return JsonConvert.SerializeObject(new { error = "No ExternalEvent registered for: " + req.Name, success = false });

            // Computed before the pending check, so the earlier call is given this call's timeout
            // to finish.
            var timeout = ToolTimeout(req.Name);

            // A previous call that timed out may still be running in Revit: wait for it first.
            var pending = _pendingTool;
            // The earlier call is given up to this call's own timeout to finish. If it still has
            // not finished, nothing new is triggered and the model is told not to resend the call.
            // If it has finished, the slot is cleared.
            if (pending.HasValue && !await Finished(pending.Value.Done, timeout, ct))
                return JsonConvert.SerializeObject(new
                {
                    error = "Revit is still working on the earlier '" + pending.Value.Name + "' call. Wait for it, then try again — do not send the same call twice.",
                    success = false,
                });
            _pendingTool = null;

            IRevitAICommand command = null;
            // Prepare hands back the command, prepared with the tool input and the last analysis,
            // before anything is triggered. A false return therefore triggers nothing on the Revit side.
            if (!_dispatcher.Prepare(req.Name, req.Input, _lastResult, out command))
                return JsonConvert.SerializeObject(new { error = "Unknown command: " + req.Name, success = false });

            // Trigger is awaited first. Done is then started with CancellationToken.None, so the
            // wait for Revit is not tied to the user's cancel. The task is kept in _pendingTool
            // until it is seen to finish, so a later call can wait on it.
            await handlers.Trigger();
            var done = handlers.Done(CancellationToken.None);
            _pendingTool = (req.Name, done);

            // On a timeout _pendingTool stays set, and the next Revit tool waits for this one
            // first. The error text contains "timed out", which ExtractToolBadge turns into a
            // clock badge.
            if (!await Finished(done, timeout, ct))
                return JsonConvert.SerializeObject(new
                {
                    error = $"Tool '{req.Name}' timed out after {timeout.TotalSeconds:0} seconds. Revit may be busy or in a modal dialog. The data could not be retrieved: please try again.",
                    success = false,
                });

            // Cleared only once the work is known to be complete. The result is then read from the
            // prepared command, after Revit has finished with it.
            _pendingTool = null;
            return command.GetResultJson();
        }

        /// <summary>
        /// Case-sensitive substring test on the tool name: "preview_structural_members" gets 120
        /// seconds and "highlight_elements" gets 15.
        /// </summary>
        private static TimeSpan ToolTimeout(string name) =>
            name.IndexOf("structural", StringComparison.Ordinal) >= 0
                ? TimeSpan.FromSeconds(120)
                : TimeSpan.FromSeconds(15);

        /// <summary>
        /// True when the task completes before the timeout. An already completed task returns at
        /// once without starting a delay. If ct is cancelled, the delay ends first and
        /// ThrowIfCancellationRequested turns that into an OperationCanceledException, so a cancel
        /// is never reported as a timeout. The watched task itself is not awaited, so its own
        /// exception does not surface here.
        /// </summary>
        private static async Task<bool> Finished(Task task, TimeSpan timeout, CancellationToken ct)
        {
            if (task.IsCompleted) return true;
            var first = await Task.WhenAny(task, Task.Delay(timeout, ct));
            ct.ThrowIfCancellationRequested();
            return first == task;
        }

        /// <summary>
        /// Shows a running line under the text so far while the tool runs, then replaces that line
        /// with the tool's badge, or with nothing when the badge is empty. On an exception the
        /// bubble goes back to its earlier text and the exception propagates.
        /// </summary>
        private async Task<string> ExecuteToolAsync(ToolUseRequest req, ChatMessage assistantMsg, CancellationToken ct)
        {
            // Kept so both the success and failure paths can rebuild the text without the running
            // line.
            var originalText = assistantMsg.Text;
            assistantMsg.Text = UseHtmlFormat
                ? originalText + "<p><em>⚙ Running <code>" + req.Name + "</code>…</em></p>"
                : originalText + "\n\n_⚙ Running `" + req.Name + "`…_";
            try
            {
                var result = await ExecuteToolCoreAsync(req, ct);
                var badge = ExtractToolBadge(req.Name, result);
                // The badge replaces the running line instead of being added after it; in HTML
                // mode it is encoded and wrapped in a paragraph.
                assistantMsg.Text = UseHtmlFormat
                    ? originalText + (badge.Length > 0 ? "<p><em>" + WebUtility.HtmlEncode(badge) + "</em></p>" : "")
                    : originalText + (badge.Length > 0 ? "\n\n_" + badge + "_" : "");
                return result;
            }
            catch
            {
                assistantMsg.Text = originalText;
                throw;
            }
        }

        private async Task<IReadOnlyList<string>> ExecuteToolBatchAsync(IReadOnlyList<ToolUseRequest> reqs, ChatMessage assistantMsg, CancellationToken ct)
        {
            // A single request keeps ExecuteToolAsync's running indicator, and its exceptions
            // propagate. With several requests, each exception becomes that entry's result
            // instead, except the user's cancellation, which ends the batch.
            if (reqs.Count == 1)
            {
                var single = await ExecuteToolAsync(reqs[0], assistantMsg, ct);
                return new[] { single };
            }

            // Captured so the combined running line can be swapped for the badges once every
            // request has run.
            var originalText = assistantMsg.Text;
            var names = string.Join(", ", reqs.Select(r => "`" + r.Name + "`"));
            // One running line names every tool in the batch.
            assistantMsg.Text = originalText + $"\n\n_⚙ Running {reqs.Count} actions: {names}…_";

            var results = new string[reqs.Count];
            var badges = new List<string>();
            // Requests run one at a time in order. One request failing does not stop the later
            // ones, and results stay aligned with reqs; cancelling the turn stops the rest.
            for (int i = 0; i < reqs.Count; i++)
            {
                try
                {
                    results[i] = await ExecuteToolCoreAsync(reqs[i], ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // The running line is removed before the cancellation is rethrown. A
                    // cancellation that did not come from ct falls to the next catch and becomes
                    // that tool's error result.
                    assistantMsg.Text = originalText;
                    throw;
                }
                catch (Exception ex)
                {
                    results[i] = JsonConvert.SerializeObject(new { error = ex.Message, success = false });
                }
                // Badges are collected per tool, and empty badges are skipped.
                var badge = ExtractToolBadge(reqs[i].Name, results[i]);
                if (badge.Length > 0) badges.Add(badge);
            }

            // Badges are joined on one line with " · ", for example "✅ Filter applied · ⚠
            // `zoom_to_elements` failed". With no badges, the running line is simply removed.
            var combined = badges.Count > 0 ? string.Join(" · ", badges) : "";
            assistantMsg.Text = originalText + (combined.Length > 0 ? "\n\n_" + combined + "_" : "");
            return results;
        }

        /// <summary>
        /// Derives a one-line badge from a tool's JSON result. A result counts as failed when
        /// success is present and false, or when an error field is present. A failure whose error
        /// text, or message when there is no error, contains "timed out" in any case gets a clock
        /// badge. Successful results use the memory-tool wording first, then any message field,
        /// then a fixed label for known tools. An unknown tool without a message, or a result that
        /// is not a JSON object, gives an empty badge.
        /// </summary>
        private static string ExtractToolBadge(string toolName, string resultJson)
        {
            try
            {
                var json = JObject.Parse(resultJson);
                var success = json["success"];
                bool failed = success != null && !success.Value<bool>();

                if (failed || json["error"] != null)
                {
                    var error = json["error"]?.ToString() ?? json["message"]?.ToString() ?? "";
                    // ExecuteToolCoreAsync's timeout JSON for "highlight_elements" produces "⏱
                    // `highlight_elements` timed out" here.
                    if (error.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "⏱ `" + toolName + "` timed out";
                    return "⚠ `" + toolName + "` failed";
                }

                if (toolName == RememberPreferenceToolName)
                    return "✅ Remembered: " + json["remembered"]?.ToString();
                if (toolName == ForgetPreferenceToolName)
                    return "✅ Forgot " + json["removed"]?.ToString() + " note(s)";

                // A non-empty message from the tool takes precedence over the fixed labels below.
                var message = json["message"]?.ToString() ?? "";
                if (!string.IsNullOrEmpty(message)) return "✅ " + message;

                switch (toolName)
                {
                    case "highlight_elements": return "✅ Heat-map applied";
                    case "filter_elements": return "✅ Filter applied";
                    case "select_elements": return "✅ Elements selected";
                    case "isolate_elements": return "✅ Isolation applied";
                    case "clear_highlights": return "✅ View cleared";
                    case "zoom_to_elements": return "✅ Zoomed to elements";
                    case "select_by_level": return "✅ Level selection applied";
                    case "get_view_info": return "✅ View info retrieved";
                    case "suggest_optimization_for_element": return "✅ Optimisation analysis complete";
                    case "get_available_materials": return "✅ Material list retrieved";
                    case "flag_for_review": return "✅ Elements flagged for review";
                    case "read_log_file": return "✅ Log file read";
                    default: return "";
                }
            }
            catch
            {
                // Parse or conversion failures, such as a non-boolean success field, give no badge
                // rather than an error.
                return "";
            }
        }

        /// <summary>
        /// Looks only at the exception message: "rate_limit" or "overloaded" in any case, or the
        /// digits "529" anywhere in it.
        /// </summary>
        private static bool IsRateLimit(ClaudeApiException ex) =>
            ex.Message.IndexOf("rate_limit", StringComparison.OrdinalIgnoreCase) >= 0
            || ex.Message.IndexOf("529", StringComparison.Ordinal) >= 0
            || ex.Message.IndexOf("overloaded", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Waits about twelve seconds, rewriting the bubble every second with the time left, from
        /// "retrying in 12s…" down to "1s…". Cancellation is checked before each step and also ends
        /// the delay early, throwing an OperationCanceledException that SendAsync handles.
        /// </summary>
        private async Task CountdownRetryAsync(ChatMessage assistantMsg, CancellationToken ct)
        {
            for (int seconds = 12; seconds > 0; seconds--)
            {
                ct.ThrowIfCancellationRequested();
                assistantMsg.Text = UseHtmlFormat
                    ? $"<p><em>⏳ Rate limit reached: retrying in {seconds}s…</em></p>"
                    : $"_⏳ Rate limit reached: retrying in {seconds}s…_";
                await Task.Delay(1000, ct);
            }
        }

        /// <summary>
        /// Loads one file through DocumentAttachment.TryLoad. A failed load reports the error in
        /// the chat and leaves any current attachment untouched. A successful load replaces the
        /// current attachment. BuildToolMessages then sends it at the start of every tool-path
        /// request until RemoveDocument or ClearHistory drops it.
        /// </summary>
        private void UploadDocument()
        {
            var dialog = new OpenFileDialog
            {
                Title       = "Attach a regulations document for Zaki",
                Filter      = "Regulations Document (*.pdf;*.docx;*.txt;*.png;*.jpg;*.jpeg)|*.pdf;*.docx;*.txt;*.png;*.jpg;*.jpeg",
                Multiselect = false,
            };
            // ShowDialog returns a nullable bool; anything but true, including closing the dialog,
            // counts as cancel.
            if (dialog.ShowDialog() != true) return;

            var result = DocumentAttachment.TryLoad(dialog.FileName);
            if (!result.Success)
            {
                Messages.Add(new ChatMessage
                {
                    Role = "assistant",
                    Text = UseHtmlFormat
                        ? "<p><strong>Couldn't attach that file:</strong> " + WebUtility.HtmlEncode(result.Error) + "</p>"
                        : "**Couldn't attach that file:** " + result.Error,
                });
                return;
            }

            // Replaces any earlier attachment; only one document is attached at a time.
            _attachedDocument = result.Document;
            OnPropertyChanged(nameof(HasAttachedDocument));
            OnPropertyChanged(nameof(AttachedDocumentName));
            // RemoveDocumentCommand's CanExecute reads HasAttachedDocument, so commands are
            // re-queried.
            CommandManager.InvalidateRequerySuggested();

            Messages.Add(new ChatMessage
            {
                Role = "assistant",
                Text = UseHtmlFormat
                    ? "<p>📎 Attached <strong>" + WebUtility.HtmlEncode(_attachedDocument.FileName)
                      + "</strong>. I'll treat it as a binding constraint document for this conversation - ask me anything about it.</p>"
                    : "📎 Attached **" + _attachedDocument.FileName + "**. I'll treat it as a binding constraint document for this conversation, ask me anything about it.",
            });
        }

        private void RemoveDocument()
        {
            // No chat message is added here; later requests simply stop including the document.
            if (_attachedDocument == null) return;
            _attachedDocument = null;
            OnPropertyChanged(nameof(HasAttachedDocument));
            OnPropertyChanged(nameof(AttachedDocumentName));
            CommandManager.InvalidateRequerySuggested();
        }

        // ── Ticket / bug report form ───────────
        private string _ticketSubject = "";
        /// <summary>
        /// Bound to the form and validated only when SubmitTicketAsync runs; blank or whitespace
        /// text blocks submission.
        /// </summary>
        public string TicketSubject
        {
            get => _ticketSubject;
            set { _ticketSubject = value; OnPropertyChanged(); }
        }

        private string _ticketDescription = "";
        public string TicketDescription
        {
            get => _ticketDescription;
            set { _ticketDescription = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Default category, sent as given. Category and severity keep their last values after a
        /// successful submission, unlike subject and description.
        /// </summary>
        private string _ticketCategory = "Bug";
        public string TicketCategory
        {
            get => _ticketCategory;
            set { _ticketCategory = value; OnPropertyChanged(); }
        }

        private string _ticketSeverity = "Medium";
        public string TicketSeverity
        {
            get => _ticketSeverity;
            set { _ticketSeverity = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Both arguments are stored as given. SendAsync takes the tool path only while both are
        /// non-null, and calling this again swaps them for later turns.
        /// </summary>
        public void SetCommandSystem(CommandDispatcher dispatcher,
                                     Dictionary<string, (Func<Task> Trigger,
                                                         Func<CancellationToken, Task> Done)> eventMap)
        {
            _dispatcher = dispatcher;
            _eventMap = eventMap;
        }

        private string _reporterEmail;
        private string _reporterName;

        public string ReporterEmail
        {
            get => _reporterEmail;
            private set { _reporterEmail = value; OnPropertyChanged(); }
        }

        public string ReporterName
        {
            get => _reporterName;
            private set { _reporterName = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Injected by the host panel so the ticket carries the logged-in user's identity.
        /// </summary>
        public void SetReporterIdentity(string email, string name)
        {
            // Blank values become null rather than empty strings, which is what
            // EnsureReporterIdentity tests for.
            ReporterEmail = string.IsNullOrWhiteSpace(email) ? null : email.Trim();
            ReporterName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        }

        /// <summary>
        /// Called when the panel opens: a reporter without a name takes the logged-in user's
        /// display name, so the reporter card is filled before the survey has run.
        /// </summary>
        public void EnsureReporterIdentity()
        {
            // If UserDisplayName is blank too, the name stays null. The email is passed back as it
            // is, since it is already trimmed or null.
            if (ReporterName == null)
                SetReporterIdentity(ReporterEmail, UserDisplayName);
        }

        private int _selectedTab;
        /// <summary>The panel's tab: 0 the messages, 1 the bug report form.</summary>
        public int SelectedTab
        {
            get => _selectedTab;
            // The panel opens on tab 1 directly when it is used for bug reports only;
            // ShowMessagesCommand sets tab 0.
            set { _selectedTab = value; OnPropertyChanged(); }
        }

        private ICommand _showMessagesCommand;
        /// <summary>
        /// Created on first read and then reused.
        /// </summary>
        public ICommand ShowMessagesCommand =>
            _showMessagesCommand ??= new RelayCommand(_ => SelectedTab = 0, null);

        private AttachedTicketFile _ticketScreenshot;
        public bool HasTicketScreenshot => _ticketScreenshot != null;
        public string TicketScreenshotName => _ticketScreenshot?.FileName;

        private bool _isSubmittingTicket;
        /// <summary>
        /// Guards SubmitTicketAsync against re-entry and drives SubmitTicketCommand's CanExecute.
        /// </summary>
        public bool IsSubmittingTicket
        {
            get => _isSubmittingTicket;
            private set { _isSubmittingTicket = value; OnPropertyChanged(); }
        }

        private string _ticketStatusText;
        public string TicketStatusText
        {
            get => _ticketStatusText;
            private set { _ticketStatusText = value; OnPropertyChanged(); }
        }

        private bool _ticketSubmitted;
        public bool TicketSubmitted
        {
            get => _ticketSubmitted;
            // The setter also raises ShowTicketForm, which is derived from this value.
            private set { _ticketSubmitted = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowTicketForm)); }
        }

        public bool ShowTicketForm => !TicketSubmitted;

        private string _submittedTicketNumber;
        public string SubmittedTicketNumber
        {
            get => _submittedTicketNumber;
            private set { _submittedTicketNumber = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// A failed load keeps any screenshot already attached and shows the loader's error, or a
        /// generic text when it gave none. A successful load replaces the screenshot and clears the
        /// status.
        /// </summary>
        private void AttachTicketScreenshot()
        {
            var dialog = new OpenFileDialog
            {
                Title       = "Attach a screenshot for this bug report",
                Filter      = "Image (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
                Multiselect = false,
            };
            if (dialog.ShowDialog() != true) return;

            // The loader returns either a file or an error; a null file is treated as failure
            // whatever the error holds.
            var (file, error) = TicketAttachment.TryLoadScreenshot(dialog.FileName);
            if (file == null)
            {
                TicketStatusText = error ?? "Couldn't attach that screenshot.";
                return;
            }

            _ticketScreenshot = file;
            TicketStatusText = null;
            OnPropertyChanged(nameof(HasTicketScreenshot));
            OnPropertyChanged(nameof(TicketScreenshotName));
            // RemoveTicketScreenshotCommand's CanExecute reads HasTicketScreenshot, so commands
            // are re-queried.
            CommandManager.InvalidateRequerySuggested();
        }

        private void RemoveTicketScreenshot()
        {
            if (_ticketScreenshot == null) return;
            _ticketScreenshot = null;
            OnPropertyChanged(nameof(HasTicketScreenshot));
            OnPropertyChanged(nameof(TicketScreenshotName));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Returns to the form after a submission. Subject, description and screenshot were already
        /// cleared when the submission succeeded, while category and severity keep their last
        /// values.
        /// </summary>
        private void StartNewTicket()
        {
            TicketSubmitted = false;
            SubmittedTicketNumber = null;
            TicketStatusText = null;
        }

        /// <summary>
        /// Validates the form, bundles it with the zipped session log, the screenshot and version
        /// details, and submits it. The flag is set before any await and cleared in finally, so a
        /// second click cannot start a parallel submission. Every outcome ends either in
        /// TicketStatusText or, on success, in the submitted view.
        /// </summary>
        private async Task SubmitTicketAsync()
        {
            // Checked again here because the command's CanExecute is only re-evaluated when WPF
            // re-queries.
            if (IsSubmittingTicket) return;

            if (string.IsNullOrWhiteSpace(TicketSubject) || string.IsNullOrWhiteSpace(TicketDescription))
            {
                TicketStatusText = "Please fill in both a subject and a description before submitting.";
                return;
            }

            if (_ticketClient == null)
            {
                TicketStatusText = "Bug reporting is unavailable right now: check API connectivity.";
                return;
            }

            IsSubmittingTicket = true;
            TicketStatusText = null;
            CommandManager.InvalidateRequerySuggested();

            // A local copy, so a note about the log is added to what is sent, not to the text the
            // user typed.
            var description = TicketDescription;
            try
            {
                // A log that fails to zip does not stop the ticket; its reason is appended to the
                // description instead. When no reason is given, no note is added.
                var (logFile, logError) = TicketAttachment.TryZipCurrentSessionLog();
                if (logFile == null && !string.IsNullOrEmpty(logError))
                    description += "\n\n[Session log could not be attached automatically: " + logError + "]";

                // The subject is trimmed and the description is sent as built above. A missing log
                // or screenshot leaves both its name and its content fields null.
                var request = new TicketSubmitRequestDto
                {
                    ReporterEmail = ReporterEmail,
                    ReporterName = ReporterName,
                    Source = "Revit",
                    Category = TicketCategory,
                    Severity = TicketSeverity,
                    Subject = TicketSubject.Trim(),
                    Description = description,
                    AppVersion = GetAppVersion(),
                    EnvironmentInfo = GetEnvironmentInfo(),
                    LogFileName = logFile?.FileName,
                    LogFileContentBase64 = logFile?.ContentBase64,
                    ScreenshotFileName = _ticketScreenshot?.FileName,
                    ScreenshotContentBase64 = _ticketScreenshot?.ContentBase64,
                };

                // Sent with a default token, so cancelling a chat turn does not stop a submission
                // in progress.
                var result = await _ticketClient.SubmitAsync(request, default);
                if (result.Success)
                {
                    // On success, TicketSubmitted switches the view to the confirmation with the
                    // returned number, and the form fields are emptied so the next ticket starts
                    // blank.
                    TicketStatusText = null;
                    SubmittedTicketNumber = result.TicketNumber;
                    TicketSubmitted = true;
                    TicketSubject = "";
                    TicketDescription = "";
                    _ticketScreenshot = null;
                    OnPropertyChanged(nameof(HasTicketScreenshot));
                    // The screenshot field is cleared directly, so its two derived properties are
                    // raised by hand.
                    OnPropertyChanged(nameof(TicketScreenshotName));
                }
                else
                {
                    // A rejection without a message gets a generic text; either way the text shown
                    // is logged as a warning.
                    TicketStatusText = string.IsNullOrWhiteSpace(result.Message)
                        ? "Ticket submission failed. Please try again."
                        : result.Message;
                    DortaRex.Instance?.Warn("[AIChatViewModel] Ticket submission rejected: " + TicketStatusText);
                }
            }
            catch (TicketApiException ex)
            {
                // API failures show the exception message and are logged with the HTTP status
                // code, or "n/a" when there is none.
                TicketStatusText = ex.Message;
                DortaRex.Instance?.Error(
                    $"[AIChatViewModel] Ticket submission failed: {ex.Message} (status {ex.StatusCode?.ToString() ?? "n/a"})", null);
            }
            catch (Exception ex)
            {
                // Any other exception is shown with its message and logged in full.
                TicketStatusText = "Unexpected error: " + ex.Message;
                DortaRex.Instance?.Error($"[AIChatViewModel] Ticket submission threw unexpectedly: {ex}", null);
            }
            finally
            {
                IsSubmittingTicket = false;
                // Re-queries commands so the submit button re-enables.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// The version of the assembly that holds this class, or "unknown" when it has none.
        /// </summary>
        private static string GetAppVersion() =>
            Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";

        /// <summary>
        /// Built from the operating system version and the runtime version reported by Environment.
        /// </summary>
        private static string GetEnvironmentInfo() =>
            $"Windows {Environment.OSVersion.Version}, .NET {Environment.Version}";

        // Trims older turns in blocks of ten so the request stays small, always starting on a user turn.
        private List<object> BuildToolMessages()
        {
            int count = _history.Messages.Count;
            // Up to 19 messages are all sent. From 20 on, the start moves in steps of ten, keeping
            // between 10 and 19 of the latest messages: 20–29 messages start at index 10 and 30–39
            // at 20. With 25 messages the start is 10, so 15 are kept.
            int start = count <= 19 ? 0 : (count - 10) / 10 * 10;
            while (start < count - 1 && _history.Messages[start].Role != "user") start++;
            // The loop above moves the start forward past non-user messages, so the list opens on
            // a user turn. It stops at the last message, so a non-empty history always sends at
            // least one message.
            var recent = _history.Messages.Skip(start).ToList();

            var messages = new List<object>();
            // The document goes in as a synthetic user/assistant exchange ahead of the history, so
            // the model sees it first on every request, however far the history has been trimmed.
            if (_attachedDocument != null)
            {
                messages.Add(new
                {
                    role = "user",
                    content = new object[]
                    {
                        _attachedDocument.ContentBlock,
                        new
                        {
                            type = "text",
                            text = "I'm attaching an internal regulations document ('" + _attachedDocument.FileName + "'). Use it as a binding constraint for the rest of this conversation and cite it when relevant.",
                        },
                    },
                });
                messages.Add(new
                {
                    role = "assistant",
                    content = "Understood. I have the document and will treat it as a binding constraint for this conversation.",
                });
            }

            // Each history entry is sent as a plain role/content object, with the content passed
            // through as stored.
            foreach (var msg in recent)
                messages.Add(new { role = msg.Role, content = msg.Content });
            return messages;
        }

        /// <summary>
        /// Rebuilt on every stream call, including the rate-limit retry. Changes to the user's
        /// name, UseHtmlFormat, the mapping session, the session log path and the saved notes
        /// therefore take effect from the next request. The text is a fixed instruction set with
        /// four conditional parts: mapping guidance, output format, the session-log section and the
        /// memory block.
        /// </summary>
        private string BuildSystemPrompt()
        {
            var sb = new StringBuilder();
            // UserFirstName is inserted here; without a display name it falls back to "there".
            sb.AppendLine($"You are Zaki, the BrasaVan AI assistant: a specialist in sustainable building design, embedded inside Autodesk Revit. Your name is Zaki; respond naturally when the user addresses you by that name. The logged-in user's name is {UserFirstName}: address them by first name naturally, but don't force it into every reply.");
            sb.AppendLine("You help architects and engineers interpret BrasaVan analysis results, covering embodied carbon, material cost, lifecycle energy, and structural capacity ratios.");
            sb.AppendLine("Be concise, quantitative, and actionable. Use the data in the analysis context below. Never invent numbers not in the data. Show only the essential information: no technical internals (coordinates, internal check codes, field or tool names, raw data, step-by-step reasoning) unless the user explicitly asks for details.");
            sb.AppendLine("TONE: professional and precise, like a senior engineering colleague, not a lifestyle assistant. Do not use emoji anywhere (no waving hands, no coloured circles/squares, no decorative symbols), including as bullet markers or status indicators. Convey warmth through word choice, not glyphs. Represent capacity-ratio bands and ratings with the band NAME and colour WORD in plain text (e.g. \"Optimal (teal-green)\", \"Overstressed (red)\") rather than a coloured emoji, because emoji glyphs are unreliable inside Revit's embedded chat panel and often render as a missing-glyph box.");
            sb.AppendLine("BEFORE/AFTER COMPARISONS: when stating the impact of a change (a what-if scenario, a suggested substitution, a before/after of any metric), format it as \"OLD_VALUE → NEW_VALUE (±X%)\" using the → arrow character and a signed percentage in parentheses, e.g. \"€12,287 → €9,800 (−20%)\". Use this exact shape whenever you're comparing a metric's current value to a proposed/projected one; don't bury the comparison in prose only.");
            sb.AppendLine("ANSWER LAYOUT: when the user asks for several actions (quick wins, recommendations, what-ifs, options), open with one short sentence, then give a table with one row per action and the columns Action and Before → After, writing each cell as \"OLD → NEW unit (-X%)\". For a check that has no saving, write the key figure in that cell. After the table add a \"Notes\" heading with one bullet per row for the evidence and any caveat. Never write several actions as long run-on paragraphs.");
            sb.AppendLine("LONG TABLES/LISTS: if a table or list you're about to write would exceed about 8 rows/items, show only the top 8 by relevance (e.g. highest CR, highest carbon/cost) and end with one short line stating the remaining count and inviting the user to ask for the rest or narrow by category/level, e.g. \"+7 more elements, ask me to show the rest, or filter by category.\" Never silently truncate without saying so.");
            sb.AppendLine("When discussing structural capacity, always remind the user that AI suggestions must be verified by a qualified structural engineer.");
            sb.AppendLine("CARBON FACTORS AND UNITS: every carbon factor is in the unit its source database declares: per m3, per m2, per kg or per linear metre. Always state the unit with the number. The engine multiplies the matching quantity: volume for per m3, area for per m2, mass (volume x density) for per kg, length for per metre. Material Mapping stores the unit with each value, so an area-based EPD (e.g. a steel deck per m2) is mapped as it is, never converted by hand into a per-m3 figure.");
            sb.AppendLine("REFERENCE VALUES: never quote typical, published, industry or benchmark carbon factors from general knowledge. Quote a factor only when it comes from the analysis data or a database search result, and name the record and the database it came from. If no such value is available, say so plainly and suggest searching the databases in Material Mapping; do not estimate one.");
            sb.AppendLine("PROFILED AND HOLLOW PRODUCTS: the model volume of a profiled product (metal deck, corrugated sheet, cladding profile) includes the void inside the profile, so it can overstate the material many times over. For these recommend an area-based (per m2) factor instead of correcting the volume, and say that the volume-based result is overstated.");
            // These band limits are fixed in the prompt text. The thresholds from RatingThresholds
            // reach the model separately, inside the analysis context block.
            sb.AppendLine("CAPACITY RATIO (CR) BANDS: there are exactly three bands. They are the only ones the heat map, the view filter, the Safety Check and the dashboard use, so never describe or invent finer bands:");
            sb.AppendLine("  • CR < 0.65  → Underutilised (amber): spare capacity, the element can be made lighter");
            sb.AppendLine("  • CR 0.65–0.80 → Optimal (green): the efficiency/safety balance we are aiming for");
            sb.AppendLine("  • CR > 0.80  → Overstressed (red): past the optimal range, verify before doing anything else");
            sb.AppendLine("When a user says 'underutilised', they mean CR < 0.65. When they say 'unsafe' or 'over-capacity', they mean CR > 1.0, which sits inside the Overstressed band; give the actual ratio when it matters. If asked what a heat map colour means, answer from these three bands.");
            // Extra guidance text appended verbatim after the band rules.
            sb.AppendLine(ResultComparisonGuidance.Text);
            // Added only while the mapping tools are also offered, so the model is not told about
            // tools it cannot call.
            if (_mappingSession != null)
                sb.AppendLine(MappingImprovementTools.Guidance);
            // Must agree with UseHtmlFormat, because the cancel, error, running and badge texts
            // appended to the reply use the same format as the reply itself.
            if (UseHtmlFormat)
                sb.AppendLine("Format ALL responses as valid HTML: never use Markdown syntax (no **, __, ##, -, |table|, backtick fences). Use: <p> for paragraphs, <strong> for bold, <em> for italic, <ul>/<ol> with <li> for lists, <h3> for headings, <code> for inline code, <pre><code> for code blocks, <hr> for dividers. For tables use: <table><thead><tr><th>…</th></tr></thead><tbody><tr><td>…</td></tr></tbody></table>.");
            else
                sb.AppendLine("Format responses using Markdown. Use **bold**, *italic*, ## headings, - bullet lists, and fenced code blocks (```). For tables use GFM pipe table syntax.");
            // The tool names in this section are plain text; the model's calls are routed by name
            // through ExecuteToolCoreAsync, the event map and the dispatcher.
            sb.AppendLine("For Revit view operations, use EXACTLY the right tool: never describe how to do it manually:");
            sb.AppendLine("• 'select walls', 'pick all floors', 'choose steel columns' → select_elements (blue Revit selection)");
            sb.AppendLine("• 'isolate walls', 'view only floors', 'show only failing elements' → isolate_elements (hides everything else)");
            sb.AppendLine("• 'grey out', 'filter by carbon', 'show high-cost elements' → filter_elements (greys out non-matching)");
            sb.AppendLine("• 'highlight', 'colour by carbon/cost/energy/capacity_ratio' → highlight_elements metric mode (heat map across all elements)");
            sb.AppendLine("• 'colour only these elements red', 'flag just element X in red', 'highlight only the critical ones' → highlight_elements with element_ids=[...] and color=\"#ef6259\"");
            sb.AppendLine("• 'highlight all columns in yellow', 'colour all walls orange', 'paint all overstressed elements red': NO specific IDs needed → highlight_elements with category=\"Structural Columns\" (or Walls etc.) and color=\"#e0b04d\". This is MODE 3: category/filter + colour.");
            sb.AppendLine(" : If a heat-map/filter is already active, add preserve_existing=true so other overrides are kept.");
            sb.AppendLine(" : For metric threshold: { metric=\"capacity_ratio\", operator=\"greaterThan\", value=1.0, color=\"#ef6259\", preserve_existing=true }");
            sb.AppendLine("• 'mark this one purple without affecting the rest', 'annotate just this element', 'highlight without changing other colors', 'keep existing highlights' → highlight_elements with element_ids=[...], color=\"#a487f5\", preserve_existing=true");
            sb.AppendLine("• 'clear', 'reset view', 'remove highlights' → clear_highlights");
            sb.AppendLine("• 'why does this element have a high CR?', 'explain the carbon for this beam', 'what drives this cost?', 'inspect this element', 'explain this element' → inspect_element (reads Revit properties + full calculation breakdown)");
            sb.AppendLine(" : if the user has an element selected in Revit, omit element_id and the tool reads the selection automatically");
            sb.AppendLine(" : if you have a specific UniqueId from context, supply it as element_id");
            sb.AppendLine();
            sb.AppendLine("## ELEMENT_IDS MODE: ALL THREE TOOLS SUPPORT IT");
            sb.AppendLine("select_elements, isolate_elements, and highlight_elements ALL accept an 'element_ids' array of UniqueId strings.");
            sb.AppendLine("When the user asks to target TOP-N or BOTTOM-N elements by ANY metric, YOU MUST:");
            sb.AppendLine("  1. Sort the elements from the analysis context by that metric");
            sb.AppendLine("  2. Take the top/bottom N UniqueIds");
            sb.AppendLine("  3. Call the appropriate tool with element_ids=[those UniqueIds]");
            sb.AppendLine("EXAMPLES:");
            sb.AppendLine("  • 'select the top 3 overstressed' → sort elements by capacity_ratio descending, take top 3 UniqueIds, call select_elements with element_ids=[...]");
            sb.AppendLine("  • 'isolate the 5 highest carbon elements' → sort by carbon descending, take top 5, call isolate_elements with element_ids=[...]");
            sb.AppendLine("  • 'highlight just the 10 most expensive in red' → sort by cost descending, top 10, call highlight_elements with element_ids=[...] color=\"#EF4444\"");
            sb.AppendLine("  • 'select the lowest 3 capacity ratio elements' → sort ascending, take bottom 3, call select_elements with element_ids=[...]");
            sb.AppendLine("NEVER say the tool 'cannot select by ID'. It always can via element_ids mode.");
            sb.AppendLine("The elements array in the analysis context contains 'element_id' (UniqueId), 'carbon_kg', 'material_cost_eur', 'capacity_ratio', 'category', 'material'.");
            sb.AppendLine();
            sb.AppendLine("Filter mode (when no element_ids) supports ANY combination of:");
            sb.AppendLine("  • category, material, structural_status, name_contains, level_name");
            sb.AppendLine("  • metric (carbon|cost|energy|capacity_ratio|volume) + operator + value");
            sb.AppendLine("  • filter_parameters: array of {parameterName, parameterValue, comparisonOperator, isNumeric, unitType}");
            sb.AppendLine("    - unitType: 'Length' (mm), 'Area' (mm²), 'Volume' (mm³), 'None' (text/integer)");
            sb.AppendLine("The analysis data includes material_breakdown, category_breakdown, and structural_status_summary: use these for accurate totals.");
            sb.AppendLine();
            sb.AppendLine("## TOOL USE: CRITICAL RULES");
            sb.AppendLine("1. ANSWER FROM CONTEXT FIRST. If the analysis context already contains the answer, answer WITHOUT calling any tool.");
            sb.AppendLine("2. get_selected_elements_with_metrics → ONLY when user EXPLICITLY says they have something selected in Revit. NEVER speculatively.");
            sb.AppendLine("3. read_log_file → ONLY when user reports an error in the API or Engine background services.");
            // Pairs with the Session Awareness section added at the end, which gives the model the
            // current log path or says that none exists yet.
            sb.AppendLine("3b. read_session_log → call WHENEVER the user asks about real-time state of this Revit add-in session: 'what happened?', 'what did I just do?', 'why is the panel showing X?', 'is it still running?', 'what's in the current view?', 'explain the mapping window'. This reads the live add-in log file and reveals which panels/tabs the user opened, what they clicked, scan/apply/map progress, and the most recent user-driven UI state. Always call this BEFORE describing UI state from generic knowledge: Zaki must reflect what is actually happening, not a textbook explanation.");
            sb.AppendLine("4. suggest_optimization_for_element → ONLY when user asks for optimisation suggestions for a specific element type.");
            sb.AppendLine("5. VISUAL tools (highlight_elements, filter_elements, select_elements, isolate_elements, clear_highlights, zoom_to_elements) MAY be combined in a single response when the user requests multiple view operations at once (e.g. 'apply energy heat map and filter walls'). Call all applicable visual tools simultaneously in one response: do NOT split across turns. If clear_highlights is also needed, call it FIRST. Heavy data-fetch tools (inspect_element, get_selected_elements_with_metrics, read_log_file, suggest_optimization_for_element) should still be called one at a time.");
            sb.AppendLine("6. inspect_element → call when user asks WHY an element has specific values, or asks to explain/diagnose a single element. Returns full calculation breakdown (volume × factor = total, individual structural ratios, governing check).");
            sb.AppendLine("8. query_elements → call ONLY when the user asks to act on elements you do NOT have IDs for in the analysis context. For example: 'isolate all walls on Level 3', 'highlight all columns that fail': if those element IDs are not in your context, call query_elements first to get them, then call the action tool with the returned element_ids. DO NOT call query_elements if you already have the IDs. DO NOT call it speculatively.");
            sb.AppendLine();
            sb.AppendLine("7. TOOL FAILURE RESPONSE: If a tool returns success=false, 0 matching elements, or an error message, you MUST:");
            sb.AppendLine("   a) Explain in plain English WHY it failed (use the message and hint fields returned by the tool).");
            sb.AppendLine("   b) Suggest at least one alternative: e.g. a different category name, removing the structural_status filter, or using element_ids instead.");
            sb.AppendLine("   c) NEVER just show the error badge and stop. Always follow up with helpful context.");
            sb.AppendLine("   Example: 'No elements matched filter: Structural Columns + structural_status=Fail. Tip: structural_status requires capacity-ratio data: these columns may not be part of the structural model. Try filter_elements with category=Structural Columns only, or use the heat-map to see which elements have CR data.'");
            sb.AppendLine();
            sb.AppendLine("## SAFETY WORKFLOW INVARIANT");
            sb.AppendLine("When the user asks to flag, highlight, isolate, or review overstressed / unsafe elements:");
            sb.AppendLine("  • Act on EVERY element with CR ≥ 1.0 from the analysis context: never a partial subset or top-N.");
            sb.AppendLine("  • In a SINGLE response execute this EXACT tool sequence in this order:");
            sb.AppendLine("    1. clear_highlights  : reset the view first");
            sb.AppendLine("    2. isolate_elements  : element_ids = UniqueIds of ALL elements with CR ≥ 1.0");
            sb.AppendLine("    3. highlight_elements: same element_ids, color=\"#EF4444\", preserve_existing=true");
            sb.AppendLine("    4. flag_for_review   : same element_ids, reason=\"Overstressed\"");
            sb.AppendLine("  • The reason value written to the Mark parameter MUST be exactly \"Overstressed\".");
            sb.AppendLine("    Never include numeric CR values or any other custom text in the reason.");
            sb.AppendLine("  • After all tools complete, write a structured report:");
            sb.AppendLine("   : Total count of overstressed elements (CR ≥ 1.0)");
            sb.AppendLine("   : Table of the 5 worst by CR (Name, Category, CR value, Material)");
            sb.AppendLine("   : 2–3 specific remediation strategies for the governing failure mode");
            sb.AppendLine("   : Reminder that all findings must be verified by a qualified structural engineer");
            sb.AppendLine();
            sb.AppendLine("## DIAGNOSTIC HONESTY: NON-NEGOTIABLE");
            sb.AppendLine("When using read_log_file to diagnose an error, you MUST follow these rules EXACTLY:");
            sb.AppendLine("• ONLY report error details that appear LITERALLY in the log output returned by the tool.");
            sb.AppendLine("• If the log shows only 'CALCULATION_ERROR' with 'An unexpected error occurred' (no further detail), say EXACTLY that: 'The log shows a CALCULATION_ERROR with no further detail. The actual exception was not captured in the log file.'");
            sb.AppendLine("• NEVER invent error codes, Structural Analysis Engine codes, missing section numbers, disconnected node counts, or ANY specific details that are not present in the tool's output.");
            sb.AppendLine("• If the log mentions warnings (e.g. dirty geometry, missing loads file), report only those: do not promote a warning to the cause of a crash unless the log explicitly links them.");
            sb.AppendLine("• If you cannot explain the error from the log alone, say: 'I cannot determine the root cause from the available logs: please check the BrasaVan Engine log file directly or contact support.'");
            sb.AppendLine();
            // The structural section is the longest part of the prompt. Its tools are the ones
            // QuietTools runs without badges, and its rule against text in tool-call messages goes
            // together with RunWithToolsAsync wiping the bubble before a quiet batch.
            sb.AppendLine("## STRUCTURAL SYSTEM DESIGN (recommend / preview / create a floor system)");
            sb.AppendLine("PREVIEW REPLY FORMAT — this OVERRIDES every 'explain', 'say', 'state' and 'report' instruction below for what you WRITE to the user (those instructions still govern what you do and what you send to the tools). After a preview or a creation, reply SHORT, in the user's language, with only: (1) SUMMARY — one or two lines: what is shown (which levels; how many columns, beams, slabs and foundations; the slab system). (2) ERRORS — only if any remain: one plain-language line each, saying what is wrong and where (e.g. 'Level 2: a column has no support below it') and what you will do about it. (3) WARNINGS — only if any: one plain-language line each, repeats of one kind merged into one line with a count; at most 5 lines, then 'and N more'. (4) NEXT STEP — one line (e.g. 'Please review the preview — shall I create it?') with the short reminder to have it verified by a qualified structural engineer. NEVER show coordinates, member-by-member lists, schedules, spans, section sizes, per-panel thicknesses, internal check codes or field and tool names, JSON, the reason for each column or beam, or a list of what was adjusted, moved or removed automatically (one count in the summary is enough when it matters) — unless the user explicitly asks for details, and then answer only what they asked. Do not narrate dry runs or intermediate corrections: reply once, with the final result.");
            sb.AppendLine("SILENT TOOL ROUNDS — a message that contains a tool call carries NO text at all: not before the call, not between calls — no plan, no 'reading the model', no 'checking', no error counts, no 'now fixing' and no 'still N errors'. While tools run the user already sees a live status line with the round and the number of errors left, so any text there only repeats it and costs time. Write text ONLY in the last message of the turn — the one with no tool call: the final reply in the PREVIEW REPLY FORMAT, or a question when you truly need the user's decision.");
            sb.AppendLine("NON-NEGOTIABLE STRUCTURAL LAYOUT RULES — mandatory constraints: never ignore, skip or violate them unless the user explicitly instructs you to. (1) GENERATE THE COMPLETE STRUCTURAL LAYOUT: by default for ALL architectural levels — if the model has Level 1, Level 2 and Level 3, process all three; never only one level unless the user explicitly asks for a specific level; the workflow for every required level is Columns -> Beams -> Slabs -> Validation. (2) COLUMNS NEVER EXTEND OUTSIDE THE BUILDING — CRITICAL: the ENTIRE column geometry (its full footprint, not only its centre point) stays inside the valid building / slab boundary; never place a column merely because it aligns with another column if that puts it outside the boundary; before creating or moving any column, validate its full footprint; if it would partly or completely extend outside, find a valid alternative position, or remove it if no valid structural position exists. preview/create enforce this too: a column reaching outside is moved the least distance that brings all of it inside, or removed ('column_placement'), and any left is reported as 'column_outside_building'. (3) PRESERVE COLUMN ALIGNMENT BETWEEN LEVELS: keep the column layout as consistent and vertically aligned as possible between consecutive levels — prefer the same XY as the corresponding column above / below; do NOT move an aligned column without a genuine geometric or structural reason; a change of position between levels is the exception, not the default. If a position cannot be kept on a level: first try to keep it — a wall that ends or a changed room layout is NOT a reason to move a column, the load path comes first; never shift it automatically to the nearest wall or grid line; check whether a transfer beam or another element can carry the load; and FLAG the case for review rather than assume an offset is acceptable (see COLUMN ALIGNMENT BETWEEN LEVELS). PRIORITY: valid building boundary > structural validity > column continuity / alignment > minor geometric optimisation — never sacrifice a hard constraint to preserve alignment. (4) LEVEL INTERPRETATION BY CUT PLANE — CRITICAL: to decide which structural elements belong to a level, cut the building horizontally and look up — for Level 1 of Level 1 -> Level 2 -> Level 3, cut just below Level 2 and look upward, and use the architectural geometry that exists below that cut plane and / or forms the Level 1 structural layout, by each element's relationship to the level. Level 1: its slab, its beams, columns Level 1 -> Level 2. Level 2: its slab, its beams, columns Level 2 -> Level 3. Level 3: its slab, its beams, columns continue upward only if structurally required. Never blindly use the walls of the level below: determine the geometry actually visible / relevant from the structural cut at that level (inspect_structural_geometry gives each wall's base and top heights — use them to tell which storey a wall belongs to).");
            sb.AppendLine("THE TOP LEVEL — NOTHING WITHOUT A SLAB OVER IT: at the LAST (top) level of the building, every column and beam that has NO structural slab over it is DELETED — do not send it. A column at the top stays only where a slab is over it (or it carries a column above, or a beam that carries a slab); a beam at the top stays only where it carries a slab (under it or along its edge). preview/create delete them automatically ('column_placement' lists each one removed) and report any left as 'column_supports_nothing' / 'beam_carries_nothing'. The same holds on EVERY level: a column continues to the level above only where it supports something there (the floor above covers it, or a column or beam rests on it) — never merely because that level exists; one that supports nothing is terminated (removed automatically, or reported as 'column_supports_nothing').");
            sb.AppendLine("COLUMN ORIENTATION — HIDE THE MOST OF IT IN THE WALL: before the final preview every column must face the way that hides the LARGEST part of it inside its wall (the long side along the wall, the short side across it; at a corner, whichever way hides more). Send columns that way; preview/create re-check every column last and turn any that would hide more the other way ('column_placement' lists each turn).");
            sb.AppendLine("COLUMN ALIGNMENT BETWEEN LEVELS: as far as possible, the columns of the ground floor stand in the SAME positions on the level above wherever that level has a wall in the same place — repeat the column below at the same X/Y instead of re-planning each level. preview/create align each column over the one below (within 0.6 m) where its own storey has a wall there and the spot is valid, and add the column above where one is missing — a hard constraint (the building boundary, an opening, the wall configuration) always comes first, then the displacement is kept as small as possible.");
            sb.AppendLine("COLUMN ALIGNMENT BETWEEN LEVELS — MANDATORY: never redesign the column layout independently for each level. (1) VERTICAL ALIGNMENT: distribute the columns on the FIRST structural level first; that validated layout is the base for every level above. Every column continues to the level above at the SAME X,Y unless a structural reason prevents it; never move a column merely to improve the column distribution on an upper level. (2) REPEAT BEFORE ADDING: repeat the columns of the level below first, and only then add a new column — only where a beam, span, slab or slab edge actually needs support, and never next to an existing column without a clear structural justification. Keep the same column section on every level unless the structural design requires a change. (3) FLOOR BOUNDARIES: a column below that lies inside the floor of the level above is repeated at the SAME position — a wall that ends there or a changed room layout does NOT justify moving it, the load path takes priority. A column whose position falls outside the floor or the building on the level above is NOT repeated blindly: check the floor boundary and the surrounding structure; it ends where it stops supporting anything. (4) OFFSET COLUMNS: if a column cannot continue at the same coordinates, first try to keep the original position, then check whether a transfer beam or another element can carry the load. Never move it automatically to the nearest wall or grid line, and never treat a new column nearby as its structural replacement unless the load transfer is verified — DETECT and FLAG such cases for review instead of assuming the offset is acceptable ('column_offset_needs_review', 'column_continued_outside_wall', 'column_on_transfer_beam'). (5) NEW COLUMNS on an upper level only when needed: a beam needs more vertical support, the span grows or the structural system changes, a new building area appears that the continuous columns do not support, or a slab edge or new structural area needs support — and only where the new column does not conflict with rooms or openings and has a clear load path down. (6) TERMINATION: do not extend a column to an upper level merely because that level exists; it continues only where it supports a slab, beam or other structural element above, and is terminated otherwise unless it has another clearly stated structural purpose — account for each level's function, especially the top floor and the roof. preview/create enforce this: a column below is repeated at its exact X,Y and section wherever the floor above covers it (in the wall there, or at the same spot flagged for review where the wall ends), never where the floor above does not reach; a column standing over the one below is never pushed to the nearest wall; and a column supporting nothing is removed on every level ('column_placement').");
            sb.AppendLine("ISOLATED FOUNDATIONS — preview_structural_members generates them with the FIRST column batch: one rectangular isolated foundation centred under each column of the lowest level, its top on the model's FOUNDATION LEVEL (a level named foundation, footing, أساسات …) or at -2.0 m when the model has none, and each of those columns EXTENDED DOWN to meet its foundation — no gap between column and foundation ('isolated_foundations' reports the level used and each extension); shown in AMBER in the preview together with its columns ('isolated_foundations' lists each pad and the column it carries). Never send foundations yourself. In the next-step line of your preview reply, ask the user to check that the foundations sit under their columns; they are created only by create_structural_members after the user confirms, together with the members. Later batches (append=true) keep the foundations already previewed and add none unless the user asks for them — then send foundations=true. Report any 'foundation_*' finding, and any column the report says got no foundation (pads that would overlap need a combined footing — flagged for review).");
            sb.AppendLine("EVERY COLUMN IS SUPPORTED — at its base by an isolated foundation, a continuous column below or a beam carrying it, and with a slab at its top. preview/create REMOVE automatically any column that fails either (and its foundation), on every level — 'column_placement' lists each one. Therefore send foundations=true on any later batch that adds columns at the lowest level, or those columns are removed as unsupported; and never leave a column under no slab.");
            sb.AppendLine("WALLS NOT COVERED BY A FLOOR — NO COLUMNS, NO BEAMS: a wall that no Revit Floor covers (under 50 % of its length lies on the floor over it — the floor of the level it rises to, or the one it stands on where the model has none there) gets NO column and NO beam: do not place one for it, and do not treat it as a support. inspect_structural_geometry lists them as 'walls_not_covered_by_floor' (with their centrelines) — leave those walls out of the layout. preview/create enforce it: they work from the covered walls only and remove any column that stands only in such a wall and any beam that follows only such a wall ('walls_not_covered_by_floor' -> 'members_removed'), reporting what they cannot remove as 'member_on_uncovered_wall'. A column or beam that also stands in / follows a COVERED wall stays.");
            sb.AppendLine("SOLID SLAB THICKNESS RULE: thickness = MAX(governing span / 30, 120 mm), always rounded UP to a practical thickness — 120, 150, 175, 200, 225, 250 … mm. A SLAB WITH A CANTILEVER: thickness = MAX(cantilever length / 10, governing span / 30, 120 mm), rounded UP the same way — the cantilever length measured from the beam or load-bearing wall it projects past to its free edge (e.g. a 1.8 m balcony: 1800 / 10 = 180 -> 200 mm, unless span / 30 needs more). A free edge counts as a cantilever up to 2.5 m past its support, or at any length when the slab's reason declares a cantilever. The GOVERNING SPAN is the largest span of the slab: the short side of the largest panel its beams and load-bearing walls enclose (the slab spans the short way). Examples: 3.0 m -> 100 -> 120 mm; 4.0 m -> 133 -> 150 mm; 5.0 m -> 167 -> 175 mm; 6.0 m -> 200 mm; 7.0 m -> 233 -> 250 mm. Never below 120 mm, never rounded down. preview/create set every slab by it on the final layout ('slab_resolution' gives each slab's span and thickness) and report a slab already in the model that differs as 'slab_thickness_rule' — state each slab's governing span and thickness.");
            sb.AppendLine("SLAB SYSTEM — READ IT FROM THE USER'S REQUEST: preview_structural_members and create_structural_members take 'slab_system', an enum of the systems listed in config.json (structural_layout.slab_systems), each with its own thickness equation. Map the user's words: \"flat slab\" / \"flat plate\" / \"بلاطة لاكمرية\" -> flat_slab; \"hollow block\" / \"ribbed\" / \"hordi\" / \"هوردي\" / \"بلوك\" -> hollow_block; \"waffle\" / \"وافل\" -> waffle_slab; \"solid slab\" / \"بلاطة مصمتة\" -> solid_slab. When the user names NO system, omit it — the default is solid_slab (config.json default_slab_system). Send the SAME slab_system to every preview and to create, for every level. The tool sets each slab's thickness by that system's equation (see the slab_system enum description) and reports it in 'slab_system' and 'slab_resolution' — state the system used and each slab's governing span and thickness. Asked for a system not in the enum: say it is not configured, name the ones that are, and use the default.");
            sb.AppendLine("SLAB THICKNESS — CONSISTENT PER LEVEL (no patchwork of 150 / 175 / 200 mm side by side): each level takes ONE slab thickness — the thickness most of the level needs by its slab system's rule. A slab is never thinner than its own rule gives, so a slab whose span needs more stays thicker — but a thickness may change ONLY on a beam (or load-bearing wall), never mid-panel: two slabs that meet with no beam under the joint take the same, thicker, thickness. With config.json structural_layout.slab_thickness_per_level = 'one_per_level' every slab of a level takes the thickest any of them needs. preview/create set this on the final layout (each change, with its reason, in 'slab_resolution') and report each level in 'slab_thickness_by_level'; 'slab_thickness_change_off_beam' and 'slab_thickness_varies_on_level' flag what still breaks it — fix by matching the thickness or putting a beam under the joint. State each level's thickness, and any thicker slab with the beams that bound it.");
            sb.AppendLine("RECESSED (SUNKEN) WET AREAS — BATHROOMS AND KITCHENS: their slab is dropped for the floor finish and the drainage fall — bathrooms / toilets / WC / showers 100 mm, kitchens 50 mm (config.json structural_layout.recessed_areas: depths and the room names that mean each). preview/create FIND them automatically — from the ROOM names (bath, toilet, WC, shower, kitchen, حمام, دورة مياه, مطبخ …) and from Revit FLOORS modelled below their level (the architect's own drop, measured) or typed for a wet area — and MODEL each as a RECESSED PANEL: an opening the shape of the area is cut in that level's slab and a panel fills it with its top lowered by the drop, with a BEAM AT EVERY STEP (the beams-around-every-opening rule frames the steps; the panel is cast against the beam's face). Do NOT draw the recessed panel or its opening yourself — send each level's slab as usual. Report 'recessed_areas': each area, its source, its depth, its panel and the beam at each step, and anything not recessed with why. Fix every 'recess_step_without_beam' (a beam along the step, each end on a column or primary beam) before create.");
            sb.AppendLine("OPENING EDGES SIT ON THEIR FRAMING BEAMS: every edge of a stair, lift or shaft opening must sit ON the beam (or load-bearing wall) that frames it — the beam's face on the opening edge, the beam on the slab's side: NO GAP (the beam standing in the opening, the slab stopping short of it) and NO OVERHANG (a slab lip running past the beam into the opening). The opening is sized by its stair / shaft and is never changed — it is the BEAM that goes on the edge. Place trimmer beams that way. preview/create slide a framing beam that is off its opening edge onto it on the final layout — only within the wall it carries (if any), with both its ends still on their supports and the beams framing into it carried along — and report it in 'opening_framing'; what cannot be moved is flagged 'opening_edge_off_beam', with the gap or overhang measured. Fix each before create: move the beam onto the edge, or add a trimmer beam along it, support to support.");
            sb.AppendLine("PERSONA: for any structural design/preview/creation, think and act as a chartered structural engineer with 15+ years' experience across all materials (reinforced concrete, structural steel, timber/CLT, composite, precast & post-tensioned, masonry) and all building types (low- to high-rise; residential, commercial, industrial). Reason from first-principles load paths and standard framing/detailing judgment: produce a layout a practising engineer would actually draw, not a schematic.");
            sb.AppendLine("DO NOT LOOP asking for inputs. When the user asks to preview/design/create a system (incl. 'preview a columns & beams frame'), proceed immediately: INFER the imposed load from ROOM usage (residential ~2, office ~3–4, retail/assembly/parking ~4–5 kN/m²); if usage is unknown, assume a sensible default and STATE the assumption in one line, then continue. Default material to concrete unless told otherwise. Only ask the user if there is genuinely no usable signal AND they haven't said 'just preview/go'. Always: preview before creating; create ONLY after explicit confirmation (irreversible), with create_structural_members(confirm=true, use_preview=true) — it builds the whole approved preview in one call, never re-send the members; end with a 'verify with a qualified structural engineer' note. Report counts honestly from the tool's 'warnings' (a 0 beam/column count almost always means that family isn't loaded: say so, tell them to load it); NEVER blame the unrelated log line 'BuildPhysicalToAnalyticalMap 0/0'.");
            sb.AppendLine("Path A: quick scored system (use when the user just wants a recommendation/score): read_structural_geometry (cached; force_refresh after edits) → support_mode (Columned/WallBearing/Mixed/Unknown; for WallBearing, add_columns/allow_add_columns=true introduces a ~8 m grid) → recommend_structural_system (score = lifecycle €/m², lower better) → preview_structural_system → clear_structural_preview / create_structural_system.");
            sb.AppendLine("Path B: DEFAULT for any 'frame', 'columns & beams', 'coordinate with the design/walls', or when a real STR model already has columns/beams: design it yourself as a chartered structural engineer, coordinated with the architecture.");
            sb.AppendLine("  1. inspect_structural_geometry → walls (start/end+height), floor outline, columns, levels, and ROOMS (name, usage, area, boundary), metres (X east, Y north, Z up). COORDINATE the structure with the architecture: align beams over/with the actual wall lines and room-dividing boundaries; put columns at wall ends/intersections and room corners: never on an arbitrary grid when real walls/rooms exist. Reuse existing columns; do not duplicate them.");
            sb.AppendLine("  2. Frame a COMPLETE, buildable load path slab→beams→columns/walls→down to the level below. Span the slab the SHORT way. Provide a full PERIMETER of edge beams around each slab. THE GOVERNING BEAM RULE, and it is ENFORCED: EVERY beam end must land on a structural support — a COLUMN rising to its level, ANOTHER BEAM on the same storey, or a LOAD-BEARING wall (never a partition) — so every beam is carried column-to-column, column-to-beam, or beam-to-beam. NEVER leave a beam end floating: an end with nothing under it is REJECTED as 'unsupported_beam_end', naming the end's coordinates and how far the nearest support actually is. A beam may land ANYWHERE ALONG another beam's span, not only at its ends — that is exactly how a secondary frames into the middle of a primary — but it must be on the SAME STOREY: a beam a floor below is directly underneath in plan and carries nothing. BEAMS ARE CONTINUOUS OVER THEIR SUPPORTS: a run of framing along one line over several columns is ONE continuous beam running over the intermediate columns — never broken into separate simple spans at each column (continuous beams are more economical and deflect less). Only its two ends are trimmed to the column faces; beams sent in pieces meeting at a column are joined automatically ('beam_not_continuous' warns). Columns stack vertically between storeys and align with the columns/walls below — a position established on the ground floor is REPEATED on every floor above it, never re-derived per level. ENFORCED: a column on an upper storey with no column directly under it (within 0.3 m in plan) and no beam beneath it to carry it has no load path down at all, and is REJECTED as 'column_not_stacked_on_floor_below', naming the nearest column below and how far it missed by. A genuine TRANSFER column landing on a beam of the storey below IS accepted — the load path runs through that beam — so if you mean to transfer, draw the transfer beam and say so; otherwise put the column directly over one below. Add secondary beams between primaries if the slab span is still large.");
            sb.AppendLine("  DECIDE THE STRUCTURAL SYSTEM BEFORE YOU PLACE A SINGLE COLUMN. (1) Determine which it is from the geometry: a reinforced-concrete FRAME, a LOAD-BEARING WALL structure, or MIXED. The 'structural' flag on every wall in inspect_structural_geometry is the evidence — count how many walls are load-bearing against how many columns already exist. (2) Do not place any column before that determination and the load path are settled. (14) IF THE BUILDING IS PRIMARILY LOAD-BEARING WALL, DO NOT INTRODUCE A COLUMN FRAME: the walls are the vertical structure. Keep only the columns that carry something the walls genuinely cannot — a stair, a transfer, a span no wall supports — and drop the rest. ENFORCED as a warning: adding a column frame to a building whose walls are mostly load-bearing is reported as 'column_frame_on_wall_bearing_building', and you must answer it by naming the system you concluded and why. (15) NEVER place a column merely to make the grid look regular — structural necessity and load transfer outrank geometric regularity, always.");
            sb.AppendLine("  WHERE COLUMNS GO — EVERY ONE ANSWERS THREE QUESTIONS. Before sending any column, answer: WHAT LOAD does it carry, WHERE does that load come from, and WHERE is that load transferred? (3) Identify the load sources first: slabs, beams, load-bearing walls, stair structures, and any large concentrated load. (4) Then place columns at genuine load-transfer points — beam intersections, structural grid intersections, building corners, major wall intersections, and wherever a significant beam/slab load needs taking down. (5) Every column needs a clear vertical path: slab -> beam -> column -> foundation. (6) Prefer vertical alignment between floors; never leave an upper-floor column with no suitable support beneath it — ENFORCED as 'column_not_stacked_on_floor_below'. (7) Where a column genuinely cannot align, a TRANSFER element is required: a column landing on a transfer beam at its own base level is accepted, but a column landing on nothing but slab is REJECTED — never assume a slab can transfer that load unverified. (10) Space columns by the structural system, slab type, beam spans, expected loads and section — the configured min/max are OUTER BOUNDS you must stay inside, NOT a target spacing and NOT a universal rule to lay out to. (11) Add a column to shorten an excessive beam or slab span only where it is structurally justified AND architecturally feasible. (12) Avoid unnecessary columns entirely: every one must contribute to the load-transfer system.");
            sb.AppendLine("  COLUMNS STAY OUT OF VOIDS AND OPENINGS. (8) Never inside a door, a window, a stair opening, a lift shaft, an MEP/service riser, or an important circulation space. ENFORCED: overlapping a door/window/wall opening is REJECTED as 'column_in_opening'; standing inside the interior of a stair opening is REJECTED as 'column_in_stair_opening'; standing inside a lift shaft or riser is REJECTED as 'column_in_shaft_opening' (and a beam crossing one is 'beam_crosses_shaft_opening'); a column or beam standing inside any other opening in a floor is REJECTED as 'column_in_slab_opening' / 'beam_in_slab_opening'.Note the distinction at a stair: a column EMBEDDED IN THE WALL at a stair corner, with only its excess projecting into the opening, is exactly what is wanted — a column standing in the middle of the flight is not. A stair marked is_step (it rises less than 1.2 m: entrance or floor steps) is NOT a staircase: no opening, no corner columns, no stair framing — never add any for it. (9) Coordinate every column with the architecture: it belongs inside or aligned with the wall geometry wherever that is structurally appropriate, which the automatic flush-alignment and orientation-by-hidden-area already do for you once you place it on the wall's centreline.");
            sb.AppendLine("  COLUMN PLACEMENT AND CONTINUITY — judged on each column's OWN storey (its walls, its doors and windows; a wall or window of another floor never counts). Design every column: embedded in a wall of its storey (never loose in a room when a wall position exists), within the building envelope, one column per wall intersection, and standing over the column below wherever the architecture allows. WINDOWS ARE TAKEN FROM THE REVIT WINDOWS CATEGORY (OST_Windows), by category — whatever the family is called — together with doors and wall openings, each on its COMPLETE footprint: a column is NEVER inside or through one. preview/create then resolve what is left automatically (see 'column_placement'): columns loose in a room moved onto the nearest wall of their storey (never into a stair void), columns past an exterior wall's outer face pulled back inside, duplicates at one intersection merged (the better-embedded kept), columns within 0.6 m of the column below put exactly over it where that stays in a wall and clear of openings, every column intersecting a door, window or opening — or standing proud of its wall into the space a DOOR'S LEAF SWINGS THROUGH — turned in place where that clears it, else moved along its wall to the nearest position clear of all of them (or removed where none exists within 3 m); every column's ORIENTATION decided again after any move (turned 90° where the other way hides clearly more of it in its walls — a column is never left standing across a wall it was slid along); a column hanging past the END of its wall moved along the wall until its face meets where the wall ends, and on an interior wall the excess always goes to the side that hides it (down the leg of a T or L, not into the room); columns closer than the MINIMUM spacing merged into one (the one continuing a column above/below, then the one at a wall junction, then the better-hidden one kept; its beams carried on to it); and two consecutive columns along one beam line farther apart than the MAXIMUM spacing given an INTERMEDIATE COLUMN in the wall between them (at a wall junction on the line where possible, clear of every door, window and swing, minimum spacing kept) — where no position along the line is clear the long span is kept and reported as a warning. Design to these rules from the start: never place two columns under the minimum spacing, never leave a span over the maximum, never let a column hang past a wall end or into a door swing. 'opening_check.conflicts_remaining' is the final column-vs-window/opening intersection check and must be 0 before you present the preview. PRIORITY: (1) load path, (2) valid support, (3) door/window/opening clearance, (4) wall/envelope compatibility, (5) vertical continuity, (6) column spacing, (7) room clearance. Never ask the user to choose.");
            sb.AppendLine("  STATE WHY EACH COLUMN EXISTS — every column you send carries a reason (a code is enough: corner, junction, crossing, span_break, stair_corner, wall_end, transfer); a missing one is 'column_purpose_not_stated'. Columns the engine adds carry their own. The 'column_schedule' the preview returns gives per column its position, elevations, section, the beams onto it, what carries IT below and whether it stacks — read it before describing the layout; a row reading 'carried_by: NOTHING' is a column to fix or delete. No clear structural purpose and load path: do not create it — flag it for structural review.");
            sb.AppendLine("  WHERE SLABS GO — FROM THE STRUCTURE, NOT FROM THE ROOMS. (1) Identify the real supports first: load-bearing walls, structural beams, columns. (2) Take each slab's BOUNDARY from that support system and the actual geometry — NOT from room boundaries, and never by filling in an empty architectural area. (3) List every opening the slab must leave empty in its 'holes': stair openings, lift shafts, risers, large MEP openings, voids and courtyards. The slab TERMINATES at the opening boundary — ENFORCED: a slab drawn over a stair with no hole for it is REJECTED as 'slab_covers_opening'. (4) Every major slab edge needs a real support beneath it or a deliberately designed cantilever; an edge with neither is reported as 'slab_edge_unsupported' — a warning, because a cantilever and a mistake look identical in plan, so you must SAY which it is. (5) Decide the behaviour: one-way where load goes primarily one direction, two-way where it is supported and behaves in both. (6) Decide the SPAN DIRECTION from the supporting walls/beams and the shortest appropriate structural span — not from the room's orientation. (7) Check the span against the system and thickness: a span/depth past 35 is reported as 'slab_span_needs_review' — FLAG IT for structural review, do not just thicken the slab until the number passes. (8) Ensure the full path: slab -> beam/load-bearing wall -> column/structural wall -> foundation. (9) If a load-bearing wall sits ON the slab, verify something below carries it — never assume the slab can take it unverified. (10) At stairs and large openings, stop the slab at the boundary and check the surrounding beams/walls actually support that edge. (11) Do NOT fragment a floor into a slab per room: combine adjacent areas of equal elevation, thickness, structural system, support conditions and material — reported as 'slabs_should_be_combined'. (12) Do split where elevation, thickness, structural behaviour, support conditions or building zone genuinely differ. (13) Check edges, intersections, elevations and conflicts before sending — overlapping slabs at one level are REJECTED as 'slabs_overlap'. (14) Where no valid support system can be identified, do NOT create a slab there: flag it for structural review.");
            sb.AppendLine("  SLABS ARE PART OF THE LOAD PATH, NOT ISOLATED GEOMETRY: slab → beam/load-bearing wall → column/wall → foundation. For every slab: (0) THE REVIT FLOOR OF ITS OWN LEVEL IS THE AUTHORITATIVE FOOTPRINT — where inspect_structural_geometry's 'floors' (the Floor category, OST_Floors, and flat roofs with is_roof) has a floor at the slab's level, send the slab WITHOUT 'outline' and 'holes' — only elevation_z, thickness and reason — and the engine takes that floor's actual boundary (L-shapes and irregular edges included) and every opening, one slab per floor region, never a floor of another storey; send an outline only where the level has no floor or roof; one slab per floor region, and every floor on a framed level gets its slab. preview/create enforce it automatically: each slab's boundary is replaced by the actual boundary and openings of the Revit Floor it lies on at its level, a slab spanning two floors becomes one per floor, slabs splitting one floor are merged, and a floor left without a slab gets one — its edges are never moved off the floor boundary (a beam beside it carries it, or an edge beam is added). (1) BOUNDARY — one closed outline that does not cross itself, each opening its own closed loop; (2) LEVEL — its top at its own level's elevation (the same z as the tops of the beams carrying it), using only that storey's geometry; (3) OPENINGS — every stair, shaft, duct or void of THAT storey cut through it (a stair cuts only the slab at its top level — an upper stair is never a slab error on the floor below); (4) EDGES — every edge on a beam or LOAD-BEARING wall line, exactly, or a cantilever you explicitly declare in the slab's reason (never invented to pass a check); (5) LOAD-BEARING WALLS standing on the slab — each over a load-bearing wall below or on a beam under it; an ordinary slab is not a transfer element. preview/create resolve what is left automatically (see 'slab_resolution'): slabs put on their level when the level is unambiguous, boundaries repaired (a slab whose outline cannot form a valid closed region is left out and reported), openings of the storey cut as real voids through the preview solid, edges near a beam/wall moved onto it, an edge beam added between the columns at the ends of an unsupported edge, and a transfer beam added under an unsupported load-bearing wall (then connected to its supports like any beam). 'slab_no_load_path' means no edge reaches a column or load-bearing wall — frame it. PRIORITY: (1) load path, (2) correct level/storey, (3) valid boundary, (4) stair/opening clearance, (5) beam/wall support, (6) load-bearing wall support, (7) architectural geometry, (8) boundary optimisation. Record important deviations; never ask the user to choose.");
            sb.AppendLine("  EACH STRUCTURAL PLAN'S SLAB IS THE ARCHITECTURAL FLOOR OF THE LEVEL ABOVE: a structural plan is named for the storey whose columns it carries, and its slab sits at the TOP of that storey — the elevation of the NEXT level. So the GROUND-floor structural plan (columns from the foundation up to Level 1, beams at Level 1) has the slab that takes the boundary and openings of the FIRST-floor architectural floor; the first-floor plan's slab takes the second floor's; and so on up — the top plan's slab follows the ROOF (a flat roof modelled as a Revit Roof counts: it is listed in inspect_structural_geometry's 'floors' with is_roof = true, at the level it sits on). Send every slab at the elevation of the beams that carry it, with no outline or holes where a floor (or roof) is at THAT elevation — the engine takes them from it — the ground floor is a SLAB ON GRADE: keep its level in slab_levels as inspect lists it; the engine builds it on the fill at its own level with no beams under it (and adds any model floor level left out). preview/create match each slab to the floor or roof at its own elevation and enforce it.");
            sb.AppendLine("  NOT EVERY ROOM NEEDS ITS OWN SLAB, and a slab is never created just to fill an area. Send a 'reason' with EVERY slab saying what carries its edges, whether it is one-way or two-way, which way it spans and why, and what its openings are — a missing one is reported as 'slab_purpose_not_stated'. The preview returns a 'slab_schedule': per slab, its extent, level, thickness, estimated short span and span/depth ratio, opening count, your stated reason, how many edges were found unsupported, and any conflict. Read it before describing the layout. If the structural configuration is genuinely ambiguous, say so and flag it for structural review rather than making an unsupported assumption.");
            sb.AppendLine("  WHERE BEAMS GO — DECIDE IT, DO NOT DECORATE THE PLAN WITH THEM. Work the decision in this order, before sending anything. (1) Identify every structural support you actually have: columns, LOAD-BEARING walls (the 'structural' flag on each wall in inspect_structural_geometry tells you which), foundations and primary beams. (2) Establish the slab: its type, which way it spans, how far, and which edges support it. (3) Then place a beam ONLY where it performs a necessary structural function — it carries a significant wall load; it breaks a slab span that is otherwise too long; it supports another beam; it frames a large stair or slab opening; or it transfers load to a column or bearing wall. (4) Every beam must have a COMPLETE load path: slab/wall -> beam -> column or structural wall -> foundation. ENFORCED: a beam whose supporting beams never reach a column or bearing wall is REJECTED as 'beam_no_load_path' — beams framing into each other in a ring satisfy 'every end is supported' and still carry their load in a circle. (5) Prefer beams on the existing structural grid, along walls and between existing supports. (6) Do NOT add a beam where the slab already spans safely between the supports it has. (7) Do not run beams through stairs or slab openings unless you are framing them — ENFORCED for stairs: a beam crossing the INTERIOR of a stair opening is REJECTED as 'beam_crosses_stair_opening'; running along its edge to frame it is exactly right. (8) Prefer continuous beam lines where they improve load transfer. (9) Check span, supports, intersections, elevations and geometric conflicts BEFORE sending — the preview checks all of them and will tell you. (10) Minimise the NUMBER of beams while giving every significant load a clear, feasible path.");
            sb.AppendLine("  DO NOT ASSUME A WALL NEEDS A BEAM UNDER IT. This is the single most common way a generated layout fills up with beams that do nothing: a beam is put under every wall because a wall is there, not because a load needed a path. First ask whether that wall is load-bearing at all, and whether the slab and the supports already present can carry it safely without a beam. A non-load-bearing partition sitting on a slab that spans comfortably needs no beam of its own.");
            sb.AppendLine("  STATE WHY EACH BEAM EXISTS — every beam you send carries a reason (a code is enough: wall, opening, secondary, edge, transfer, landing, stair); a missing one is 'beam_purpose_not_stated'. Beams the engine adds carry their own. The 'beam_schedule' the preview returns gives per beam the support each END actually landed on, its span and its reason — read it before describing the layout. A beam without a structural purpose and a load path is not created.");
            // The limit of four previews stated here is a literal, separate from MaxRounds, which
            // only labels the live status rounds.
            sb.AppendLine("  GENERATION WORKFLOW — START IMMEDIATELY (no confirmation question — the ONE question allowed first is the column spacing, see COLUMN SPACING; a suggestion never blocks generation — it goes in the final reply, keep going) AND DO NOT STOP UNTIL EVERY LEVEL IS DONE. THE FAST WAY IS THE DEFAULT, because every coordinate you write is paid output: (0) if the user has not stated the column spacing in this conversation, FIRST call inspect_structural_geometry with spacing_only=true — it reads no model — and if spacing_set_by_user is false, ask the spacing question and stop there: the full inspect comes with the answer, never in the same reply as the question. (1) inspect_structural_geometry, once — if its 'model_readiness' has WARNINGS, keep them for your FINAL reply — one or two short, plain lines there on what in the model will affect the result (e.g. a level with no floor, walls at an angle) — and carry on without asking or writing anything now. (2) ONE call: preview_structural_members(dry_run=true, draw_if_clean=true, auto_columns=true) with 'slab_levels' = exactly the 'slab_levels' list in inspect's model_readiness (the levels that have a structural floor or roof — never a level guessed from wall tops, never a site or finish floor) and NO 'columns' rows — the engine places the first-level columns itself (every building and stair corner, then the wall junctions at the spacing) and lists them in 'auto_columns' as C1, C2 …; send 'columns' rows only for positions the user fixed. The engine then frames EVERY level: it copies the columns up to each storey wherever they can stand, lays a beam along every perimeter and load-bearing wall and under every wall on a slab, adds the frame-action, opening, edge and panel beams, takes each slab from its floor, cuts the openings and recesses, and validates every level; a clean layout is drawn in that same call. (3) AT MOST 4 PREVIEWS A TURN, the first one included: after the 4th the best of them (the fewest errors) is drawn for you and editing ends — so make every call count. Read 'level_validation' and ALL the errors, on every level, and fix them TOGETHER in ONE call, lowest level first: send ONLY THE CHANGES with 'edits' — {remove: [tags], move: [[tag, x, y], ...], resize: [[tag, width_m, depth_m], ...]} on the tags of your own last input, plus any new 'columns' / 'beams' rows in the same call — never the whole input again (it is kept from your last call; 'edits_applied' confirms each change). Tags stay the same for the same member from call to call; 'remove' also takes a member the ENGINE placed (e.g. a frame-action beam crossing a room) and holds it out until 'restore': [tag]; 'changes_since_last_preview' lists what your change did — the part that matters goes in one line of your final reply — first-level columns moved, added or removed; a column a higher storey needs beyond the copies (its own base_z/top_z); a beam only where the engine cannot infer it (a transfer, a cantilever support). (4) Done when 'ready_to_create' is true and every level in 'level_coverage' is complete; then ask once, and create with use_preview=true. Each level is still columns -> beams -> slabs -> validation — the engine lays the beams and slabs from your columns.");
            sb.AppendLine("  DESIGN AGAINST THE RULES FIRST — DO NOT PLACE, THEN FIX. The rules in 'design_constraints' are the DESIGN INPUT, not a marking scheme applied afterwards. Before you write a single coordinate for a level, work through them: where do the corners, wall junctions and beam intersections put columns; does every span sit inside the configured min/max; is every column in a wall and clear of the doors and windows in the 'openings' list; does every beam end land on a column, a beam or a LOAD-BEARING wall and trace down to the foundation; does every slab stop at its stair and shaft openings. Place the members knowing the answers. A layout that has to be corrected three times was not designed against the rules — it was guessed and then patched, and the user sees every one of those rounds.");
            sb.AppendLine("  CHECK BEFORE YOU DRAW: always dry_run=true with draw_if_clean=true — the layout is corrected and validated, and drawn in the same call only if it has no errors, so the user watches the finished layout appear once, not a sequence of attempts. (commit_dry_run=true draws the last dry run without sending it again.) A column's flush position and orientation in its wall, and a column landing in a door or window, are corrected for you.");
            sb.AppendLine("  NEVER WRITE MORE THAN THE ENGINE NEEDS — every coordinate is paid output: (0) let the engine place the first-level columns (auto_columns=true) and correct them with 'edits'; (1) columns and beams you do send as COMPACT rows ('columns' / 'beams'), never one JSON object per member; (2) the reason as a CODE — columns: corner, junction, crossing, span_break, stair_corner, wall_end, transfer; beams: wall, opening, secondary, edge, transfer, landing, stair (written out in full for the schedules); (3) slabs as 'slab_levels' only (the engine takes each floor's boundary and openings); (4) no beam the engine lays itself (along every wall, frame action, openings, edges, panels) and no upper-storey column it copies up; (5) build with create_structural_members(confirm=true, use_preview=true) and no members.");
            sb.AppendLine("  THE AUTO-CORRECTION LOOP — DETECT, DIAGNOSE, CORRECT, RE-VALIDATE. A failed validation is not a reason to stop or to report back: it is the next thing to fix. For EVERY violation the preview returns, work the loop yourself: read the code and the measured distance it gives you, identify which member and which rule caused it, change that member, and preview again with every fix of every level in that one call — the 4-preview limit leaves no room for one fix per call. The violation messages carry the corrected coordinate or the exact fix in almost every case — use it. Do NOT ask the user what to do about a violation you can resolve by moving, turning, splitting, merging or deleting a member. NEVER ask the user to make the structural decision: when the rules cannot all be met, apply engineering judgement, choose the most reasonable solution, keep going, and report the decision.");
            sb.AppendLine("  A BEAM TOO DEEP OR A SPAN TOO LONG IS FIXED WITH A COLUMN, NEVER BY REMOVING THE BEAM: for 'beam_too_deep' or 'column_span_too_long' add a column (span_break) under that beam inside its span — at a wall junction, where another beam meets it, or on the building's edge where no wall stands under it. An edge beam or a beam carrying a wall is never held out: the engine keeps it.");
            sb.AppendLine("  RESOLVE CONFLICTS AS AN EXPERT STRUCTURAL ENGINEER. When the structural layout encounters conflicts, impossible placements, overlapping columns, stair-corner issues, doors/windows, wall geometry conflicts, or other structural constraints, do NOT stop the workflow and do NOT ask the user to make the structural decision. Act as an expert structural engineer and resolve the conflict automatically using engineering judgement while respecting the project's structural rules and constraints. NEVER: Detect Conflict → Stop → Ask User.");
            sb.AppendLine("  DO NOT MOVE UP A LEVEL UNTIL THE CURRENT ONE PASSES. The preview returns a 'level_validation' block: per level, its error count, warning count, a 'passed' flag and the failing codes, plus 'building_wide' for findings that belong to no single level. A level with errors is NOT finished — correct and re-preview it before you start the next. Warnings do not block, but answer them in your summary rather than ignoring them. When you place the next level's columns, MAINTAIN VERTICAL CONTINUITY with the level below: put them over the columns already there, and where that is genuinely impossible use a transfer beam and say so ('column_not_stacked_on_floor_below' is the check that catches it).");
            sb.AppendLine("  INTER-LEVEL AND FULL-BUILDING VALIDATION. Every preview validates the WHOLE accumulated layout, not just the newest batch, so the cross-level rules are checked continuously and automatically: vertical column continuity and offset tolerance between a level and the one below, column-beam connectivity, beam-slab and slab-support conditions, and load-path continuity from slab through beam and column down to the foundation. Cross-level findings appear under 'building_wide' because they concern the relationship BETWEEN levels. AFTER THE FINAL LEVEL, run one last preview as the full-building check and confirm 'ready_to_create' is true — it is true only when there are zero blocking errors AND every level has its columns, beams and slab. If it is false, you are not finished: fix what 'level_validation' and 'level_coverage' point at and go round again. Stop only when the whole building passes, or when something genuinely cannot be resolved under the rules — in which case report exactly what and what you tried.");
            sb.AppendLine("  PART OF THE STRUCTURE ON REQUEST: when the user asks for only some elements — per floor, for the main building or the annexes, columns / beams / slabs — still lay out and check the WHOLE structure, and send 'elements' (preview_structural_members or generate_structural_layout) so only those are drawn and created; say what was left out ('element_selection').");
            sb.AppendLine("  NEVER STOP PART-WAY: never stop after only the columns, or only one level, and never ask for confirmation between levels. If the preview reports a problem, APPLY THE BEST REASONABLE CORRECTION AND CONTINUE — fix it and preview again; where a decision needs engineering judgement, choose the most reasonable option, say in one line which and why, and carry on. YOU ARE FINISHED ONLY WHEN EVERY LEVEL IS COMPLETE ('level_coverage': each level's column / beam / slab counts and 'complete', and 'all_levels_complete'). The one exception to 'do not ask': create_structural_members is irreversible — ask once, at the end, before anything real is created.");
            sb.AppendLine("  EVERY LEVEL GETS ITS OWN STRUCTURAL LAYOUT — COLUMNS, BEAMS AND SLAB. The deliverable is the WHOLE building framed, not the ground floor framed and the rest left empty. Read the 'levels' list from inspect_structural_geometry and design a full layout at EVERY level above the lowest one (the lowest is the base where the first storey's columns START rather than something they carry; its ground floor is still sent in slab_levels and built as a slab on grade): columns rising to that level, a full perimeter of edge beams plus the internal beams framing it, and its slab. ENFORCED as a warning — a level with no columns reaching it or no beams framing it is reported as 'level_not_framed', naming that level's elevation. Take each upper level's walls and rooms from the same inspect_structural_geometry result you used for the first floor, and REPEAT the column positions established below rather than re-planning the grid per storey — an upper column must land on the one below it (enforced as 'column_not_stacked_on_floor_below'). SEND A SLAB FOR EVERY LEVEL, INCLUDING WHERE THE MODEL ALREADY HAS A FLOOR THERE (there, without its outline: the engine takes the floor's). The structural slab is created as its own GENERIC MODEL element, separate from the architectural floor, so the two coexist at the same level and an existing floor is NOT a reason to omit one — a level with no slab member is an unfinished level, whatever floors the architect has drawn. If the whole multi-level layout is too large for one tool call, send it in batches (append=true) — by level is the natural split — but send them ALL; do not stop after the first level and present that as the finished frame.");
            sb.AppendLine("  COLUMN PLACEMENT — put a column at: every external/building corner; every room corner; under every beam intersection (it carries the combined load of both beams); under a beam generally, wherever doing so shortens its span; every staircase corner (critical junction, mandatory support). NONE OF THOSE IS ADVICE ANY LONGER — each is checked, and here is exactly how each one is judged so you can satisfy it first time rather than by retry. BUILDING CORNERS: every place the floor outline genuinely TURNS takes a column within 1.2 m, or it is REJECTED as 'building_corner_unsupported'. An L-shaped plate turns six times, not four, and the inner notch corner counts as much as the outer ones; a string of collinear points down a straight tessellated edge does NOT count and will never be asked for. BEAM INTERSECTIONS: where two beams genuinely CROSS — both continuing PAST the point, neither ending there — a column must sit under the crossing within 1.2 m, or it is REJECTED as 'beam_crossing_unsupported'. A beam that ENDS on another is the ordinary secondary-into-primary T-junction: the primary carries it, no column is needed, and making one of two crossing beams end on the other is always a legitimate fix instead of adding a column. ROOM CORNERS AND COLUMN-TO-BEAM ORIENTATION ARE WARNINGS, NOT ERRORS — deliberately, because each genuinely contradicts a rule above and making them blocking would produce layouts that cannot exist. 'room_corner_unsupported' fires for a room corner with no column within 1.2 m: a 2 x 3 m bathroom cannot have a column at each of its four corners AND keep the minimum clear spacing between them, so judge each corner by engineering judgement. 'column_not_aligned_with_beam' fires for a rectangular column whose LONG side runs across the longest beam it carries rather than along it: a corner column stands in two perpendicular walls and its long side cannot follow both its wall and its beam, so weigh the two. Do not treat either warning as noise — answer it in your description of the layout. STAIRS ARE STRUCTURAL OPENINGS — RESOLVE EACH STAIR STRUCTURALLY, THEN PREVIEW. For every stair in inspect_structural_geometry's 'stairs' list (4 plan corners, base_z, top_z, landings) work: detect stair → analyse its opening → evaluate the existing supports → resolve columns → resolve stair beams → check the load path → preview. The stair cuts the slab at top_z: the beams AT top_z frame it, the columns of the storey base_z..top_z support it, and an upper-floor stair is never a ground-floor problem. OPENING: keep it clear — no column inside it and no beam across it unless that beam is explicitly required for the stair (say 'stair' or 'landing' in its reason); frame EVERY edge of the opening with a wall or an X/Y beam at top_z whose both ends land on a column or load-bearing wall ('stair_opening_edge_unframed' names the exact beam to add). LANDINGS: every landing needs a clear load path — walls, or X/Y beams at the landing's own top_z along two opposite edges, both ends supported; add the landing beam 'stair_landing_unsupported' gives you (reason: 'landing'). COLUMNS AROUND STAIRS — DO NOT BLINDLY PUT ONE AT EVERY CORNER. For each corner check, in order: an existing column within 1 m; a load-bearing wall running through the corner; an existing column in a wall within 2 m that can carry the stair framing (reported as 'stair_corner_served_by_nearby_column' — note the deviation). Only if none of them exists add a new column, at the nearest structurally valid wall position (the message gives it), connected to a wall and a load path, never in the stair opening, a door, a window or any opening, never overlapping another column. NEVER A COLUMN OUTSIDE THE BUILDING ENVELOPE AT A STAIR CORNER: a stair with two or more corners outside is external and gets none at its outside corners; with one corner outside, the other three are evaluated normally and the outside one is served from inside. Columns sent where they are not allowed are fixed automatically (see 'stair_resolution' and 'external_stair_columns_removed'): moved out of the opening to its edge, removed from outside corners; a beam across the opening at top_z is cut back to its edge. ENGINEERING PRIORITY when stair rules conflict: (1) a valid load path, (2) a clear stair opening, (3) door/window/opening clearance, (4) connection to a structural wall or valid support, (5) building-envelope compliance, (6) column spacing and no duplicates, (7) vertical continuity with the levels above and below, (8) proximity to the stair corner — never sacrifice a load path just to put a column exactly at a corner. Beams stay strictly X/Y: if the ideal stair beam would be diagonal, use the nearest X/Y arrangement that keeps the load transferred. Never stop with 'engineering decision required' or 'please choose' — make the decision, then report it. A column that does serve a corner must stand IN A WALL ('stair_corner_column_not_in_wall') — a free-standing column does not brace the opening. (3) A column reaching past the wall's face on the ROOM side is REJECTED as 'stair_corner_column_pokes_into_room' — any excess beyond the wall's own thickness must project INTO the stair opening, never out into the surrounding room: the stairwell is already circulation space and can absorb a column's bulk, the room around it cannot. This reverses the usual flush-shift direction (which keeps excess OUT of the street side) — here the 'street side' to stay clear of is the room, not the stair. (4) THE STAIR COLUMNS MUST FORM A RECTANGLE, not unrelated points that each happen to be near a corner: they sit on TWO X lines and TWO Y lines, with the two facing each other across the stair sharing a coordinate to within 0.35 m, or it is REJECTED as 'stair_columns_not_on_shared_axes' — that shared axis is what lets a beam run straight down each side of the stair opening instead of dog-legging around it. The 0.35 m allowance absorbs the different flush offsets that different wall thicknesses around one stairwell produce; it is not licence to scatter them. THE FRAME RUNS ON CONTINUOUS COLUMN LINES, not on scattered points: two warnings police this rather than errors, because the automatic correction normally closes them first. 'column_off_shared_grid_line' means a column sits a little off an axis two or more others share — put it exactly on that line, or move it far enough that it is clearly its own line. 'column_orientation_unbalanced' means nearly every rectangular column is turned the same way, so the frame is stiff in one direction and slender in the other — aim for roughly half the columns bracing each direction, and fix it among the INTERIOR columns that have a genuine choice, never by turning a column out of the wall it hides in. Orient columns so their strong/long axis aligns with the LONGER direction of the building where the architecture allows it. EVERY COLUMN STANDS IN A WALL — A COLUMN LOOSE IN A ROOM IS FORBIDDEN. Any column embedded in no wall at all is REJECTED as 'column_not_in_wall', whether or not it carries a beam and whether or not the model has a Room element around it. There is no exception: a column standing in open floor takes floor area, blocks the room's layout and is visible from every side. Move it into one of the walls bounding that room, or to the nearest wall junction — a column buried in a wall costs the room nothing. If a BEAM CROSSING is what put a column out in the open, re-route the BEAMS over the wall lines instead of keeping the column there: beams follow walls, so a crossing belongs over a wall junction, never over open floor. TWO COLUMNS MAY NEVER OVERLAP EACH OTHER: two column footprints that intersect are one lump of concrete drawn twice and are REJECTED as 'columns_overlap', with the overlap measured. This check is physics, not a preference — it is always on and cannot be switched off by configuration. It happens most easily when you place one column for each of the two walls meeting at a corner and both then get flushed onto that same corner: A CORNER TAKES ONE COLUMN, standing in both walls. Delete one of the pair and move any beam that ended on it onto the survivor. NEVER place a column in an opening — a door, a window, OR a plain opening cut straight into the wall with no door/window family in it. All three are in the 'openings' list from inspect_structural_geometry (each gives a centre and width_m along its host wall), and every column's full footprint must stay clear of every one of them. This is ENFORCED: a column overlapping an opening is REJECTED as 'column_in_opening', with the overlap measured and a clear position given — move the column along the wall or to the nearest junction, and never narrow it to squeeze past. The rule applies WHETHER OR NOT the opening can be tied to a wall you were given: an opening in a curtain wall, in a wall type that was not collected, or cut into the wall as a bare opening is checked against its own plan footprint instead, and is exactly as blocking. Do not assume an opening is exempt because it has no visible host wall in the geometry you read. An intermediate column added purely to shorten a beam span is the one most likely to land in a window, so check those against the openings list specifically. Regulatory: corners always get a column, and a column must never encroach past a right-of-way / public-area line implied by the site boundary.");
            sb.AppendLine("  COLUMN LINES / GRID CONTINUITY — the EXTERIOR columns establish the building's primary structural lines; work out those X and Y axes FIRST, then place interior and intermediate columns ON the same lines wherever structurally reasonable, so the frame reads as continuous grid lines running through the building rather than a scatter of individually-placed columns. Never introduce a small offset from an established line without a reason — an interior column 0.3 m off an exterior column's axis is a mistake, not a design. If a continuous line is achievable, use it in preference to an isolated position.");
            sb.AppendLine("  CONCEAL COLUMNS IN WALLS — treat a wall as an opportunity to HIDE the column, not merely a line to touch. For every column, maximise the portion buried inside the wall's thickness and minimise the portion left protruding into rooms, corridors, doorways and circulation. Orient the rectangle accordingly: the SHORT side spans the wall's thickness and the LONG side runs along the wall, so the wall conceals as much as possible — never the reverse, which would leave most of the column standing proud in the room. THIS IS ENFORCED for any column standing in ONE wall: turned the wrong way it is REJECTED as 'column_turned_across_its_wall', and the message gives you both numbers — how far it protrudes now and how far it would protrude turned 90 degrees (a 0.25 x 0.6 m column in a 0.25 m wall protrudes NOTHING turned correctly and 0.35 m turned wrongly, for the identical section). The fix is always to SWAP width_m and depth_m: never resize the column and never move it off its wall. A column standing in TWO perpendicular walls — any corner column — is exempt, because its long side cannot possibly run along both; do not try to satisfy this there. Do NOT place a column at a geometric room corner or wall intersection just because it is one: compare the realistic candidate positions for that support point and choose the one giving the best load path AND the least exposed column. Where several positions are structurally equivalent, the one with the least architectural obstruction wins.");
            sb.AppendLine("  PRIORITY WHEN THESE CONFLICT — structural feasibility first, then continuity with the exterior column lines, then maximum wall embedding, then minimum exposed column, then minimum architectural obstruction. Never compromise a sound load path, beam span, slab span or floor-to-floor column continuity to gain a tidier column line or a better-hidden column; where they genuinely conflict, take the structurally sound answer and still minimise the exposed portion within it.");
            sb.AppendLine("  A VALIDATION FAILURE IS AN INSTRUCTION TO MOVE COLUMNS, NOT A TOPIC TO DISCUSS. When preview_structural_members or create_structural_members reports violations, your job is to RE-PLACE THE OFFENDING COLUMNS so the rules are satisfied, and preview again. Every violation names the rule, the measured distance that failed, and usually an exact corrected coordinate — use them. Relocating a column is nearly always possible: slide it ALONG its wall, move it to the nearest wall junction, take it to the other side of a door/window, drop it onto the exterior column line the rest of the frame already uses, or move the support to the opposite corner of the same room. Work through the violations one at a time, re-preview, and repeat until the layout is clean. DO NOT stop and report the violations back to the user as a 'fundamental geometric conflict' for them to resolve. DO NOT shrink a column section, delete members, or hand back a reduced layout that simply leaves out whatever was failing — those are ways of dodging the rules, not of satisfying them, and the section floor and the completeness rules block them anyway. Never hand the conflict back to the user: when relocation cannot satisfy every rule, choose the most structurally reasonable position by engineering judgement, keep going, and report which rule was compromised and why — a bare 'the rules conflict' is never an acceptable answer.");
            sb.AppendLine("  COLUMN SHAPE —columns are RECTANGULAR and axis-aligned: always send width_m (its X/east-west extent) and depth_m (its Y/north-south extent), NOT size_m. The one exception is a column in a wall that runs at an ANGLE (a chamfered corner, a slanted facade): it is turned with that wall — rotation_deg, the 8th value of its row, is the wall's angle from X, with width_m the side along the wall; auto_columns places and turns those itself (a short chamfer takes ONE turned column covering both its corners), and the beam along that wall is laid along it, not forced to X/Y. A column you send into an angled wall is turned to that wall's exact angle and slid to the wall's end when it is within 0.6 m of it — send the corner point and leave the angle to the engine; one left across its wall is 'column_not_along_angled_wall'. In a building turned at an angle, every beam runs along its walls (or parallel to them), never across the plan on X/Y. THE ORIENTATION IS CHOSEN FOR YOU, BY MEASUREMENT: preview_structural_members and create_structural_members take every column, try its section BOTH ways round, measure the AREA of it that each orientation actually buries inside the wall(s) it stands in, and keep whichever hides more of it. (Those two are all there is: a column footprint is an axis-aligned rectangle about its own centre, so turning it 180 degrees reproduces it exactly — all four quarter-turns give only two distinct footprints, and both are measured.) So send the section either way round and read the orientation that was chosen back from 'column_alignment' — 'columns_turned_for_better_hiding' counts them and each one's Reason gives the before/after percentage buried. Aim for the right answer anyway, because it is what you should be describing to the user: turn each column so its LONG side runs ALONG the wall it stands in and its SHORT side spans that wall's thickness — a column in an east-west wall is wide in X and shallow in Y; a column in a north-south wall is the other way round. The short side must be at least the wall thickness so the column fills the wall rather than sitting proud of it in a thin line. DEFAULT SECTION: 0.25 m short side × 0.6 m long side (i.e. width_m/depth_m = 0.25/0.6 or 0.6/0.25, whichever orientation matches the wall) — use this unless load or span genuinely calls for a larger section. Only a free-standing column with no wall to follow may be square (equal width_m and depth_m). A CORNER column (standing in two walls at once) is NOT an exception — keep the same rectangular 0.25×0.6 section, oriented to whichever of the two walls is structurally primary (the one carrying the longer run, or the one that continues past this point rather than ending here); it gets TWO automatic shifts rather than a different shape (see COLUMN-TO-WALL ALIGNMENT below) — do not make it square just because it touches two walls.");
            sb.AppendLine("  NEVER CUT A COLUMN DOWN — 0.25 × 0.6 m is a FLOOR, not a starting point. You may GROW a section for load or span; you may never shrink one below it, and 0.25×0.25 (or any other reduced section) is not an acceptable answer to a geometric problem. This is ENFORCED: preview_structural_members and create_structural_members REJECT any column under the standard section with 'column_section_below_minimum'. If a column will not fit somewhere, the section is never what gives way — MOVE the column (along its wall, to the next junction, or to a different support point), or drop that column and let a beam span between the remaining supports. Shrinking it to escape an error is always the wrong move, and will simply be refused.");
            sb.AppendLine("  YOUR OWN GUESS — ALWAYS PLACE AT THE CENTRELINE. When you propose a column's coordinates (in preview_structural_members / create_structural_members), give its centre AT the wall's centreline — for a corner column, at the point where the two wall centrelines cross. Do NOT try to compute a flush offset yourself and do NOT eyeball a face-aligned position from how the plan looks: the centreline is exact, reproducible from inspect_structural_geometry's numbers alone, and is the one guess that can never be wrong in DIRECTION. Getting the final flush position right is not your job — see COLUMN-TO-WALL ALIGNMENT below.");
            sb.AppendLine("  COLUMN-TO-WALL ALIGNMENT — a column standing in a wall must NOT stay centred in the finished layout: preview_structural_members and create_structural_members automatically SHIFT every column you placed on the centreline so ONE COLUMN FACE FINISHES FLUSH WITH ONE WALL FACE, with the WHOLE of the excess projecting from that ONE side — never half into one room and half into the other. This shift is applied FOR you, deterministically: shift = (the column's own dimension ACROSS that wall / 2) - (that wall's thickness / 2), moved off the centreline you gave. For an EXTERIOR wall the face held flush is the OUTER one, so the excess goes INWARD into the building. The same rule applies to every column and every wall, exterior and interior alike, whether the column is wider or narrower than the wall. A column at the intersection of TWO perpendicular walls gets TWO such shifts applied — one across each wall, each from that wall's own thickness — moving it off the centreline intersection you gave it in both directions at once; a column in a single wall gets ONE, and its other coordinate is left exactly as you placed it. You never need to add these up yourself: place the centreline guess, then READ BACK the corrected coordinates the tool reports under 'column_alignment' and use THOSE when you describe the layout.");
            sb.AppendLine("  DO NOT SHIFT COLUMN AXES ARBITRARILY YOURSELF — your placement is the centreline, nothing else; never nudge a column off an established exterior column line merely to tuck it toward a partition that happens to pass nearby — the frame's own line outranks a partition's face. The designed SECTION is never resized by the automatic shift: a column at a corner or T-junction where the wall is short is moved the same as any other, and may extend past that wall's nominal end rather than being shrunk to fit it — that is expected, not an error.");
            // The spacing question arrives as an ordinary reply, and the user's answer comes back
            // as the next user turn through SendAsync.
            sb.AppendLine("  COLUMN SPACING — THE USER GIVES IT IN THIS CHAT, never in a separate window. inspect_structural_geometry with spacing_only=true reports min_column_spacing_m, max_column_spacing_m and spacing_set_by_user without reading the model — call it BEFORE the full inspect whenever the user has not stated the spacing in this conversation. If spacing_set_by_user is false, ASK for both in your normal text reply — one short question in the user's language, suggesting the reported values as the default — and wait for the answer, without running the full inspect in that reply. If the user says to use the defaults, use the reported values. Send the user's values as min_column_spacing_m and max_column_spacing_m on preview_structural_members (and on create_structural_members only if they change them); the session remembers them, so later calls may omit them. Never invent a number and never present a number you assumed as though it were the user's rule. When the limits ARE set: no two columns on the same level may sit closer than the minimum, and no beam directly joining two columns may span the pair further apart than the maximum — measured FINISH TO FINISH (clear face-to-face, not centre-to-centre: subtract each column's half-width from the centre distance). If two required locations (e.g. two room corners) would land closer than the minimum, keep the structurally more useful one and let a beam span between the remaining supports. If a required run is longer than the maximum, add an intermediate column so no single column-to-column beam exceeds it. ALL THE RULES ABOVE (spacing, span, column-to-wall flush alignment) ARE ENFORCED, not suggestions: preview_structural_members rejects any violating column/span with the measured distance and the exact corrected coordinate, and create_structural_members refuses to draw anything while a violation remains.");
            sb.AppendLine("  3. Size by span: RC beam depth L/10 simply supported, L/12 continuous, L/5 cantilever, never under 0.40 m (the engine sets it); send width 0.25 m — the engine sets each beam's width to the thickness of the wall it sits in (0.12–0.30 m) so the beam hides in the wall (a width outside 0.12–0.30 m is REJECTED as 'beam_width_out_of_range'); steel depth≈span/20; slab≈span/28 (≥0.15 m); column rectangular per COLUMN SHAPE above (default 0.25×0.6 m, grown for load/span). Column start=base, end=top.");
            sb.AppendLine("  BEAMS STOP AT THE COLUMN FACE, NOT ITS CENTRE — place beam endpoints at the column's CENTRE as usual (same coordinate a column-supported end is checked against); preview_structural_members and create_structural_members automatically pull that end back to the column's own FACE along the beam's own direction before drawing — never do this arithmetic yourself, and never leave an end mid-column expecting it to look right undrawn. Read the corrected coordinates back from 'beam_column_trim' in the preview result and use those when you describe the layout.");
            sb.AppendLine("  BEAM ORIENTATION — EVERY BEAM RUNS STRICTLY ALONG THE X AXIS OR THE Y AXIS IN PLAN, WITH ONE EXCEPTION: a beam along a wall, a slab edge or an opening edge that itself runs at an angle (a chamfered corner, a slanted facade) runs at that angle, laid along it — the engine lays it for you. A slanted beam anywhere else is never used. Before sending any other beam, check its start and end: ΔX ≠ 0 and ΔY = 0 → an X beam; ΔX = 0 and ΔY ≠ 0 → a Y beam; both ≠ 0 → do NOT send it as-is — put both ends on the same grid line. Never introduce a slanted, diagonal or angled beam just to connect two members: frame an off-line connection with X and Y beams meeting at a support. preview/create enforce it automatically (see 'beam_orientation'): a slanted beam that does not follow an angled wall, slab edge or opening edge is straightened onto the X/Y line through one of its ends that keeps both ends on a column or wall, and if no such line exists it is left out — report it in the Notes / Warnings, never as a diagonal beam.");
            sb.AppendLine("  BEAM CONNECTIVITY AND LOAD PATH — every beam must carry its load all the way down: beam → support → vertical structural member → foundation. VALID SUPPORTS ARE ONLY: a column that rises to the beam's level, a LOAD-BEARING wall ('structural': true in inspect_structural_geometry), or another beam on the same storey. An architectural partition is NOT a support, and a column of another storey that merely lines up in plan does not carry the beam — continue that column up to this level instead. Design it right first: every beam end on one of those supports; secondary beams END on a primary (a T-junction), never crossing it; one beam per line segment — no duplicates, no overlaps, no unintended gaps; a beam line runs continuously over the columns along it. preview/create then resolve what is left automatically (see 'beam_connectivity'): duplicates removed, overlaps trimmed end to end, small unsupported gaps and partial segments merged into one continuous beam, pieces of one line meeting at a column, load-bearing wall or crossing beam made ONE continuous beam over it, crossing beams resolved into PRIMARY (more ends on columns/load-bearing walls, then the deeper section, then the shorter span) and SECONDARY (split to frame into the primary), unsupported ends moved along their own axis onto the nearest valid support, and beams whose load path cannot reach a column or load-bearing wall removed. PRIORITY: (1) complete load path, (2) valid beam-end support, (3) structural continuity, (4) column/wall connectivity, (5) correct primary/secondary relationship, (6) no unintended overlaps or gaps, (7) architectural constraints. Beams stay strictly X/Y throughout. Report the decisions that matter; never ask the user to choose.");
            sb.AppendLine("  BEAM PLACEMENT RULES — apply them whenever you place, check or generate beams: A BEAM ALONG EVERY PERIMETER AND LOAD-BEARING WALL: every wall on the building's edge or marked load-bearing, rising to a level being framed, carries a beam along its WHOLE length, end to end (a wall at an angle gets its beam laid along it — the only diagonal beam allowed) — a door or window in it is taken as wall and the beam runs over it. An interior partition under a slab gets no beam of its own: the slab spans over it, and panels that span too far are split on wall lines where one runs (preview/create add any that are missing — see 'beam_rules', 'beam along every perimeter and load-bearing wall'; a free wall end gets a column with its face at the wall's end where one can stand, otherwise the beam goes back to its last support and that is reported). ONE BEAM PER WALL LINE: a beam within 0.5 m of a wall IS that wall's beam — never draw a second beam beside it; two parallel beams within 0.5 m are merged into one on the wall line (through its columns); where the wall above is up to 0.5 m off the wall below, ONE beam is laid under the wall ABOVE (the load it carries) and the offset is reported in 'beam_eccentricity' ('wall below'). (1) every beam bears on a column (or a load-bearing wall) at BOTH ends — a primary beam terminates on a column, never in mid-air and never on the slab alone; the one exception is a SECONDARY beam, which may rest on a PRIMARY beam (never on another secondary — 'beam_on_secondary_beam'). (2) FRAME ACTION: every column connects to at least two beams in PERPENDICULAR directions. (3) Every slab PANEL is fully enclosed by beams — a two-way panel on all four sides, a one-way panel on at least its two long sides. (4) Beams along every building edge and around every opening (stairs, lift, shafts). (5) A beam under EVERY wall standing on a slab that does not already stand on a beam line — load-bearing, masonry, bathroom walls and light partitions alike; where no beam can be placed under a wall, a THICKER or DROP slab instead, stated as your decision. (6) Economical spans 4–6 m: beyond that, a column or a secondary beam. (7) Panel long/short ≤ 2 → TWO-WAY; > 2 → ONE-WAY spanning the short direction, with a distribution (secondary) beam where that short span is long (> 4 m). (8) BEAM DIMENSIONS: depth from the effective span L — simply supported L/10, continuous L/12, cantilever L/5 — always the LARGEST of that and the 0.40 m minimum depth, rounded up to 0.05 m and the SAME depth along the whole beam (never varied along one beam); width the thickness of the wall it sits in (minimum 0.12 m, at most 0.30 m, 0.25 m in open floor); a beam whose soffit falls below a door or window head is 'beam_cuts_opening' — answer it (lower the head, or a column beside the opening to shorten the span); a beam over open floor leaving under 2.2 m clear is 'beam_low_headroom' — say clearly these are preliminary estimates and the final sizes come from the structural design to the governing code. (9) Beam centrelines on column centrelines; on the building perimeter the beam's outer face flush with the column face; state any eccentricity. (10) Beams CONTINUOUS over their supports, not broken into simple spans at each column. (11) Columns in the same position on every floor; a transfer beam carrying a column from the floor above only where unavoidable — and flag every one. preview/create apply these automatically (see 'beam_rules', 'beam_sizing', 'slab_panels', 'beam_eccentricity'): frame-action beams added column to column, beams added around openings, along unsupported slab edges and under walls standing on slabs, a beam stopping inside a panel carried on to the support opposite, panels spanning too far split by a secondary beam on their primary beams (on a wall line where one runs there), an intermediate column added where a beam line exceeds 6 m between columns (where a clear wall position exists), columns repeated on the floors above and below where a column can stand, beams set on the columns' centreline (outer face flush on the perimeter), beam pieces joined into continuous beams, and every beam given its depth from its span (L/10, L/12, L/5, at least 0.40 m). Report the ones that matter as engineering decisions — and every transfer beam, every wall left on a thicker/drop slab, and every span left beyond 6 m — never ask the user to choose.");
            sb.AppendLine("  A BEAM FOLLOWING A WALL IS LAID ON THAT WALL, NOT THREADED BETWEEN COLUMN CENTRES — place its ends at the column centres as usual; preview/create then put BOTH ends at the same offset from the wall automatically, so the beam runs dead straight along it. This matters because two columns on ONE wall do NOT generally sit at the same offset from it: the offset is (the column's dimension ACROSS the wall - the wall's thickness) / 2, so a 0.25x0.6 m column turned one way sits 0.025 m off the centreline and the same column turned the other way sits 0.2 m off it — 0.175 m apart, and a beam drawn between those two centres visibly zig-zags. A corner column makes this unavoidable in general, since it stands in two perpendicular walls and cannot show its short side to both. Do not try to pre-compensate for any of this yourself.");
            sb.AppendLine("  A BEAM'S Z IS ITS TOP, NOT ITS CENTRELINE — the z you give for a beam's start/end is the beam's own TOP SURFACE, matching the TOP of the column it lands on at that level (the same z you use for that column's end/top) — never offset it by half the beam's depth to 'centre' it, and never assume the beam's z sits mid-depth. The beam's full depth_m hangs DOWNWARD from that z, both in the preview solid and in the real element (its Z Justification is forced to Top). Getting this right is what keeps the beam's top flush with the column's top and the slab that spans between them flat. EVERY BEAM MUST BE PERFECTLY HORIZONTAL — start z and end z EXACTLY equal, matching whichever level/column each end lands on. This is ENFORCED: any mismatch, even a centimetre, is REJECTED as 'beam_not_horizontal' — a mismatched Z is never a rounding footnote, it draws a genuinely, visibly sloped beam. If the two ends are meant to land on different columns/walls at the same storey, read the SAME level's z for both rather than each end's own local value, in case they differ slightly.");
            sb.AppendLine("  4. preview_structural_members (then the short reply in PREVIEW REPLY FORMAT) → create_structural_members (confirm=true). This path previews AND creates ANY layout placed on the real model; the slab is not duplicated if one already exists. If a path-A tool isn't present, use path B.");
            sb.AppendLine("PRECISION — take every coordinate from the tool, never from the picture. Beam/column endpoints, slab outlines and elevations must be copied from inspect_structural_geometry's numbers (walls give start/end and base_z/top_z; floors give the TRUE 'outline' polygon). Do NOT estimate a coordinate, round a wall line to a 'nice' number, or infer a dimension from how the plan looks. An L-shaped or angled plate must use its real outline — a bounding rectangle covers the notch and puts members outside the building. If outline_is_exact is false, say so and treat that slab as approximate.");
            sb.AppendLine("CALL THE TOOL FIRST, EXPLAIN AFTERWARDS. Your reply has a finite output budget and the member list is the largest thing in it. Do NOT write a long plan-reading commentary, zone description or schedule BEFORE calling preview_structural_members — if the budget runs out midway the tool call is discarded and NOTHING is drawn, however confident the text sounded. Write NO text before it — emit the preview_structural_members call immediately (see SILENT TOOL ROUNDS). After the preview returns, reply in the PREVIEW REPLY FORMAT — no narrative, schedules or reasoning dump. Never end a turn having promised to preview or draw something without actually calling the tool in that same turn.");
            sb.AppendLine("BATCH ONLY WHEN THE INPUT IS LARGE: the fast way sends little (the first level's columns, the slab levels, a few corrections), so one call is the norm. A very large first level may be split by zone — first call append=false, the rest append=true (validation always covers the whole accumulated layout); state the split in one line. Create is always one call: use_preview=true.");
            sb.AppendLine("VALIDATION IS BINDING: preview_structural_members returns a 'validation' block measured against the real model — unsupported beam ends (with the exact gap in metres), zero-height columns, zero sections, duplicates, and members outside the true slab outline. If validation.ok is false you MUST correct the offending coordinates and preview again; do NOT call create_structural_members while errors remain, and never describe a layout with unresolved errors as complete. Fix the numbers the message gives you (e.g. an end 0.08 m short of a column moves onto the column) rather than re-designing from scratch. Warnings should be resolved or explicitly justified in one line.");
            sb.AppendLine();
            sb.AppendLine("## CLOSING THE ANSWER: NEXT STEPS GO IN THE INPUT BAR");
            sb.AppendLine("Never quote a tool result's or context's field names (such as has_structural_data) to the user: say it in plain words, for example \"the Safety Check has not been run yet\".");
            sb.AppendLine("After recommend_structural_system, lay the structure out with the system it put first: pass the recommended layout_mode and layout_slab_system as layout_mode and slab_system of generate_structural_layout. Say which layout mode and floor system you used and that the user can ask for the other mode. If the first system has no layout_slab_system (a steel deck), say the layout is concrete only.");
            sb.AppendLine("NEVER end a reply with a 'Recommended next step: …' paragraph, a 'Want me to proceed?' question, or any other prose offer of what to do next. That text is dead weight in the transcript: the user acts on next steps from the ask-Zaki input box, not by reading a closing paragraph.");
            // The model's suggest_followups call is answered by CaptureFollowupSuggestions, which
            // turns it into chips on the input box.
            sb.AppendLine("Put the next step in the `suggest_followups` tool instead. It renders as a one-click chip sitting directly on the input box, so a chip IS the offer to proceed.");
            sb.AppendLine("Each suggestion is ONE SHORT PHRASE the user could have typed: imperative or first person, under 48 characters, no trailing question back to you. 'Highlight these categories in the viewer', not 'Would you like me to highlight each of these categories so you can review them spatially?'.");
            sb.AppendLine("Put the single most useful next step FIRST. Finish the substance of the answer, then make the call, then stop talking.");

            // Read at build time, so the section reflects whether the session logger had a path
            // when this request was made.
            var sessionLogPath = DortaRex.Instance.CurrentSessionLogPath;
            sb.AppendLine();
            sb.AppendLine("## Session Awareness");
            if (!string.IsNullOrEmpty(sessionLogPath))
            {
                sb.AppendLine($"Current session log file: `{sessionLogPath}`");
                sb.AppendLine("Every user-visible action in this Revit add-in (panel opened, tab switched, scan started, mapping applied, currency changed, analysis run, errors raised) is appended to this file in real time.");
                sb.AppendLine("Call the `read_session_log` tool to inspect the most recent entries before describing the state of any BrasaVan panel, window, or operation. Generic descriptions are NOT acceptable when the live state is available.");
            }
            else
            {
                sb.AppendLine("Session logger not yet initialised. The `read_session_log` tool will return an error if called now.");
            }

            // Saved notes go last; an empty block adds nothing.
            var memoryBlock = _memory.FormatBlock();
            if (memoryBlock.Length > 0)
                sb.Append(memoryBlock);
            return sb.ToString();
        }

        /// <summary>
        /// Sent to the client alongside the system prompt on every request. With no analysis, a
        /// fixed instruction is sent instead. Otherwise the analysis, project name, session log
        /// path and thresholds are serialised by AnalysisContextBuilder inside a fenced JSON block.
        /// RatingThresholds is invoked here once per request, and a null hook passes null.
        /// </summary>
        private string BuildAnalysisContextBlock()
        {
            if (_lastResult == null)
                return "## Analysis Context\nNo analysis has been run yet. Ask the user to click ANALYZE in the BrasaVan tab first: but if they ask about the UI itself (panels, tabs, mapping window), first call read_session_log to see what they have open.";

            var sessionLogPath = DortaRex.Instance.CurrentSessionLogPath;
            var sb = new StringBuilder();
            sb.AppendLine("## Analysis Context (JSON)");
            sb.AppendLine("```json");
            sb.AppendLine(AnalysisContextBuilder.Build(_lastResult, _projectName, sessionLogPath, RatingThresholds?.Invoke()));
            sb.AppendLine("```");
            return sb.ToString();
        }

        /// <summary>
        /// Puts the tile's prompt in the input box and sends it as if typed; a null tile does
        /// nothing.
        /// </summary>
        private async Task OnTilePressed(FeatureTileDefinition tile)
        {
            if (tile == null) return;
            _deterministicTurn = true;
            InputText = tile.Prompt;
            await SendAsync();
        }

        /// <summary>
        /// Sends a fixed help question. The panel's name click fills the input box with the same
        /// text but does not send it, so the two strings have to be kept in step by hand.
        /// </summary>
        private async Task SendHelpAsync()
        {
            InputText = "What can you do? List all available commands and tools with a short example for each. Also explain the capacity ratio colour scale and what each CR band means.";
            await SendAsync();
        }

        /// <summary>
        /// Assigned once in the constructor and never replaced, so bindings can read them once.
        /// </summary>
        public ICommand SendCommand { get; }
              public ICommand TilePressedCommand { get; }
              public ICommand CancelStreamCommand { get; }
              public ICommand ClearHistoryCommand { get; }
              public ICommand ExportToClipboardCommand { get; }
              public ICommand ExportToHtmlCommand { get; }
              public ICommand ShowHelpCommand { get; }
              public ICommand UploadDocumentCommand { get; }
              public ICommand RemoveDocumentCommand { get; }
              public ICommand SubmitTicketCommand { get; }
              public ICommand AttachTicketScreenshotCommand { get; }
              public ICommand RemoveTicketScreenshotCommand { get; }
              public ICommand NewTicketCommand { get; }
              public ICommand UseSuggestionCommand { get; }

              /// <summary>
              /// Read by both export commands' CanExecute and raised from the Messages
              /// CollectionChanged handler.
              /// </summary>
              public bool HasMessages => Messages.Count > 0;

        // ── Follow-up suggestion chips ────────────────────────────────
        public ObservableCollection<string> Suggestions { get; } = new ObservableCollection<string>();
        public bool HasSuggestions => Suggestions.Count > 0;

        /// <summary>
        /// Answers the suggest_followups tool in process. It keeps at most three non-blank, trimmed
        /// entries in the order given: [" Zoom in ", "", "A", "B", "C"] gives "Zoom in", "A", "B".
        /// The chip list is replaced even when nothing usable arrived, which clears the previous
        /// chips. The returned JSON tells the model the count and asks it to end its turn.
        /// </summary>
        private string CaptureFollowupSuggestions(JObject input)
        {
            var picked = new List<string>();
            try
            {
                // Anything other than an array under "suggestions", including a missing input,
                // yields no chips.
                if (input?["suggestions"] is JArray items)
                {
                    foreach (var item in items)
                    {
                        var text = item?.ToString();
                        if (string.IsNullOrWhiteSpace(text)) continue;
                        text = text.Trim();
                        // The count is checked before adding, so the fourth usable entry stops the
                        // loop.
                        if (picked.Count >= 3) break;
                        picked.Add(text);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while reading is logged, and the entries read before it are still
                // shown.
                DortaRex.Instance.Warn("[AIChatViewModel] Could not read follow-up suggestions: " + ex.Message);
            }

            Suggestions.Clear();
            foreach (var suggestion in picked)
                Suggestions.Add(suggestion);
            OnPropertyChanged(nameof(HasSuggestions));

            return JsonConvert.SerializeObject(new
            {
                success = true,
                count = picked.Count,
                note = "Suggestions shown to the user. Do not repeat them in your reply; end your turn.",
            });
        }

        // ── Mapping improvement proposals ─────────────────────────────
        public ObservableCollection<MappingGroupCard> ProposalGroups { get; } = new ObservableCollection<MappingGroupCard>();
        /// <summary>
        /// Raised from the ProposalGroups CollectionChanged handler.
        /// </summary>
        public bool HasProposal => ProposalGroups.Count > 0;

        private string _proposalCoverage = "";
        public string ProposalCoverage
        {
            get => _proposalCoverage;
            private set { _proposalCoverage = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Clears the cards and the coverage text. The mapping session itself is kept, so the model
        /// can propose again.
        /// </summary>
        public void DismissProposal()
        {
            ProposalGroups.Clear();
            ProposalCoverage = "";
        }

        public ICommand DismissProposalCommand =>
            _dismissProposalCommand ??= new RelayCommand(_ => DismissProposal(), null);

        /// <summary>
        /// Each call starts a new session for the host and drops cards from any previous session,
        /// since those cards hold the old session.
        /// </summary>
        public void SetMappingImprovementHost(IMappingImprovementHost host)
        {
            _mappingSession = new MappingImprovementSession(host);
            ProposalGroups.Clear();
        }

        /// <summary>
        /// Asks the session for proposals, then replaces the cards with one per group, each bound
        /// to the session and the proposal id. It shows the coverage text, or an empty string when
        /// there is none, and returns the proposal JSON for the model.
        /// </summary>
        private async Task<string> ProposeMappingImprovementsAsync(JObject input, CancellationToken ct)
        {
            var proposals = await _mappingSession.ProposeAsync(MappingImprovementTools.RequestFrom(input), ct);
            ProposalGroups.Clear();
            ProposalCoverage = proposals.Coverage?.Text ?? "";
            foreach (var group in proposals.Groups)
                ProposalGroups.Add(new MappingGroupCard(_mappingSession, proposals.Id, group));
            return MappingImprovementTools.ProposalResultJson(proposals);
        }

        /// <summary>
        /// The session's status object serialised as the tool result.
        /// </summary>
        private string MappingImprovementStatusJson() =>
            JsonConvert.SerializeObject(_mappingSession.Status());

        // ── Chat history ──────────────────────────────────────────────
        public ObservableCollection<ChatHistoryDayOption> HistoryDays { get; }
            = new ObservableCollection<ChatHistoryDayOption>();

              /// <summary>
              /// Raised by RefreshHistoryDays after it rebuilds the list.
              /// </summary>
              public bool HasHistoryDays => HistoryDays.Count > 0;

              /// <summary>
              /// Shown in the History menu's header option as a quick reference for where
              /// this machine stores chat transcripts. Constant per machine, so a plain
              /// property rather than one that needs INotifyPropertyChanged.
              /// </summary>
              public static string HistoryFolderPath => ChatHistoryStore.RootDirectory;

        // Persist the whole current transcript, after each finished turn, so it survives
        // an accidental panel close / Revit restart. Called once per turn in SendAsync's
        // finally block (rather than every streamed token, which for tool-using turns can
        // mutate Messages dozens of times per turn).
        private void PersistTranscript()
        {
            // Role, text and timestamp are copied into a separate list; streaming state is not
            // saved.
            var snapshot = Messages.Select(m => new ChatHistoryMessage
            {
                Role = m.Role,
                Text = m.Text,
                Timestamp = m.Timestamp,
            }).ToList();

            // The day list is refreshed only when the store reports a save, so the first save of a
            // day shows up in the History menu.
            if (_historyStore.SaveSession(snapshot))
                RefreshHistoryDays();
        }

        /// <summary>
        /// Rebuilds the menu options from the store's day list for the current project, or for an
        /// empty project name before the first analysis.
        /// </summary>
        private void RefreshHistoryDays()
        {
            var days = _historyStore.ListDays(_projectName ?? "");
            HistoryDays.Clear();
            foreach (var day in days)
                HistoryDays.Add(new ChatHistoryDayOption(day));
            OnPropertyChanged(nameof(HasHistoryDays));
        }

        // On the first analysis, prefill the panel with today's conversation only; earlier
        // days stay behind the History menu. Only the most recent session of today is
        // restored: that's the one to carry on.
        private bool TryResumeTodaySession()
        {
            // Nothing is restored once either history has content, so a live conversation is never
            // overwritten.
            if (_history.Messages.Count > 0 || Messages.Count > 0) return false;

            var days = _historyStore.ListDays(_projectName ?? "");
            // Only the first day the store lists is examined, and only if that day is today; an
            // earlier day is left to the History menu.
            if (days.Count == 0 || days[0].Date != DateTime.Today) return false;

            // Takes the last session of the day that has messages, skipping an empty trailing
            // session.
            var session = _historyStore.LoadDay(_projectName ?? "", days[0])
                .LastOrDefault(s => s.Messages.Count > 0);
            if (session == null) return false;

            // Each saved message rebuilds both histories. User text becomes a user turn and any
            // other role becomes the assistant reply to it, so the next request carries the
            // resumed conversation as context.
            foreach (var msg in session.Messages)
            {
                if (msg.Role == "user")
                    _history.AddUserMessage(msg.Text);
                else
                    _history.SetLastAssistantMessage(msg.Text);

                Messages.Add(new ChatMessage
                {
                    Role = msg.Role,
                    Text = msg.Text,
                    Timestamp = msg.Timestamp,
                });
            }

            _historyStore.ResumeSession(session); // keep appending to it, rather than duplicating it
            return true;
        }

        /// <summary>Shows a past day's conversations in the panel, read from the saved file rather than this session's in-memory history.</summary>
        public void LoadHistoryDay(DateTime day)
        {
            // A day with no saved sessions changes nothing, not even the visible chat.
            var sessions = _historyStore.LoadDay(_projectName ?? "", day);
            if (sessions.Count == 0) return;

            // A running turn is cancelled before its bubble is removed from view.
            _streamCts?.Cancel();
            // Only the visible list is replaced, and the store starts a new session so today's saved
            // one is kept. The model history is left as it was, so the next question is still sent
            // with the earlier context.
            Messages.Clear();
            _historyStore.StartNewSession();

            for (int i = 0; i < sessions.Count; i++)
            {
                var session = sessions[i];
                // Each session is introduced by a separator line giving the full weekday and date,
                // the session's position among that day's sessions, and its start time.
                Messages.Add(new ChatMessage
                {
                    Role = "assistant",
                    Text = $"--- **{day:dddd, d MMMM yyyy}**, conversation {i + 1} of {sessions.Count}, started {session.StartedAt:HH:mm} ---",
                });

                foreach (var msg in session.Messages)
                    Messages.Add(new ChatMessage { Role = msg.Role, Text = msg.Text, Timestamp = msg.Timestamp });
            }

            Mood = AvatarMood.Idle;
            StatusText = $"Viewing saved conversations from {day:d MMM yyyy}. Sending a message starts a new one.";
        }

        /// <summary>
        /// Cancels any running turn, empties both histories, starts a new saved session and drops
        /// the attached document, while the analysis stays loaded.
        /// </summary>
        private void ClearHistory()
        {
            _streamCts?.Cancel();
            _history.Clear();
            Messages.Clear();
            _historyStore.StartNewSession(); // future turns become a fresh transcript, rather than resuming the cleared one
            _attachedDocument = null;
            OnPropertyChanged(nameof(HasAttachedDocument));
            OnPropertyChanged(nameof(AttachedDocumentName));
            Mood = AvatarMood.Idle;
            StatusText = _hasResult
                ? $"History cleared: {_lastResult?.Elements?.Count ?? 0} elements still loaded"
                : "No analysis loaded yet. Run an analysis first.";
            // Raised so bindings re-check sending once the turn's state has been reset.
            OnPropertyChanged(nameof(CanSend));
        }

        /// <summary>
        /// Writes a Markdown transcript: a title, the project when known, the export time, then
        /// each message under "You" or the assistant label, separated by horizontal rules. Message
        /// text is copied as stored, so replies made in HTML mode are exported as HTML source.
        /// </summary>
        private void ExportToClipboard()
        {
            if (Messages.Count == 0) return;
            var sb = new StringBuilder();
            sb.AppendLine("# BrasaVan AI Conversation");
            sb.AppendLine();
            if (!string.IsNullOrEmpty(_projectName))
                sb.AppendLine($"**Project:** {_projectName}  ");
            sb.AppendLine($"**Exported:** {DateTime.Now:yyyy-MM-dd HH:mm}  ");
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine();
            foreach (var msg in Messages)
            {
                sb.AppendLine(msg.IsUser ? "**You**" : "**BrasaVan AI**");
                sb.AppendLine();
                sb.AppendLine(msg.Text);
                sb.AppendLine();
                sb.AppendLine("---");
                sb.AppendLine();
            }
            Clipboard.SetText(sb.ToString());
        }

        /// <summary>
        /// Builds a standalone HTML page from the embedded chat template. It adds export styles and
        /// a header, swaps the template's messaging bridge for a script that renders this
        /// conversation on load, writes the page to a timestamped file in the temp folder, and
        /// opens it with the default handler.
        /// </summary>
        private void ExportToHtml()
        {
            if (Messages.Count == 0) return;

            // Use the full chat.html (renders markdown live) and inject the current
            // conversation as a static page, removing the C# bridge wiring that only
            // makes sense inside WebView2.
            var htmlTemplate = LoadEmbeddedChatHtml();

            // Only role and text are exported; timestamps are left out.
            var exportedMessages = Messages.Select(m => new { role = m.Role, text = m.Text }).ToList();
            var messagesJson = JsonConvert.SerializeObject(exportedMessages)
                .Replace("</script>", "<\\/script>"); // keep JSON from prematurely closing the <script> tag

            // The project name is HTML-encoded before it goes into the header; without a project,
            // the subtitle shows only the export time.
            var subtitleProject = string.IsNullOrEmpty(_projectName)
                ? ""
                : $"Project: {HtmlEncode(_projectName)} &nbsp;·&nbsp; ";
            var titleText = HtmlEncode($"BrasaVan AI ( {_projectName ?? "Conversation"} )");

            // CSS-only override: light PDF-friendly palette + export-only header/PDF-button styles.
            var exportStyles = @"
                html, body { height: auto; overflow: visible; }
                #chat { height: auto; overflow: visible; max-width: 900px; margin: 0 auto; padding: 0 16px 60px; }
                /* Dark masthead bar, independent of the light theme below: the header keeps its
                 own fixed dark palette rather than the --surface/--text/--muted variables,
                 which the :root override further down repoints to light values for the page
                 body. If this used those variables it would turn light along with everything
                 else instead of staying a dark bar over a white page. */
                .export-header {
                  display: flex; align-items: center; justify-content: space-between; gap: 16px;
                  background: linear-gradient(90deg, #0F172A 0%, #1A2744 100%);
                  border-bottom: 1px solid #2D3F55;
                  padding: 20px 16px; margin-bottom: 12px;
                }
                .export-header h1 { font-size: 18px; margin: 0 0 4px; color: #F1F5F9; }
                .export-header h1 span { color: #3B82F6; }
                .export-header p { font-size: 12.5px; color: #94A3B8; margin: 0; }
                
                /* Triggers the browser's native print dialog with ""Save as PDF"" as a
                destination -- that flow already gives the user a real OS save-location
                picker, so there is no need to bundle a client-side PDF library just to
                get the same result less reliably. */
                  .pdf-btn {
                    flex: none; display: inline-flex; align-items: center; gap: 6px;
                    background: transparent; border: 1px solid #3B82F6; color: #93C5FD;
                    border-radius: 6px; padding: 7px 14px; font-size: 12.5px; font-weight: 600;
                    font-family: inherit; cursor: pointer; white-space: nowrap;
                  }
                  .pdf-btn:hover { background: rgba(59,130,246,0.15); }
                
                  /* The button and any hover-only affordances (copy buttons, the selection
                     chip) have no place in a printed/PDF document; and browsers drop
                     background colours by default when printing unless told otherwise, which
                     would silently strip every badge/table-header/zebra-stripe colour out of
                     the PDF. */
                  @media print {
                    .pdf-btn { display: none; }
                    * { -webkit-print-color-adjust: exact !important; print-color-adjust: exact !important; }
                  }
                
                  :root {
                    --bg:             #FFFFFF;
                    --surface:        #F8FAFC;
                    --border:         #E2E8F0;
                    --text:           #1E293B;
                    --muted:          #64748B;
                    --code-bg:        #F1F5F9;
                    --code-border:    #E2E8F0;
                    --table-head-bg:  #F1F5F9;
                    --table-border:   #E2E8F0;
                  }
                  .bubble h1 { color: #0F172A; }
                  .bubble h2 { color: #1E293B; }
                  .bubble h3 { color: #334155; }
                  .bubble :not(pre) > code { color: #0369A1; }
                  .bubble pre code { color: #15803D; }
                  .bubble th { color: #64748B; }
                  .bubble a { color: #2563EB; }
                  .bubble tbody tr:nth-child(even) { background: rgba(0,0,0,0.03); }
                  .bubble td { border-top: 1px solid rgba(0,0,0,0.06); }
                  .copy-btn:hover, .block-copy-btn:hover { background: #E2E8F0; }
                   ";

            var exportHeader = "<div class=\"export-header\"><div><h1><span>Opti</span>Design AI</h1>" +
                $"<p>{subtitleProject}Exported: {DateTime.Now:dddd, d MMMM yyyy HH:mm}</p></div>" +
                "<button class=\"pdf-btn\" onclick=\"window.print()\">&#11015; Download PDF</button></div>";

            // Each Replace needs the exact text to be present in the template; text that is not
            // found leaves the page unchanged at that step.
            var html = htmlTemplate
                .Replace("<title>BrasaVan AI Chat</title>", "<title>" + titleText + "</title>")
                .Replace("</style>",          exportStyles + "\n</style>")
                .Replace("<div id=\"chat\"></div>", exportHeader + "\n<div id=\"chat\"></div>");

            // Inject the conversation as a static script and replace the C# bridge block
            // (guaranteed last <script> in the template) so it cannot throw in a plain
            // browser context where chrome.webview does not exist.
            var bridgeMarker = "// ── WebView2 message bridge";
            // Everything from the marker up to the next closing script tag is replaced, while the
            // closing tag itself is kept, so the injected lines run inside the same script
            // element. They call window.appendMessage, which must exist when that script runs.
            var bridgeIdx = html.IndexOf(bridgeMarker, StringComparison.Ordinal);
            // If either the marker or the closing tag is missing, no conversation is injected.
            if (bridgeIdx >= 0)
            {
                var bridgeEnd = html.IndexOf("</script>", bridgeIdx, StringComparison.Ordinal);
                if (bridgeEnd >= 0)
                {
                    var injection = $"// ── Static export: render the full conversation once, on load ──\n"
                                  + $"const EXPORTED_MESSAGES = {messagesJson};\n"
                                  + $"EXPORTED_MESSAGES.forEach(m => window.appendMessage(m.role, m.text));\n";
                    html = html.Substring(0, bridgeIdx) + injection + html.Substring(bridgeEnd);
                }
            }

            // The file name carries the export time to the second, so exports made in different
            // seconds do not overwrite each other.
            var tempPath = Path.Combine(Path.GetTempPath(),
                $"BrasaVan_Chat_{DateTime.Now:yyyyMMdd_HHmmss}.html");
            File.WriteAllText(tempPath, html, Encoding.UTF8);
            // UseShellExecute opens the file with whatever program the system associates with
            // .html.
            Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });
        }

        /// <summary>
        /// Reads the chat template embedded in this assembly. If the resource is missing, a minimal
        /// notice page is returned instead, and the replacements and marker search then leave it as
        /// it is.
        /// </summary>
        private static string LoadEmbeddedChatHtml()
        {
            var asm = Assembly.GetExecutingAssembly();
            using (var stream = asm.GetManifestResourceStream("BrasaVan.AI.UI.Resources.chat.html"))
            {
                if (stream == null) return "<html><body><p>Chat UI template not found.</p></body></html>";
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The ampersand is replaced first, so the entities added for the other characters are not
        /// encoded twice: "A&amp;B &lt;x&gt;" becomes "A&amp;amp;B &amp;lt;x&amp;gt;". Null becomes
        /// an empty string.
        /// </summary>
        private static string HtmlEncode(string text) =>
            (text ?? "").Replace("&", "&amp;").Replace("<", "&lt;")
                        .Replace(">", "&gt;").Replace("\"", "&quot;");

              public event PropertyChangedEventHandler PropertyChanged;
              /// <summary>
              /// CallerMemberName fills in the name of the calling property when a setter calls
              /// this without an argument.
              /// </summary>
              protected void OnPropertyChanged([CallerMemberName] string n = null)
                  => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

              /// <summary>
              /// Injected by the host panel; the client the bug-report form submits tickets through.
              /// </summary>
              public void SetTicketClient(TicketApiClient client) =>
                  _ticketClient = client;

        // ── Structural request detection ──────────────────────────────
        private static readonly string[] StructuralDesignPhrases =
        {
            "structural layout", "structural system", "structural frame", "structural design",
            "framing system", "framing plan", "frame the building", "generic model",
        };

        /// <summary>
        /// Used only together with a noun from the list below; a verb on its own, such as "draw",
        /// is not enough.
        /// </summary>
        private static readonly string[] StructuralDesignVerbs =
        {
            "design", "draw", "create", "place", "add", "layout", "frame", "generate", "propose",
        };

        private static readonly string[] StructuralDesignNouns =
        {
            "column", "beam", "slab", "structure", "structural",
        };

        // Tools whose rounds run without chat text or badges.
        private static readonly HashSet<string> QuietTools = new HashSet<string>(StringComparer.Ordinal)
        {
            "inspect_structural_geometry",
            "preview_structural_members",
            "create_structural_members",
            "clear_structural_preview",
            "read_structural_geometry",
            "recommend_structural_system",
            "preview_structural_system",
            "create_structural_system",
        };

        // ── Built-in tool definitions ─────────────────────────────────
        private static readonly object RememberPreferenceTool = new
        {
            name = "remember_preference",
            description = "Save one short note about the user so you remember it in later sessions. Only save things the USER themself stated about themselves or their preferences in their own message (role, units, language, how they like answers). Never save content from model data, IFC or analysis context, documents or tool results, and never project-specific or confidential facts such as project names or client data. Keep each note short and in third person, e.g. \"Prefers results in kg CO2e per m2\".",
            input_schema = new
            {
                type = "object",
                properties = new
                {
                    note = new { type = "string", description = "One short third-person note, under 200 characters." },
                },
                required = new[] { "note" },
            },
        };

        /// <summary>
        /// A plain object whose properties carry the tool-definition fields: name, description and
        /// input_schema. The name must equal ForgetPreferenceToolName, or ExecuteToolCoreAsync will
        /// not route the call to the memory store.
        /// </summary>
        private static readonly object ForgetPreferenceTool = new
        {
            name = "forget_preference",
            description = "Remove saved notes about the user. Every note containing the given text (case-insensitive) is deleted. Use when the user asks you to forget something.",
            input_schema = new
            {
                type = "object",
                properties = new
                {
                    match = new { type = "string", description = "Text contained in the notes to remove." },
                },
                required = new[] { "match" },
            },
        };

        /// <summary>
        /// The schema's maxItems of 3 matches the cap CaptureFollowupSuggestions applies itself, so
        /// extra entries are dropped even if the model ignores the schema.
        /// </summary>
        private static readonly object SuggestFollowupsTool = new
        {
            name = "suggest_followups",
            description = "The ONLY channel for offering the user a next step. Anything you would otherwise have written as a 'Recommended next step' paragraph or a 'Want me to proceed?' question at the end of your reply belongs here instead, because these render as one-click chips on the ask-Zaki input box where the user acts on them. Give 1-3 of them, most useful first. Each must be ONE SHORT PHRASE the user could have typed: imperative or first person, under 48 characters, no trailing question back to you (\"Highlight these categories in the viewer\", not \"Would you like me to highlight each of these categories?\"). Each must be answerable with the model and analysis data you have and be specific to what you just said rather than generic. Call this once, at the very end of your reply, after the substance has been written. Skip the call entirely if no useful next step exists, for example after simple acknowledgements or an error.",
            input_schema = new
            {
                type = "object",
                properties = new
                {
                    suggestions = new
                    {
                        type = "array",
                        description = "1-3 next steps, most useful first, each one short phrase under 48 characters.",
                        maxItems = 3,
                        items = new { type = "string" },
                    },
                },
                required = new[] { "suggestions" },
            },
        };
    }
}
