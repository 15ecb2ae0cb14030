/*
 * Hosts the chat panel's code-behind. It follows the view model's Messages, drawing each one as a
 * styled bubble in a fallback renderer, or forwarding it to a web renderer when that mode is
 * active. It also builds the History menu, sends on Enter, fills the help question, and recolours
 * the panel's brushes. Subscriptions move with DataContext changes, and the renderer is created on
 * the first Loaded event.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace BrasaVan.AI.UI.Views;

public partial class AIChatPanel : UserControl
{
    /// <summary>
    /// Both fallback fields stay null until InitFallback runs; AppendToFallback uses that to skip
    /// messages that arrive before the renderer exists.
    /// </summary>
    private ScrollViewer? _fallbackScroller;
    private StackPanel? _fallbackPanel;
    /// <summary>
    /// Chooses where messages, clears and live status go; set once, on the first load.
    /// </summary>
    private bool _useWebView;
    private bool _isLightMode;

    public AIChatPanel()
    {
        InitializeComponent();
        // Subscribed before the first DataContext is set, so the view model assigned by the host
        // is already tracked.
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
    }

    /// <summary>When true, the panel opens on its second tab and skips setting up the chat renderer.</summary>
    public bool BugOnly { get; set; }

    // ── Loaded ─────────────────────────────────────────────────────────────

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // In bug-report-only mode the renderer is never created, so chat messages are not drawn in
        // this panel.
        if (BugOnly)
        {
            MainTabs.SelectedIndex = 1;
            return;
        }
        // A repeated Loaded (the panel re-added to the visual tree) keeps the renderer set up
        // the first time.
        if (_fallbackScroller != null) return;
        // Until this runs, _useWebView is false and _fallbackPanel is null, so AppendToFallback
        // skips any message added before the panel loads; InitFallback then shows them all.
        _useWebView = TryInitWebView();
        // TryInitWebView returns false, so the first load always builds the fallback renderer.
        if (!_useWebView)
            InitFallback();
    }

    private bool TryInitWebView() => false;

    // Inline chat history picker

    private void HistoryBtn_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks without the chat view model as DataContext, or from anything other than a
        // button.
        if (DataContext is not ViewModels.AIChatViewModel vm || sender is not Button b) return;
        // Built fresh on every click, so the day list always reflects the view model's current
        // HistoryDays.
        var menu = new ContextMenu
        {
            PlacementTarget = b,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };

        foreach (var opt in vm.HistoryDays)
        {
            // A per-iteration copy, so each menu item loads its own day.
            var captured = opt;
            var item = new MenuItem { Header = captured.Label };
            item.Click += (_, __) => vm.LoadHistoryDay(captured.Day);
            menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());
        var openFolder = new MenuItem { Header = "Open history folder" };
        openFolder.Click += (_, __) =>
        {
            try
            {
                var p = ViewModels.AIChatViewModel.HistoryFolderPath;
                // The folder is opened only when it exists; any error from opening it is logged as
                // a warning instead of being thrown.
                if (Directory.Exists(p))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                DalmeZa.DortaRex.Instance.Warn("[AIChatPanel] Could not open history folder: " + ex.Message);
            }
        };
        menu.Items.Add(openFolder);
        menu.IsOpen = true;
    }

    // ── Fallback renderer ────────────────────────────────────────────────

    private void InitFallback()
    {
        _fallbackPanel = new StackPanel { Margin = new Thickness(8) };
        _fallbackScroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _fallbackPanel,
            Background = System.Windows.Media.Brushes.Transparent
        };
        // The scroller is added to the ChatHost element from the XAML.
        ChatHost.Children.Add(_fallbackScroller);
        // Messages that arrived before the panel loaded, such as a resumed conversation, are drawn
        // here in one pass.
        if (DataContext is ViewModels.AIChatViewModel vm)
            foreach (ViewModels.ChatMessage m in vm.Messages)
                AppendToFallback(m);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Handlers are moved from the old view model to the new one, so a replaced view model no
        // longer updates this panel.
        if (e.OldValue is ViewModels.AIChatViewModel oldVm)
        {
            oldVm.Messages.CollectionChanged -= OnMessagesChanged;
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
        }
        if (e.NewValue is ViewModels.AIChatViewModel newVm)
        {
            newVm.Messages.CollectionChanged += OnMessagesChanged;
            newVm.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    // ── LiveStatus → status message ───────────────────────────────────────

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only LiveStatus matters here, and only the web renderer shows it; a null status is sent
        // as an empty text.
        if (e.PropertyName != nameof(ViewModels.AIChatViewModel.LiveStatus)) return;
        if (!_useWebView || sender is not ViewModels.AIChatViewModel vm) return;
        PostToWebView(new { type = "status", text = vm.LiveStatus ?? "" });
    }

    // ── Message sync ─────────────────────────────────────────────────────

    private void OnMessagesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // A Reset comes from Messages.Clear, used by ClearHistory and LoadHistoryDay, and empties
        // the whole rendered list.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            if (_useWebView)
                PostToWebView(new { type = "clear" });
            else
                Dispatcher.BeginInvoke(new Action(() => _fallbackPanel?.Children.Clear()));
            return;
        }

        // Removals and other non-add changes are ignored.
        if (e.NewItems == null) return;
        foreach (ViewModels.ChatMessage msg in e.NewItems)
        {
            if (_useWebView)
            {
                AppendToWebView(msg);
                // In web mode each text change is sent as a token, and the end of streaming
                // finalises the message.
                msg.PropertyChanged += (s, pe) =>
                {
                    if (pe.PropertyName == nameof(ViewModels.ChatMessage.Text))
                        SendTokenToWebView(msg.Text);
                    else if (pe.PropertyName == nameof(ViewModels.ChatMessage.IsStreaming) && !msg.IsStreaming)
                        FinalizeWebViewMessage();
                };
            }
            else
            {
                AppendToFallback(msg);
            }
        }
    }

    // ── WebView helpers ──────────────────────────────────────────────────

    private void PostToWebView(object payload) { }

    private void AppendToWebView(ViewModels.ChatMessage msg)
    {
        if (msg.IsAssistant)
            PostToWebView(new { type = "startAssistant" });
        else
            PostToWebView(new { type = "message", role = "user", text = msg.Text });
    }

    private void SendTokenToWebView(string text) =>
        PostToWebView(new { type = "token", text });

    private void FinalizeWebViewMessage() =>
        PostToWebView(new { type = "finalize" });

    // ── Fallback WPF renderer ────────────────────────────────────────────

    private void AppendToFallback(ViewModels.ChatMessage msg)
    {
        // Skips drawing until InitFallback has created the renderer.
        if (_fallbackPanel == null || _fallbackScroller == null) return;

        var tb = new System.Windows.Controls.RichTextBox
        {
            Document = new System.Windows.Documents.FlowDocument
            {
                PagePadding      = new Thickness(0),
                FontFamily       = BrasaVan.AI.UI.Helpers.MarkdownTheme.BodyFont,
                FontSize         = 13,
                LineHeight       = 21.45,
                LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight,
                Foreground       = BrasaVan.AI.UI.Helpers.MarkdownTheme.TextBrush
            },
            IsReadOnly = true,
            IsTabStop = false,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = BrasaVan.AI.UI.Helpers.MarkdownTheme.TextBrush,
            Padding = new Thickness(0),
            FontFamily = BrasaVan.AI.UI.Helpers.MarkdownTheme.BodyFont,
            FontSize = 13
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(tb, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(tb, ScrollBarVisibility.Disabled);
        // Renders the message's current text once; assistant bubbles re-render below as their text
        // grows.
        BrasaVan.AI.UI.Helpers.FallbackMarkdownRenderer.Render(tb.Document, msg.Text);

        // Corner radii and background depend on the role; the side margin and alignment set in the
        // wrapper put user bubbles on the right and the others on the left.
        var border = new Border
        {
            CornerRadius = msg.IsUser
                ? new CornerRadius(12, 12, 2, 12)
                : new CornerRadius(12, 12, 12, 2),
            Padding = new Thickness(10, 7, 10, 7),
            Background = msg.IsUser
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59)),
            Child = tb
        };

        var wrapper = new Border
        {
            Margin = new Thickness(msg.IsUser ? 40 : 4, 2, msg.IsUser ? 4 : 40, 2),
            HorizontalAlignment = msg.IsUser
                ? System.Windows.HorizontalAlignment.Right
                : System.Windows.HorizontalAlignment.Left,
            Child = border
        };

        _fallbackPanel.Children.Add(wrapper);

        if (msg.IsAssistant)
        {
            // Only assistant messages change after they are added, so only they get a text
            // subscription.
            msg.PropertyChanged += (s, pe) =>
            {
                if (pe.PropertyName == nameof(ViewModels.ChatMessage.Text))
                {
                    // Each change re-renders the whole text at Background priority, so repeated
                    // token updates do not block input handling.
                    Dispatcher.BeginInvoke(
                        new Action(() => BrasaVan.AI.UI.Helpers.FallbackMarkdownRenderer.Render(tb.Document, msg.Text)),
                        DispatcherPriority.Background);
                }
            };
        }

        // Scheduled at Background priority so the scroll happens after the new bubble has been
        // laid out.
        Dispatcher.BeginInvoke(new Action(() => _fallbackScroller.ScrollToEnd()), DispatcherPriority.Background);
    }

    // ── UI event handlers ─────────────────────────────────────────────────

    private void ZakiName_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.AIChatViewModel vm)
        {
            // The same help text SendHelpAsync sends; here it is only placed in the box, and the
            // user sends it.
            vm.InputText =
                "What can you do? List all available commands and tools with a short example for each. " +
                "Also explain the capacity ratio colour scale and what each CR band means.";
            InputBox?.Focus();
        }
    }

    /// <summary>
    /// Recolours brushes in the panel's resources in place, so every element using them updates
    /// without being rebuilt.
    /// </summary>
    private void ApplyTheme(bool light)
    {
        if (light)
        {
            SetBrush("AI.Bg",           "#F1F5F9");
            SetBrush("AI.Surface",      "#FFFFFF");
            SetBrush("AI.SurfaceEl",    "#E2E8F0");
            SetBrush("AI.Border",       "#E2E8F0");
            SetBrush("AI.BorderSub",    "#E2E8F0");
            SetBrush("AI.TextPrimary",  "#0F172A");
            SetBrush("AI.TextSub",      "#64748B");
            SetBrush("AI.TextMuted",    "#94A3B8");
            SetBrush("AI.InputBg",      "#F8FAFC");
            SetBrush("AI.InputFg",      "#0F172A");
            SetBrush("AI.TileBg",       "#FFFFFF");
            SetBrush("AI.TileBorder",   "#E2E8F0");
            SetBrush("AI.TileHover",    "#F1F5F9");
            SetBrush("AI.GhostHover",   "#F1F5F9");
            SetBrush("AI.GhostHoverFg", "#0F172A");
        }
        else
        {
            SetBrush("AI.Bg",           "#0F172A");
            SetBrush("AI.Surface",      "#1E293B");
            SetBrush("AI.SurfaceEl",    "#334155");
            SetBrush("AI.Border",       "#334155");
            SetBrush("AI.BorderSub",    "#1E293B");
            SetBrush("AI.TextPrimary",  "#FFFFFF");
            SetBrush("AI.TextSub",      "#94A3B8");
            SetBrush("AI.TextMuted",    "#475569");
            SetBrush("AI.InputBg",      "#1E293B");
            SetBrush("AI.InputFg",      "#F1F5F9");
            SetBrush("AI.TileBg",       "#1E293B");
            SetBrush("AI.TileBorder",   "#334155");
            SetBrush("AI.TileHover",    "#334155");
            SetBrush("AI.GhostHover",   "#1E293B");
            SetBrush("AI.GhostHoverFg", "#FFFFFF");
        }
    }

    private void InputBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Plain Enter sends; with any modifier held, the key is left to the input box.
        if (e.Key == System.Windows.Input.Key.Enter && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
        {
            // Execute does not check CanExecute, but SendAsync checks CanSend and blank input
            // itself.
            if (DataContext is ViewModels.AIChatViewModel vm)
                vm.SendCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Reads the chat template embedded in this assembly, returning a short notice page when the
    /// resource is missing.
    /// </summary>
    private static string LoadEmbeddedHtml()
    {
        var asm = Assembly.GetExecutingAssembly();
        using var stream = asm.GetManifestResourceStream("BrasaVan.AI.UI.Resources.chat.html");
        if (stream == null) return "<html><body><p>Chat UI not found.</p></body></html>";
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private void SetBrush(string key, string hex)
    {
        // Only keys that already hold a SolidColorBrush are changed; a missing key or another
        // brush type is left as it is.
        if (Resources[key] is SolidColorBrush brush)
            brush.Color = (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex);
    }
}
