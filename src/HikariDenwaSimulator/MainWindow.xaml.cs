/*
 * Main simulator window. It subscribes to the registrar, call simulator, DHCP, DHCPv6, number-info
 * and network-lifecycle events, copies their state onto the UI, and turns button clicks into calls
 * on those services. Events can arrive on other threads, so each handler marshals through the
 * Dispatcher before it touches shared fields such as _lineSlots, _inboundCalls or the history
 * list. Network control runs in a fixed order: apply the NIC settings, start listening (possibly
 * waiting for the link and retrying), stop, then revert. Closing the window is refused until that
 * order has been unwound. FAX documents are prepared and sent as tracked tasks so that shutdown
 * can cancel them, await them and dispose of the prepared document.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using HikariDenwa.Core.Network;
using HikariDenwa.Shared.Firewall;
using HikariDenwa.Core.Theme;
using Microsoft.Win32;
using SIPSorcery.SIP;

namespace HikariDenwaSimulator;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared, mutable settings object. The number, channel-count, FAX and NIC handlers below write
    /// to it, and NicConfigurationManager, StartPreconditions and the simulators receive or read
    /// the same instance.
    /// </summary>
    private readonly SimulatorConfig _config;
    private readonly ScenarioState _scenarioState;
    private readonly SipCallSimulator _callSimulator;
    private readonly DhcpProvisioningSimulator _dhcpSimulator;
    private readonly Dhcpv6ProvisioningSimulator _dhcpv6Simulator;
    private readonly NumberInfoProvisioningSimulator _numberInfoSimulator;
    private readonly SIPTransport _sipTransport;
    private readonly SimulatorNetworkLifecycle _networkLifecycle;
    /// <summary>
    /// Wraps the lifecycle's Start and Stop delegates. StartAsync takes a flag (false from the
    /// Start button, true from link-wait retries) and a cancellation token.
    /// </summary>
    private readonly NetworkOperationCoordinator _networkOperations;
    /// <summary>
    /// Replaced on every Start click and cancelled by StopNetworkAsync. Link-wait retries read its
    /// token too, so the retry timer must only run after a Start click has created it.
    /// </summary>
    private CancellationTokenSource? _networkStartCts;
    /// <summary>
    /// True only while StopNetworkAsync runs. UpdateNetworkControls counts it as "active", and
    /// StartNetworkButton_Click refuses to begin while it is set.
    /// </summary>
    private bool _networkStopping;
    /// <summary>
    /// Set once closing has passed its checks. It turns further close attempts into no-ops and
    /// disables network and FAX controls. It is reset only if shutdown fails.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Lets the second Close() issued by the Closing handler through, after the async cleanup has
    /// finished.
    /// </summary>
    private bool _shutdownCompleted;
    /// <summary>
    /// Prepared document owned by this window. It is disposed when replaced, cleared or on
    /// shutdown, and stays set after a send so the same document can be sent again.
    /// </summary>
    private PreparedFaxDocument? _faxDocument;
    /// <summary>
    /// Non-null only while LoadFaxDocumentAsync is converting a document.
    /// ClearFaxDocumentButton_Click uses it as the "abort" signal.
    /// </summary>
    private CancellationTokenSource? _faxPreparationCts;
    private Task<PreparedFaxDocument>? _faxPreparationTask;
    /// <summary>
    /// Non-null only while a FAX send is in flight. While set, selecting, clearing and re-sending
    /// are all refused, and the Closing handler hangs up and awaits it.
    /// </summary>
    private Task<bool>? _faxSendTask;

    /// <summary>
    /// Editable rows bound to the DHCP-side additional-number list. The load methods leave at least
    /// one (possibly blank) row so the list always shows an input field.
    /// </summary>
    private readonly ObservableCollection<AdditionalNumberEntry> _additionalNumbers = new();
    private readonly ObservableCollection<AdditionalNumberEntry> _simulatorAdditionalNumbers = new();
    private bool _isCallActive;
    private bool _isRingingIncoming;
    /// <summary>
    /// Latest snapshot from OnInboundCallsChanged. It is replaced as a whole, never mutated, and is
    /// used to find a talking call across all calls, including ones without a button.
    /// </summary>
    private IReadOnlyList<InboundCallInfo> _inboundCalls = Array.Empty<InboundCallInfo>();

    // 主装置の外線ボタン相当（12ch）。SimulatorConfig.ContractedChannelCountとは別の「模擬PBX側」の席数。
    private const int LineButtonCount = 12;
    private const int LineButtonsPerRow = 6; // XAMLのWrapPanel Width と一致させる（MainWindow.xaml）
    /// <summary>
    /// Button, last lamp state and call, stored as three parallel arrays indexed by button position
    /// 0..11.
    /// </summary>
    private readonly Button[] _lineButtons = new Button[LineButtonCount];
    /// <summary>
    /// A null entry means "never drawn", so the first non-forced refresh still writes every lamp.
    /// </summary>
    private readonly bool?[] _lineLampLastOn = new bool?[LineButtonCount];
    private readonly InboundCallInfo?[] _lineSlots = new InboundCallInfo?[LineButtonCount]; // index = 外線ボタン位置（0始まり）
    private int _selectedLine = -1; // -1 = 選択なし
    /// <summary>
    /// Set by LineButton_Click just before placing a call from an empty button.
    /// OnInboundCallsChanged consumes it when the first new outbound call appears.
    /// </summary>
    private int _pendingOutboundSlot = -1; // 外線ボタン発の発信待ち席番号。受理されると発信呼が席を予約する（-1=なし）
    /// <summary>
    /// Ticks once per lamp-pattern cell. It is started only while at least one button holds a call.
    /// </summary>
    private readonly DispatcherTimer _lineLampTimer = new() { Interval = TimeSpan.FromMilliseconds(LineLampPattern.CellMilliseconds) };
    /// <summary>
    /// One clock shared by all lamps, so lamps with the same pattern blink in step.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _lineLampClock = System.Diagnostics.Stopwatch.StartNew();
    private Brush? _lampOffBrush, _lampRedBrush, _lampGreenBrush;
    private Brush? _lineBorderBrush, _lineSelectedBorderBrush;

    // 発信元表示の「前の番号へ戻る/次へ進む」用の履歴（着信のたびに追加）。index 0 が最新。
    private readonly List<(string Dialed, string Caller, string CallerIdInfo)> _numberDisplayHistory = new();
    /// <summary>
    /// Position in _numberDisplayHistory currently shown; -1 before any incoming call. A larger
    /// index means an older entry.
    /// </summary>
    private int _numberDisplayHistoryIndex = -1;
    private bool _nicApplied;     // NIC設定を適用済みか（復元まで続く）
    /// <summary>
    /// True while a NIC apply or revert, or the first phase of a Start click, is running. It
    /// disables every network button except as UpdateNetworkControls allows.
    /// </summary>
    private bool _networkControlBusy;
    /// <summary>
    /// Non-null exactly while the window is waiting for the link to come up. UpdateNetworkControls
    /// treats that like "running", so Stop stays usable.
    /// </summary>
    private DispatcherTimer? _startRetryTimer;   // リンクダウン中に［開始］された時の待機タイマー
    /// <summary>
    /// Guards the async timer tick. A tick that arrives while the previous StartAsync is still
    /// awaiting returns at once.
    /// </summary>
    private bool _retryInProgress;                // リンク待ち再試行タイマーの多重発火防止

    // 同梱の既定FAX原稿。exeの隣に置く。
    internal const string DefaultFaxDocumentFileName = "FAXテスト用紙_TCC版_品質チェック付き_A4縦.pdf";

    /// <summary>
    /// One source per concurrent-capacity run. It is created on start, cancelled by the Stop button
    /// and disposed in the run's finally block.
    /// </summary>
    private CancellationTokenSource? _concurrentTestCts;

    /// <summary>
    /// Constructor. InitializeComponent must run first because every following line uses named XAML
    /// controls. It then loads settings into the controls, subscribes to all service events and
    /// installs the Closing handler.
    /// </summary>
    public MainWindow(
        SimulatorConfig config,
        ScenarioState scenarioState,
        SipRegistrarServer registrar,
        SipCallSimulator callSimulator,
        DhcpProvisioningSimulator dhcpSimulator,
        Dhcpv6ProvisioningSimulator dhcpv6Simulator,
        NumberInfoProvisioningSimulator numberInfoSimulator,
        SIPTransport sipTransport,
        SimulatorNetworkLifecycle networkLifecycle)
    {
        InitializeComponent();
        _config = config;
        _scenarioState = scenarioState;
        _callSimulator = callSimulator;
        _dhcpSimulator = dhcpSimulator;
        _dhcpv6Simulator = dhcpv6Simulator;
        _numberInfoSimulator = numberInfoSimulator;
        _sipTransport = sipTransport;
        _networkLifecycle = networkLifecycle;
        _networkOperations = new NetworkOperationCoordinator(networkLifecycle.Start, networkLifecycle.Stop);
        Title = $"HikariDenwaSimulator（待受ポート: {config.ListenPort}、DHCP: {config.DhcpListenPort}）";
        // Starting with an empty adapter name means RefreshNicSelection selects nothing.
        // DetectExistingNicConfigAsync may later pick the adapter that already holds the
        // configured addresses.
        _config.NetworkInterfaceName = "";
        RefreshNicSelection();
        UpdateNetworkControls();
        // Both startup tasks run concurrently after the window is shown. Each catches or logs its
        // own failures.
        Loaded += async (_, _) => await Task.WhenAll(
            DetectExistingNicConfigAsync(),   // 多重適用防止
            LoadDefaultFaxDocumentAsync());   // 同梱原稿の選択済み表示（起動時に原稿変換を始める）

        // Numbers are loaded into the collections before ItemsSource is assigned, so the bound
        // list shows them from the first layout.
        LoadContractedNumbers(_config.DhcpContractedNumber, _config.DhcpAdditionalNumbers);
        AdditionalNumbersItemsControl.ItemsSource = _additionalNumbers;
        LoadSimulatorNumbers(_config.SimulatorContractedNumber, _config.SimulatorAdditionalNumbers);
        SimulatorAdditionalNumbersItemsControl.ItemsSource = _simulatorAdditionalNumbers;
        LoadContractedChannelCount(_config.ContractedChannelCount);
        FaxReceiveNumberTextBox.Text = _config.FaxReceiveNumber;

        // The scenario list is every FaultScenario value. Selecting the current one raises
        // SelectionChanged, which writes the same value back and logs it.
        ScenarioComboBox.ItemsSource = Enum.GetValues<FaultScenario>();
        ScenarioComboBox.SelectedItem = scenarioState.Current;
        RefreshTestCallNumbers();
        RefreshSimulatorNumbers();

        registrar.OnLog += AppendLog;
        registrar.OnRegistrationStateChanged += OnRegistrationStateChanged;
        callSimulator.OnLog += AppendLog;
        callSimulator.OnCallStateChanged += OnCallStateChanged;
        callSimulator.OnIncomingRingingStateChanged += OnIncomingRingingStateChanged;
        callSimulator.OnInboundCallsChanged += OnInboundCallsChanged;
        callSimulator.OnFaxReceived += OnFaxReceived;
        // Creates the button cells and resolves the lamp brushes that UpdateLineButtons and
        // RefreshLineLamps index into.
        InitializeLineButtons();
        callSimulator.OnIncomingCallInfo += OnIncomingCallInfo;
        callSimulator.OnConcurrentTestResult += OnConcurrentTestResult;
        dhcpSimulator.OnLog += AppendLog;
        dhcpv6Simulator.OnLog += AppendLog;
        dhcpv6Simulator.OnClientLinkLocalObserved += OnBruLinkLocalObserved;
        numberInfoSimulator.OnLog += AppendLog;
        networkLifecycle.OnLog += AppendLog;

        // An async handler cannot delay a close, so every attempt is cancelled first. Once cleanup
        // succeeds, _shutdownCompleted is set and Close() is called again, and that second pass
        // returns at the top and lets the window close.
        Closing += async (_, e) =>
        {
            if (_shutdownCompleted)
            {
                return;
            }

            e.Cancel = true;
            if (_closing)
            {
                return;
            }

            // Closing is refused while listening, while a network operation is busy, or while the
            // NIC settings are still applied. The user must press Stop and then Revert, which
            // leaves the adapter as it was before Apply.
            if (_networkLifecycle.IsRunning || _networkControlBusy || _nicApplied)
            {
                var reason = _networkLifecycle.IsRunning || _networkControlBusy
                    ? "待受(SIP/DHCP)が動いています。先に［停止］を押し、続けて［復元］でNIC設定を元に戻してから閉じてください。"
                    : "NIC設定が適用されたままです。先に［復元］で元に戻してから閉じてください。";
                MessageBox.Show(this, reason, "終了できません",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _closing = true;
            try
            {
                // Cancels an in-flight conversion and awaits it. If the conversion still
                // completes, its document is disposed. Cancellation and other failures are
                // swallowed here.
                _faxPreparationCts?.Cancel();
                if (_faxPreparationTask is not null)
                {
                    try { (await _faxPreparationTask).Dispose(); }
                    catch (Exception) { /* キャンセル済み */ }
                }
                if (_faxSendTask is not null)
                {
                    // Hanging up the FAX test call lets the send task finish, so the await below
                    // can complete.
                    _callSimulator.HangupFaxTestCall();
                    try { await _faxSendTask; } catch (Exception) { /* キャンセル済み */ }
                }
                _faxDocument?.Dispose();
                _faxDocument = null;

                // Listening is stopped before the SIP transport is shut down.
                await StopNetworkAsync();
                _sipTransport.Shutdown();
                _shutdownCompleted = true;
                Close();
            }
            catch (Exception ex)
            {
                // Clearing _closing lets the user try to close again. The window stays open
                // because e.Cancel was already set.
                _closing = false;
                AppendLog("[終了] 待受終了に失敗しました: " + ex.Message);
            }
        };
    }

    /// <summary>
    /// The timestamp is taken on the calling thread before marshalling. Invoke blocks the caller
    /// until the line is added. The newest line goes to index 0, and the report save reverses the
    /// order.
    /// </summary>
    private void AppendLog(string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss} {message}";
        Dispatcher.Invoke(() =>
        {
            LogListBox.Items.Insert(0, line);
            if (LogListBox.Items.Count > 0)
            {
                LogListBox.ScrollIntoView(LogListBox.Items[0]);
            }
        });
    }

    /// <summary>
    /// 例外を「型名とメッセージ、内側へ降りながら一続き」で返す。内側の例外が切り捨てられないよう、
    /// ファイル名と発生元スタック行も付ける。
    /// </summary>
    private static string DescribeException(Exception ex)
    {
        // Walks the InnerException chain from outer to inner and joins the parts with " ← ". For
        // example, a TypeInitializationException wrapping a FileNotFoundException yields
        // "TypeInitializationException: … ← FileNotFoundException: …（ファイル: x.dll）". Only the
        // outermost exception's stack is searched for an origin line: the first line that mentions
        // the application namespace, otherwise the first non-empty line.
        var parts = new List<string>();
        for (var cursor = ex; cursor is not null; cursor = cursor.InnerException)
        {
            var message = string.IsNullOrWhiteSpace(cursor.Message)
                ? cursor.GetType().Name
                : $"{cursor.GetType().Name}: {cursor.Message}";
            var path = cursor switch
            {
                FileNotFoundException f => f.FileName,
                FileLoadException f => f.FileName,
                BadImageFormatException f => f.FileName,
                _ => null,
            };
            if (!string.IsNullOrWhiteSpace(path))
            {
                message += $"（ファイル: {path}）";
            }
            parts.Add(message);
        }

        var stackLines = (ex.StackTrace ?? "")
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToArray();
        var origin = stackLines.FirstOrDefault(l => l.Contains("HikariDenwaSimulator", StringComparison.Ordinal))
                     ?? stackLines.FirstOrDefault();

        return string.Join(" ← ", parts) + (origin is null ? "" : " ［" + origin + "］");
    }

    /// <summary>
    /// Saves the log as text and, on success only, offers to record it in a case folder. If the
    /// save fails, the method returns before asking.
    /// </summary>
    private void SaveReportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "テキストファイル (*.txt)|*.txt|すべてのファイル (*.*)|*.*",
            FileName = $"HikariDenwaSimulator試験結果_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
            DefaultExt = ".txt",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The list holds newest lines first, so reversing writes the file oldest first. Every
            // item is a string because AppendLog only inserts strings.
            var lines = LogListBox.Items.Cast<string>().Reverse();
            File.WriteAllLines(dialog.FileName, lines);
            AppendLog("[試験結果レポート] 保存しました: " + dialog.FileName);
        }
        catch (Exception ex)
        {
            AppendLog("[試験結果レポート] 保存に失敗しました: " + ex.GetType().Name + ": " + ex.Message);
            return;
        }

        if (MessageBox.Show(
                "この試験結果を案件フォルダにも記録しますか？",
                "案件連携",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            RegisterReportToCaseFolder(dialog.FileName);
        }
    }

    /// <summary>
    /// Copies the saved report into &lt;case folder&gt;\report and writes a JSON envelope next to
    /// it. The case name comes from the folder name.
    /// </summary>
    private void RegisterReportToCaseFolder(string savedReportPath)
    {
        var folderDialog = new OpenFolderDialog
        {
            Title = "記録先の案件フォルダを選択してください",
        };
        if (folderDialog.ShowDialog() != true)
        {
            return;
        }

        var caseFolderPath = folderDialog.FolderName;
        // Trailing separators are trimmed so GetFileName returns the last folder name. For
        // example, "D:\cases\A123\" gives "A123" instead of an empty string.
        var caseName = Path.GetFileName(caseFolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // Null means the dialog was cancelled and nothing is written. An empty summary entered
        // with OK is still recorded.
        var summary = ShowSummaryInputDialog($"案件「{caseName}」に記録する一言サマリーを入力してください。");
        if (summary is null)
        {
            return;
        }

        try
        {
            var reportFolderPath = Path.Combine(caseFolderPath, "report");
            Directory.CreateDirectory(reportFolderPath);

            var reportFileName = Path.GetFileName(savedReportPath);
            // A report with the same file name already in the folder is overwritten.
            File.Copy(savedReportPath, Path.Combine(reportFolderPath, reportFileName), overwrite: true);

            var envelope = new ToolReportEnvelope(
                Tool: "HikariDenwaSimulator",
                CaseName: caseName,
                CreatedAt: DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                Summary: summary,
                ReportFile: reportFileName);
            // The envelope name has minute resolution, so two records made in the same minute
            // share one file name and the later write replaces the earlier.
            var envelopeFileName = $"HikariDenwaSimulator_{DateTime.Now:yyyyMMdd_HHmm}.json";
            var json = JsonSerializer.Serialize(envelope, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(Path.Combine(reportFolderPath, envelopeFileName), json);

            AppendLog("[案件連携] 案件「" + caseName + "」のreport配下に記録しました: " + envelopeFileName);
        }
        catch (Exception ex)
        {
            AppendLog("[案件連携] 記録に失敗しました: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Builds a small modal text-input window in code. It returns the text on OK and null on Cancel
    /// or when the window is closed.
    /// </summary>
    private string? ShowSummaryInputDialog(string prompt)
    {
        var window = new Window
        {
            Title = "一言サマリー",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Owner = this,
        };

        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });

        var textBox = new TextBox { Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(textBox);

        var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var okButton = new Button { Content = "OK", Width = 70, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancelButton = new Button { Content = "キャンセル", Width = 70, IsCancel = true };
        buttonPanel.Children.Add(okButton);
        buttonPanel.Children.Add(cancelButton);
        panel.Children.Add(buttonPanel);

        window.Content = panel;

        // result is only set by the OK click. IsDefault lets Enter trigger OK, and IsCancel lets
        // Esc close the window with a non-true DialogResult.
        string? result = null;
        okButton.Click += (_, _) =>
        {
            result = textBox.Text;
            window.DialogResult = true;
        };

        textBox.Focus();
        return window.ShowDialog() == true ? result : null;
    }

    /// <summary>
    /// Marshals the call-active flag to the UI thread and recalculates the hold button.
    /// </summary>
    private void OnCallStateChanged(bool active)
    {
        Dispatcher.Invoke(() =>
        {
            _isCallActive = active;
            UpdateCallStatusDisplay();
        });
    }

    private void OnIncomingRingingStateChanged(bool ringing)
    {
        Dispatcher.Invoke(() =>
        {
            _isRingingIncoming = ringing;
            UpdateCallStatusDisplay();
        });
    }

    /// <summary>
    /// Null when no button is selected or the selected button's slot is empty.
    /// </summary>
    private InboundCallInfo? SelectedCall => _selectedLine < 0 ? null : _lineSlots[_selectedLine];

    /// <summary>12本の外線ボタンを生成する。</summary>
    private void InitializeLineButtons()
    {
        // FindResource throws if any of these theme keys is missing. The brushes are cached
        // because lamps are repainted on every timer tick.
        _lampOffBrush = (Brush)FindResource("Brush.Surface.Base");
        _lampRedBrush = (Brush)FindResource("Brush.Status.Ringing");
        _lampGreenBrush = (Brush)FindResource("Brush.Status.Ok");
        _lineBorderBrush = (Brush)FindResource("Brush.Border.Strong");
        _lineSelectedBorderBrush = (Brush)FindResource("Brush.Accent.Base");
        var style = (Style)FindResource("LineKey");

        for (int i = 0; i < LineButtonCount; i++)
        {
            var number = new TextBlock
            {
                Text = (i + 1).ToString(),
                Width = 16,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 2, 0),
            };
            // Tag carries the 0-based position, which LineButton_Click reads back. The tooltip is
            // placed on the enclosing cell, which UpdateLineButtons reaches through button.Parent.
            var button = new Button
            {
                Style = style,
                Background = _lampOffBrush,
                VerticalAlignment = VerticalAlignment.Top,
                Tag = i,
            };
            AutomationProperties.SetName(button, $"外線{i + 1}");
            button.Click += LineButton_Click;
            var cell = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 8, 5),
                ToolTip = $"外線{i + 1}: 空き",
            };
            cell.Children.Add(number);
            cell.Children.Add(button);
            _lineButtons[i] = button;
            LineButtonsPanel.Children.Add(cell);
        }

        _lineLampTimer.Tick += (_, _) => RefreshLineLamps(false);
    }

    /// <summary>
    /// Reconciles the new call list with the 12 buttons so that a call keeps its button for as long
    /// as it exists.
    /// </summary>
    private void OnInboundCallsChanged(IReadOnlyList<InboundCallInfo> calls)
    {
        Dispatcher.Invoke(() =>
        {
            _inboundCalls = calls;

            // 席ごとの呼を、もとの席を保ったまま新しい呼の状態へ更新する。存在しなければ空く。
            for (int i = 0; i < LineButtonCount; i++)
            {
                // Each slot is refreshed by call Id. For example, slots [A, empty, B] with calls
                // [B', C] become [empty, empty, B'] before new calls are placed.
                var current = _lineSlots[i];
                _lineSlots[i] = current is null ? null : calls.FirstOrDefault(c => c.Id == current.Id);
            }

            // 新着呼は最小番号の空き席へ割り当てる。空きがなければ、割り当てずログに残す。
            foreach (var call in calls)
            {
                // Only calls not already on a button are placed. Continuing the example, C goes to
                // the lowest empty index, 0.
                if (_lineSlots.Any(s => s?.Id == call.Id))
                {
                    continue;
                }

                var slot = Array.IndexOf(_lineSlots, null);
                // The first new outbound call after a button-initiated call takes the reserved
                // button if that button is still empty; otherwise it falls back to the lowest
                // empty one. Either way the reservation is consumed and the selection moves to
                // that button.
                if (call.Outbound && _pendingOutboundSlot >= 0)
                {
                    if (_lineSlots[_pendingOutboundSlot] is null)
                    {
                        slot = _pendingOutboundSlot;
                    }
                    _pendingOutboundSlot = -1;
                    _selectedLine = slot;
                }

                // When all 12 are taken the loop stops, so this and any later new calls get no
                // button until a slot frees up.
                if (slot < 0)
                {
                    AppendLog($"[外線ボタン] 空きがないため、着信#{call.Id}はボタンに表示されません(ログと［切断］の一括終了では扱えます)。");
                    break;
                }

                _lineSlots[slot] = call;
            }

            // 選択中の席が空いたら、話中呼・保留呼・呼出中の順に自動で選び直す。
            if (_selectedLine < 0 || _lineSlots[_selectedLine] is null)
            {
                // When the selected button has emptied or nothing is selected, the selection is
                // rebuilt. Talking is preferred, then on-hold, then ringing, each at the lowest
                // index; it is -1 if none match.
                _selectedLine = IndexOfLine(InboundCallState.Talking);
                if (_selectedLine < 0) _selectedLine = IndexOfLine(InboundCallState.OnHold);
                if (_selectedLine < 0) _selectedLine = IndexOfLine(InboundCallState.Ringing);
            }

            // The blink timer runs only while at least one lamp can light.
            if (_lineSlots.Any(s => s is not null))
            {
                _lineLampTimer.Start();
            }
            else
            {
                _lineLampTimer.Stop();
            }

            UpdateLineButtons();
            UpdateCallStatusDisplay();
        });
    }

    /// <summary>
    /// Lowest button index holding a call in the given state, or -1.
    /// </summary>
    private int IndexOfLine(InboundCallState state) =>
        Array.FindIndex(_lineSlots, s => s is not null && s.State == state);

    /// <summary>
    /// BeginInvoke returns immediately, so the notifying thread is not held while the modal
    /// MessageBox is open. Notices that arrive after closing has begun are dropped.
    /// </summary>
    private void OnFaxReceived(string path, int pages, bool success)
    {
        // 受信通知はバックグラウンドスレッドから渡る。完了通知で応答を止めない。
        Dispatcher.BeginInvoke(() =>
        {
            if (_closing)
            {
                return;
            }
            MessageBox.Show(
                this,
                success
                    ? $"FAXを受信しました（{pages}ページ）。\n保存先:\n{path}"
                    : $"FAXの受信に失敗しました（途中まで{pages}ページ）。\n保存先:\n{path}\n詳しくはログを確認してください。",
                "FAX受信",
                MessageBoxButton.OK,
                success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        });
    }

    /// <summary>
    /// Updates each cell's tooltip and the selection border (drawn only when the selected button
    /// holds a call), then forces every lamp to repaint.
    /// </summary>
    private void UpdateLineButtons()
    {
        for (int i = 0; i < LineButtonCount; i++)
        {
            var call = _lineSlots[i];
            if (_lineButtons[i].Parent is FrameworkElement cell)
            {
                cell.ToolTip = call is null ? $"外線{i + 1}: 空き（押すと「網→PBX試験発信」の番号へ発信）" : $"外線{i + 1}: {call.Display}";
            }

            bool selected = i == _selectedLine && call is not null;
            _lineButtons[i].BorderBrush = selected ? _lineSelectedBorderBrush : _lineBorderBrush;
            _lineButtons[i].BorderThickness = new Thickness(selected ? 2 : 1);
        }

        RefreshLineLamps(true);
    }

    /// <summary>点灯状態が変わったランプだけ書き換える（force で全部）。</summary>
    private void RefreshLineLamps(bool force)
    {
        // All lamps use one elapsed time, so each pattern is evaluated at the same instant. A lamp
        // is only rewritten when its on/off state changed. Callers pass force=true after slot
        // changes because the colour can change while the lamp stays on, for example red ringing
        // to green talking.
        long elapsed = _lineLampClock.ElapsedMilliseconds;
        for (int i = 0; i < LineButtonCount; i++)
        {
            var lamp = LineLampPattern.FromCall(_lineSlots[i]);
            bool on = LineLampPattern.IsOn(lamp, elapsed);
            if (!force && _lineLampLastOn[i] == on)
            {
                continue;
            }
            _lineLampLastOn[i] = on;
            _lineButtons[i].Background = on ? LineLampPattern.ColorOf(lamp) == LineLampColor.Red ? _lampRedBrush : _lampGreenBrush
                                            : _lampOffBrush;
        }
    }

    /// <summary>
    /// Presses a line key. An empty key places a test call; a ringing or held call is answered,
    /// resumed or has its hold reservation cancelled, subject to the one-talking-call rule.
    /// </summary>
    private async void LineButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int index })
        {
            return;
        }

        // 押した外線を選択し、await 前に対象の呼を確定しておく。
        _selectedLine = index;
        UpdateLineButtons();
        UpdateCallStatusDisplay();

        var call = _lineSlots[index];
        if (call is null)
        {
            // 空き席＝折り返し試験発信。着番号は「網→PBX試験発信」コンボの選択に従う。
            if (_inboundCalls.Any(c => c.State == InboundCallState.Talking))
            {
                AppendLog($"[外線{index + 1}] 通話中の呼を先に［保留］してから発信してください。");
                return;
            }

            // The reservation tells OnInboundCallsChanged which button the new outbound call
            // should take. It is cleared after the call attempt whether or not a call appeared. A
            // new call is refused while any call is talking.
            _pendingOutboundSlot = index;
            await PlaceTestCallFromUiAsync($"[外線{index + 1}]");
            _pendingOutboundSlot = -1;
            return;
        }

        // 押した呼以外で通話中の呼。
        var talking = _inboundCalls.FirstOrDefault(c => c.Id != call.Id && c.State == InboundCallState.Talking);

        // A call already in Talking matches no case below, so pressing its key only selects it.
        // Answering or resuming is refused when another call is talking, because only one call may
        // talk at a time.
        try
        {
            switch (call.State)
            {
                case InboundCallState.Ringing:
                    // A ringing call with a pending hold only has that reservation cancelled. A
                    // ringing outbound call is ignored, because the PBX side is ringing it.
                    if (call.HoldPending)
                    {
                        await _callSimulator.ToggleHoldInboundCallAsync(call.Id); // 応答直後の保留予約を取り消す
                    }
                    else if (call.Outbound)
                    {
                        // PBXが鳴らしている外向き呼は押しても応答しない。
                    }
                    else if (talking is not null)
                    {
                        AppendLog($"[外線{index + 1}] 通話中の#{talking.Id}を先に［保留］してから押してください。");
                    }
                    else
                    {
                        // 実機同様、押下で呼出音を止めて応答する
                        await _callSimulator.AnswerInboundCallAsync(call.Id);
                    }

                    break;
                case InboundCallState.OnHold:
                    if (talking is not null)
                    {
                        AppendLog($"[外線{index + 1}] 通話中の#{talking.Id}を先に［保留］してから押してください。");
                        break;
                    }

                    // For a held call the same toggle resumes it.
                    await _callSimulator.ToggleHoldInboundCallAsync(call.Id);
                    break;
            }
        }
        catch (Exception ex)
        {
            AppendLog($"[外線{index + 1}] 操作中にエラーが発生しました: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            UpdateCallStatusDisplay();
        }
    }

    /// <summary>
    /// Recalculates the hold button from the selected call. The label reads "再開" when held or hold
    /// is pending. The button is enabled for a talking call, for an outbound ringing call, and for
    /// a held call only when no other call is talking. FAX calls are always disabled; for example,
    /// a held call while another call is talking gives a disabled "再開".
    /// </summary>
    private void UpdateCallStatusDisplay()
    {
        var selected = SelectedCall;
        var talking = _inboundCalls.FirstOrDefault(c => c.Id != selected?.Id && c.State == InboundCallState.Talking);

        HoldButton.Content = selected?.State == InboundCallState.OnHold
                             || selected?.HoldPending == true
            ? "再開"
            : "保留";
        HoldButton.IsEnabled = selected is not null && (
            selected.Fax
                ? false
                : selected.State == InboundCallState.Talking
                  || (selected.State == InboundCallState.OnHold && talking is null)
                  || (selected.Outbound && selected.State == InboundCallState.Ringing));
    }

    private async void HoldButton_Click(object sender, RoutedEventArgs e)
    {
        var call = SelectedCall;
        if (call is null)
        {
            return;
        }

        // Disabled during the toggle so a double click cannot send two toggles. The finally block
        // recalculates the state from the updated call list.
        HoldButton.IsEnabled = false;
        try
        {
            await _callSimulator.ToggleHoldInboundCallAsync(call.Id);
        }
        catch (Exception ex)
        {
            AppendLog("[着信] 保留の切り替えでエラーが発生しました: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            UpdateCallStatusDisplay();
        }
    }

    /// <summary>
    /// Every incoming call adds an entry at the front and jumps the view to it. The history is not
    /// trimmed anywhere in this class.
    /// </summary>
    private void OnIncomingCallInfo(string dialedNumber, string callerNumber, string callerIdInfo)
    {
        Dispatcher.Invoke(() =>
        {
            _numberDisplayHistory.Insert(0, (dialedNumber, callerNumber, callerIdInfo));
            _numberDisplayHistoryIndex = 0;
            UpdateNumberDisplayView();
        });
    }

    private void UpdateNumberDisplayView()
    {
        if (_numberDisplayHistoryIndex >= 0 && _numberDisplayHistoryIndex < _numberDisplayHistory.Count)
        {
            var info = _numberDisplayHistory[_numberDisplayHistoryIndex];
            DialedNumberText.Text = info.Dialed;
            CallerNumberDisplayText.Text = info.Caller;
            CallerIdInfoText.Text = info.CallerIdInfo;
        }

        // Prev moves to older entries and Next to newer ones. For example, with 3 entries at index
        // 0, Prev is enabled and Next is disabled.
        NumberDisplayPrevButton.IsEnabled = _numberDisplayHistoryIndex < _numberDisplayHistory.Count - 1;
        NumberDisplayNextButton.IsEnabled = _numberDisplayHistoryIndex > 0;
    }

    private void NumberDisplayPrevButton_Click(object sender, RoutedEventArgs e)
    {
        if (_numberDisplayHistoryIndex < _numberDisplayHistory.Count - 1)
        {
            _numberDisplayHistoryIndex++;
            UpdateNumberDisplayView();
        }
    }

    private void NumberDisplayNextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_numberDisplayHistoryIndex > 0)
        {
            _numberDisplayHistoryIndex--;
            UpdateNumberDisplayView();
        }
    }

    /// <summary>
    /// Null clears the result to "-"; a value shows as "&lt;n&gt;着信".
    /// </summary>
    private void OnConcurrentTestResult(int? acceptedCount) =>
        Dispatcher.Invoke(() => ConcurrentTestResultText.Text = acceptedCount.HasValue ? $"{acceptedCount}着信" : "-");

    /// <summary>
    /// Each combo gets its own list from GetSimulatedNumbers and selects the first entry. It
    /// selects nothing if the list is empty.
    /// </summary>
    private void RefreshTestCallNumbers()
    {
        TestCallNumberComboBox.ItemsSource = _callSimulator.GetSimulatedNumbers();
        TestCallNumberComboBox.SelectedIndex = 0;
        TestFaxCallNumberComboBox.ItemsSource = _callSimulator.GetSimulatedNumbers();
        TestFaxCallNumberComboBox.SelectedIndex = 0;
        ConcurrentTestNumberComboBox.ItemsSource = _callSimulator.GetSimulatedNumbers();
        ConcurrentTestNumberComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// The caller combo is editable, so its Text can hold a number that is not in the list.
    /// </summary>
    private void RefreshSimulatorNumbers()
    {
        // 一覧を更新しても入力途中の発信元番号は消さない。空欄なら先頭の番号を選ぶ。
        var pending = SimulatorCallerNumberComboBox.Text?.Trim() ?? "";
        // Replacing ItemsSource can clear the editable text, which is why the trimmed text is
        // captured first and restored afterwards.
        SimulatorCallerNumberComboBox.ItemsSource = _callSimulator.GetSimulatorNumbers();
        if (string.IsNullOrEmpty(pending))
        {
            SimulatorCallerNumberComboBox.SelectedIndex = 0;
        }
        else
        {
            SimulatorCallerNumberComboBox.Text = pending;
        }
    }

    /// <summary>
    /// 発信操作の直前に発信元番号と通知方法を確定する。
    /// </summary>
    private bool TryGetCallerId(string logPrefix, out OutboundCallerId? caller)
    {
        // Selection indexes 1–3 map to the withheld variants. Index 0 and any other value,
        // including -1, mean Notify.
        var text = SimulatorCallerNumberComboBox.Text?.Trim() ?? "";
        var presentation = CallerIdPresentationComboBox.SelectedIndex switch
        {
            1 => CallerIdPresentation.Anonymous, // 非通知
            2 => CallerIdPresentation.Payphone,  // 公衆電話
            3 => CallerIdPresentation.Unavailable, // 表示圏外
            _ => CallerIdPresentation.Notify,
        };

        // Only ASCII digits are accepted. For example, "03-1234" is rejected because of the
        // hyphen.
        if (text.Length > 0 && !text.All(char.IsAsciiDigit))
        {
            AppendLog($"{logPrefix} 発信元番号（発番号）は数字だけで入力してください: 「{text}」");
            caller = null;
            return false;
        }

        // 番号を通知するなら発信元番号が要る。
        if (text.Length == 0 && presentation == CallerIdPresentation.Notify)
        {
            // An empty number is allowed only with a withheld presentation, and then produces a
            // caller with an empty number.
            AppendLog($"{logPrefix} 発信元番号（発番号）が未入力です。番号を入れるか、通知方法を非通知・公衆電話・表示圏外にしてください。");
            caller = null;
            return false;
        }

        caller = new OutboundCallerId(text, presentation);
        return true;
    }

    /// <summary>
    /// Lists adapter names sorted by name. Loopback adapters and names ending in "-0000" are left
    /// out.
    /// </summary>
    private void RefreshNicSelection()
    {
        // ループバックと、末尾が-0000の仮想アダプタを除外する
        var names = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(nic => nic.Name)
            .Where(name => !name.EndsWith("-0000", StringComparison.Ordinal))
            .OrderBy(name => name)
            .ToList();
        NicSelectionComboBox.ItemsSource = names;
        // The saved name is reselected only if it still exists; otherwise nothing is selected and
        // _config keeps its old name.
        NicSelectionComboBox.SelectedItem = names.Contains(_config.NetworkInterfaceName)
            ? _config.NetworkInterfaceName
            : null;
    }

    /// <summary>
    /// Also fires when code sets SelectedItem, as in RefreshNicSelection and
    /// DetectExistingNicConfigAsync. A null selection leaves _config unchanged.
    /// </summary>
    private void NicSelectionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NicSelectionComboBox.SelectedItem is string name)
        {
            _config.NetworkInterfaceName = name;
            AppendLog($"[NIC設定] 対象インターフェースを「{name}」に変更しました。");
        }
    }

    /// <summary>
    /// Loads the DHCP-side numbers into the text box and the editable rows. A blank row is added
    /// when there are none.
    /// </summary>
    private void LoadContractedNumbers(string contractedNumber, IEnumerable<string> additionalNumbers)
    {
        ContractedNumberTextBox.Text = contractedNumber;
        _additionalNumbers.Clear();
        foreach (var number in additionalNumbers)
        {
            _additionalNumbers.Add(new AdditionalNumberEntry { Value = number });
        }
        if (_additionalNumbers.Count == 0)
        {
            _additionalNumbers.Add(new AdditionalNumberEntry());
        }
    }

    private void LoadContractedChannelCount(int channelCount)
    {
        ContractedChannelCountTextBox.Text = channelCount.ToString();
        UpdateChannelUsageText();
    }

    /// <summary>
    /// Reads _config rather than the text box, so callers must store the count in _config before
    /// calling.
    /// </summary>
    private void UpdateChannelUsageText()
    {
        ChannelUsageText.Text = _config.ContractedChannelCount > 0
            ? "ch（折り返し試験は1呼で2ch消費）"
            : "0=無制限";
    }

    /// <summary>
    /// Same as LoadContractedNumbers but for the simulator-side numbers.
    /// </summary>
    private void LoadSimulatorNumbers(string contractedNumber, IEnumerable<string> additionalNumbers)
    {
        SimulatorContractedNumberTextBox.Text = contractedNumber;
        _simulatorAdditionalNumbers.Clear();
        foreach (var number in additionalNumbers)
        {
            _simulatorAdditionalNumbers.Add(new AdditionalNumberEntry { Value = number });
        }
        if (_simulatorAdditionalNumbers.Count == 0)
        {
            _simulatorAdditionalNumbers.Add(new AdditionalNumberEntry());
        }
    }

    /// <summary>
    /// 現在の契約番号設定（設定タブとSimulator側設定タブ）、契約チャンネル数、FAX受信番号、
    /// 接続NIC、RA送付先アドレスを、ファイルに書き出す。
    /// </summary>
    private void ExportSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "設定ファイル (*.json)|*.json|すべてのファイル (*.*)|*.*",
            FileName = "HikariDenwaSimulator設定.json",
            DefaultExt = ".json",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The RA target address is taken from the text box, not _config. The adapter name may be
        // empty if none was chosen.
        var profile = new SimulatorProfile
        {
            ContractedNumber = _config.DhcpContractedNumber,
            AdditionalNumbers = _config.DhcpAdditionalNumbers,
            SimulatorContractedNumber = _config.SimulatorContractedNumber,
            SimulatorAdditionalNumbers = _config.SimulatorAdditionalNumbers,
            NetworkInterfaceName = _config.NetworkInterfaceName,
            BruLinkLocalAddress = BruLinkLocalTextBox.Text.Trim(),
            ContractedChannelCount = _config.ContractedChannelCount,
            FaxReceiveNumber = _config.FaxReceiveNumber,
        };

        try
        {
            var json = JsonSerializer.Serialize(profile, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(dialog.FileName, json);
            AppendLog("[設定] エクスポートしました: " + dialog.FileName);
        }
        catch (Exception ex)
        {
            AppendLog("[設定] エクスポートに失敗しました: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// エクスポート済みの設定ファイルを読み込み、設定と画面に反映する。
    /// </summary>
    private void ImportSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "設定ファイル (*.json)|*.json|すべてのファイル (*.*)|*.*",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(dialog.FileName);
            // Property names are matched case-insensitively. A file containing only the JSON
            // literal null deserialises to null and is reported without applying anything.
            var profile = JsonSerializer.Deserialize<SimulatorProfile>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (profile is null)
            {
                AppendLog("[設定] インポートに失敗しました: ファイルの内容を読み取れませんでした。");
                return;
            }

            ApplyImportedProfile(profile);
            AppendLog("[設定] インポートしました: " + dialog.FileName);
        }
        catch (Exception ex)
        {
            AppendLog("[設定] インポートに失敗しました: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the imported values into _config first and then reloads the controls, because the
    /// load and refresh methods read from _config.
    /// </summary>
    private void ApplyImportedProfile(SimulatorProfile profile)
    {
        _config.DhcpContractedNumber = profile.ContractedNumber;
        _config.DhcpAdditionalNumbers = profile.AdditionalNumbers;
        _config.SimulatorContractedNumber = profile.SimulatorContractedNumber;
        _config.SimulatorAdditionalNumbers = profile.SimulatorAdditionalNumbers;
        LoadContractedNumbers(_config.DhcpContractedNumber, _config.DhcpAdditionalNumbers);
        LoadSimulatorNumbers(_config.SimulatorContractedNumber, _config.SimulatorAdditionalNumbers);

        // A negative channel count is clamped to 0, which the UI shows as unlimited.
        _config.ContractedChannelCount = Math.Max(0, profile.ContractedChannelCount);
        LoadContractedChannelCount(_config.ContractedChannelCount);

        // A missing FAX number becomes an empty string. Unlike ApplySimulatorNumbersButton_Click,
        // this path logs no mismatch warning.
        _config.FaxReceiveNumber = (profile.FaxReceiveNumber ?? "").Trim();
        FaxReceiveNumberTextBox.Text = _config.FaxReceiveNumber;

        // 試験発信・同時着信試験コンボボックスも新しい電話番号に追随させる
        RefreshTestCallNumbers();
        // Re-reading the caller list keeps any caller number the user has typed.
        RefreshSimulatorNumbers();

        // 接続NIC. While NIC settings are applied the adapter stays, so that Revert acts on the
        // one that was configured.
        if (!_nicApplied && !string.IsNullOrWhiteSpace(profile.NetworkInterfaceName))
        {
            // Once an adapter is applied it is kept, so Revert still targets the adapter that was
            // configured.
            _config.NetworkInterfaceName = profile.NetworkInterfaceName;
            RefreshNicSelection();
        }

        // RA送付先は空なら上書きしない
        if (!string.IsNullOrWhiteSpace(profile.BruLinkLocalAddress))
        {
            // A blank imported address leaves the current or auto-detected address in place.
            BruLinkLocalTextBox.Text = profile.BruLinkLocalAddress.Trim();
        }
    }

    private void AddNumberButton_Click(object sender, RoutedEventArgs e)
    {
        _additionalNumbers.Add(new AdditionalNumberEntry());
    }

    private void RemoveNumberButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: AdditionalNumberEntry entry })
        {
            _additionalNumbers.Remove(entry);
        }
    }

    /// <summary>
    /// Trims every row and drops blank ones. For example, rows " 0312345678 " and "" become
    /// ["0312345678"]. The test-call combos are then refreshed so they list the new numbers.
    /// </summary>
    private void ApplyNumbersButton_Click(object sender, RoutedEventArgs e)
    {
        _config.DhcpContractedNumber = ContractedNumberTextBox.Text.Trim();
        _config.DhcpAdditionalNumbers = _additionalNumbers
            .Select(entry => entry.Value.Trim())
            .Where(value => value.Length > 0)
            .ToArray();
        RefreshTestCallNumbers();
        AppendLog($"[電話番号設定] 契約電話番号: {_config.DhcpContractedNumber} / " +
                  $"追加番号: {string.Join(", ", _config.DhcpAdditionalNumbers)} に変更しました。");
    }

    private void AddSimulatorNumberButton_Click(object sender, RoutedEventArgs e)
    {
        _simulatorAdditionalNumbers.Add(new AdditionalNumberEntry());
    }

    private void RemoveSimulatorNumberButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: AdditionalNumberEntry entry })
        {
            _simulatorAdditionalNumbers.Remove(entry);
        }
    }

    private void ApplySimulatorNumbersButton_Click(object sender, RoutedEventArgs e)
    {
        _config.SimulatorContractedNumber = SimulatorContractedNumberTextBox.Text.Trim();
        _config.SimulatorAdditionalNumbers = _simulatorAdditionalNumbers
            .Select(entry => entry.Value.Trim())
            .Where(value => value.Length > 0)
            .ToArray();

        // Unparseable or negative input becomes 0 (unlimited). For example, "abc" and "-2" give 0,
        // and "4" gives 4. The box is rewritten with the stored value.
        if (!int.TryParse(ContractedChannelCountTextBox.Text.Trim(), out var channelCount) || channelCount < 0)
        {
            channelCount = 0;
        }
        _config.ContractedChannelCount = channelCount;
        LoadContractedChannelCount(channelCount);

        _config.FaxReceiveNumber = FaxReceiveNumberTextBox.Text.Trim();
        // The FAX number is stored even when it matches none of the simulator numbers; the log
        // only warns about it.
        if (_config.FaxReceiveNumber.Length > 0
            && _config.FaxReceiveNumber != _config.SimulatorContractedNumber
            && !_config.SimulatorAdditionalNumbers.Contains(_config.FaxReceiveNumber))
        {
            AppendLog($"[Simulator側設定] FAX受信番号 {_config.FaxReceiveNumber} は契約電話番号・追加番号のどれとも一致しません。着信は未登録番号として話中になります。");
        }

        RefreshSimulatorNumbers();
        AppendLog($"[Simulator側設定] 契約電話番号: {_config.SimulatorContractedNumber} / " +
                  $"追加番号: {string.Join(", ", _config.SimulatorAdditionalNumbers)} / " +
                  $"契約チャンネル数: {(channelCount > 0 ? channelCount + "ch" : "無制限")} / " +
                  $"FAX受信番号: {(_config.FaxReceiveNumber.Length > 0 ? _config.FaxReceiveNumber : "なし")} に変更しました。");
    }

    /// <summary>
    /// Runs the NIC apply on the thread pool with the controls locked. _nicApplied is set only on
    /// success, which unlocks Start and Revert.
    /// </summary>
    private async void ApplyNicConfigButton_Click(object sender, RoutedEventArgs e)
    {
        _networkControlBusy = true;
        UpdateNetworkControls();
        try
        {
            var result = await Task.Run(() => NicConfigurationManager.Apply(_config));
            AppendLog("[NIC設定] " + result.Message);
            if (result.Success)
            {
                _nicApplied = true;
            }
            else
            {
                MessageBox.Show(this, result.Message, "NIC設定を適用できませんでした",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            AppendLog("[NIC設定] 適用に失敗しました: " + ex.Message);
            MessageBox.Show(this, ex.Message, "NIC設定を適用できませんでした",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _networkControlBusy = false;
            UpdateNetworkControls();
        }
    }

    /// <summary>
    /// Derives every network button from the flags. For example, with NIC applied, not running and
    /// not busy, Start and Revert are enabled while Apply and the adapter combo are disabled. While
    /// waiting for the link, only Stop is enabled.
    /// </summary>
    private void UpdateNetworkControls()
    {
        var active = _networkLifecycle.IsRunning || _startRetryTimer is not null || _networkStopping;
        var canManage = !_closing && !_networkControlBusy && !active;
        // NIC設定は適用したら、復元するまで選び直せない。
        NicSelectionComboBox.IsEnabled = canManage && !_nicApplied;
        ApplyNicConfigButton.IsEnabled = canManage && !_nicApplied;
        RevertNicConfigButton.IsEnabled = canManage && _nicApplied;
        // リンク待ち中も開始済み扱い
        StartNetworkButton.IsEnabled = canManage && _nicApplied;
        // リンク待ち中も［停止］で中止できる
        StopNetworkButton.IsEnabled = !_closing && !_networkControlBusy && active && !_networkStopping;
    }

    /// <summary>
    /// 起動時、前回適用したNIC設定が当たったままか確認し、当たっていればボタン状態を合わせる（多重適用防止）。
    /// </summary>
    private async Task DetectExistingNicConfigAsync()
    {
        try
        {
            var states = await NicInspector.EnumerateAsync();
            // The state is checked again after the await, because the user may have applied,
            // started or closed in the meantime.
            if (_closing || _nicApplied || _networkControlBusy || _networkLifecycle.IsRunning)
            {
                return;
            }
            // 対象NIC未選択なら、設定済みアドレスを持つアダプタを選択する
            if (string.IsNullOrWhiteSpace(_config.NetworkInterfaceName))
            {
                // Picking the adapter raises SelectionChanged, which writes its name into _config.
                // This only happens when that name is in the combo list.
                var applied = StartPreconditions.FindAppliedAdapter(_config, states);
                if (applied is not null && NicSelectionComboBox.Items.Contains(applied))
                {
                    NicSelectionComboBox.SelectedItem = applied;
                }
            }
            if (!StartPreconditions.IsNicReady(_config, states))
            {
                return;
            }

            // Marks the NIC as already applied so Apply is not run twice and Revert becomes
            // available.
            _nicApplied = true;
            AppendLog("[NIC設定] 待受に必要なアドレスは既に当たっています（前回の適用が残っているか、NIC設定が不要な構成）。"
                + "［開始］または［復元］を押せます。");
            UpdateNetworkControls();
        }
        catch (Exception ex)
        {
            AppendLog("[NIC設定] 現在の状態を確認できませんでした: " + ex.Message);
        }
    }

    /// <summary>
    /// DHCPv6要求から検出したBRUのリンクローカルアドレスを欄に入れ、経路を自動で張る。
    /// </summary>
    private void OnBruLinkLocalObserved(IPAddress address)
    {
        // Fills in the detected address and starts route setup without awaiting it, so the event's
        // thread is released as soon as Invoke returns.
        Dispatcher.Invoke(() =>
        {
            BruLinkLocalTextBox.Text = address.ToString();
            AppendLog($"[BRU経路] BRUのリンクローカルアドレス({address})をDHCPv6要求から検出しました。"
                + "経路を自動で適用します(要管理者権限)。");
            _ = ApplyBruRouteAsync(address.ToString(), automatic: true);
        });
    }

    /// <summary>
    /// BRU宛の委譲経路を張る。
    /// </summary>
    private async Task ApplyBruRouteAsync(string linkLocal, bool automatic)
    {
        // The route change runs on the thread pool. The longer warning is logged only for
        // automatic attempts that fail.
        var result = await Task.Run(() => NicConfigurationManager.ApplyDelegatedRoute(_config, linkLocal));
        AppendLog("[BRU経路] " + result.Message);
        if (!result.Success && automatic)
        {
            AppendLog("[BRU経路] 警告: 経路を適用できませんでした。このままでは番号情報照会のDNS応答がBRUへ届かず、"
                + "BRU側が「追加情報取得失敗(タイムアウト)」となりREGISTERまで進みません。"
                + "NIC選択を確認したうえで［停止］→［開始］を押すと、経路を張り直します(UACを承認してください)。");
        }
    }

    /// <summary>
    /// BRUのリンクローカルアドレスが分かっていて経路が無ければ張り直す。
    /// </summary>
    private async Task EnsureBruRouteAsync()
    {
        // Re-creates the delegated route only when an address is known and no route exists. Before
        // detection, the detection path sets the route itself.
        var linkLocal = BruLinkLocalTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(linkLocal))
        {
            return; // まだ検出前。検出されれば経路ごと張られる
        }

        var hasRoute = await Task.Run(() => NicConfigurationManager.HasDelegatedRoute(_config));
        if (hasRoute)
        {
            return;
        }

        AppendLog("[BRU経路] 経路が見当たりません（NIC設定の復元で消えたと思われます）。張り直します。");
        await ApplyBruRouteAsync(linkLocal, automatic: true);
    }

    /// <summary>
    /// 待受開始後の確認: IPv6側の設定が当たっていなければ警告する。
    /// DHCPv6(Solicit)は ff02::1:2 宛のマルチキャストで、IPv6の設定が当たっていないと受け取れず、
    /// IA_PD（/56委譲）が渡らないため実機の自動設定は完走しない。
    /// </summary>
    private async Task WarnIfIpv6NotAppliedAsync()
    {
        // Checks the resolved adapter for the RA address (compared case-insensitively) and an
        // Ipv6Advertising value of "Enabled". If either is missing it logs and shows a warning
        // listing each reason.
        var (nic, adapterName) = await ResolveTargetNicAsync();
        if (adapterName is null)
        {
            return; // 待受対象が未設定。設定不足の警告は別の場所で出る
        }
        if (nic is null)
        {
            AppendLog($"[IPv6確認] 対象アダプタ（{adapterName}）を特定できませんでした。");
            return;
        }

        var hasIpv6 = nic.Ipv6Addresses.Any(a => string.Equals(a.Address, _config.RaLocalAddress, StringComparison.OrdinalIgnoreCase));
        var raEnabled = string.Equals(nic.Ipv6Advertising, "Enabled", StringComparison.OrdinalIgnoreCase);

        if (hasIpv6 && raEnabled)
        {
            AppendLog($"[IPv6確認] {adapterName}: {_config.RaLocalAddress} あり／RA広報 Enabled。DHCPv6を受け取れます。");
            return;
        }

        var reasons = new List<string>();
        if (!hasIpv6) reasons.Add($"固定IPv6（{_config.RaLocalAddress}）が当たっていない");
        if (!raEnabled) reasons.Add($"RA広報がEnabledでない（現在: {nic.Ipv6Advertising}）");

        AppendLog($"[IPv6確認] ★{adapterName}: {string.Join("／", reasons)}。この状態ではDHCPv6 Solicitを受け取れず、実機の自動設定は完走しません。");
        MessageBox.Show(
            "IPv6側の設定が当たっていません。\n\n" +
            $"対象アダプタ: {adapterName}\n" +
            string.Join("\n", reasons.Select(reason => "\u3000・" + reason)) + "\n\n" +
            "この状態でもDHCPv4とSIPは応答するため、画面上は正常に見えます。\n" +
            "しかしDHCPv6 Solicitは ff02::1:2 宛のマルチキャストなので受け取れず、\n" +
            "IA_PD（/56委譲）が渡らないため実機の自動設定は完走しません。\n\n" +
            "設定タブの「NIC設定」で［適用］を押し、UACを承認してください。",
            "IPv6設定が未適用です",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Mirror of the apply handler. _nicApplied is cleared only when the revert succeeds.
    /// </summary>
    private async void RevertNicConfigButton_Click(object sender, RoutedEventArgs e)
    {
        _networkControlBusy = true;
        UpdateNetworkControls();
        try
        {
            var result = await Task.Run(() => NicConfigurationManager.Revert(_config));
            AppendLog("[NIC設定] " + result.Message);
            if (result.Success)
            {
                _nicApplied = false;
            }
            else
            {
                MessageBox.Show(this, result.Message, "NIC設定を復元できませんでした",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            AppendLog("[NIC設定] 復元に失敗しました: " + ex.Message);
            MessageBox.Show(this, ex.Message, "NIC設定を復元できませんでした",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _networkControlBusy = false;
            UpdateNetworkControls();
        }
    }

    private async void StartNetworkButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while closing or stopping. The previous token source is disposed before a new
        // one replaces it, and its token is captured so later checks refer to this attempt.
        if (_closing || _networkStopping) return;
        _networkStartCts?.Dispose();
        _networkStartCts = new CancellationTokenSource();
        var token = _networkStartCts.Token;
        _networkControlBusy = true;
        UpdateNetworkControls();

        try
        {
            // NIC状態とファイアウォールの確認を並行に進める。
            var adapterStatesTask = NicInspector.EnumerateAsync();
            // The NIC and firewall inspections run concurrently. The firewall result is awaited
            // only when the preconditions pass.
            var firewallTask = FirewallInspector.InspectAsync(Environment.ProcessPath ?? "", _config.NetworkInterfaceName);
            var adapters = await adapterStatesTask;

            // 設定が揃っていなければ開始しない（NIC設定は自動では当てない）。
            var missing = StartPreconditions.FindMissing(_config, adapters);
            // Missing settings stop the start here; NIC settings are never applied automatically.
            if (missing.Count > 0)
            {
                ShowStartPreconditionDialog(missing);
                return;
            }

            ShowFirewallWarningIfNeeded(await firewallTask);
            if (token.IsCancellationRequested) return;
            // The already fetched adapter list is reused instead of enumerating again.
            var (nic, adapterName) = await ResolveTargetNicAsync(adapters);
            var started = await _networkOperations.StartAsync(false, token);
            if (token.IsCancellationRequested) return;
            if (started)
            {
                SetNetworkStatus(NetworkListenState.Running);
                // Busy is cleared before the route and IPv6 checks so Stop can be pressed while
                // they run. The finally block clears it again.
                _networkControlBusy = false;
                UpdateNetworkControls();
                if (nic is not null && !nic.IsLinkUp)
                {
                    AppendLog($"[リンク確認] {nic.Name} はリンクダウン中です（{nic.Status}）。" +
                              "待受は開始しましたが、BRUを接続するまで通信は始まりません。");
                }
                await EnsureBruRouteAsync();
                if (token.IsCancellationRequested) return;
                await WarnIfIpv6NotAppliedAsync();
                return;
            }

            // 開始できなかったとき、リンクダウンならリンク待ちに入る。
            if (nic is not null && !nic.IsLinkUp)
            {
                // A start that fails on a link-down adapter turns into periodic retries instead of
                // an error dialog.
                EnterLinkWaitMode(nic.Name);
            }
            else
            {
                ShowStartFailedDialog(nic, adapterName);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }
        finally
        {
            _networkControlBusy = false;
            UpdateNetworkControls();
        }
    }

    /// <summary>
    /// リンクダウン中の［開始］時: 3秒ごとに開始を試し、リンクが上がったら待受を始める。
    /// ［停止］はタイマーを止める。
    /// </summary>
    private void EnterLinkWaitMode(string adapterName)
    {
        // Creating _startRetryTimer is what UpdateNetworkControls treats as "active". It must be
        // assigned before the UpdateNetworkControls call below.
        SetNetworkStatus(NetworkListenState.WaitingForLink);
        AppendLog($"[開始] {adapterName} がリンクダウン中のため待受を開けません。" +
                  "リンク待ちに入ります（主装置の電源を入れると自動で開始します。やめるときは［停止］）。");
        _startRetryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _startRetryTimer.Tick += async (_, _) => await TryStartFromLinkWaitAsync();
        _startRetryTimer.Start();
        _networkControlBusy = false;
        UpdateNetworkControls(); // 「待機中(開始済み)」扱いでの操作を戻す
    }

    /// <summary>
    /// Runs on each 3-second tick. If a start attempt fails or is cancelled, the timer keeps
    /// ticking until a start succeeds or Stop removes it.
    /// </summary>
    private async Task TryStartFromLinkWaitAsync()
    {
        if (_retryInProgress || _startRetryTimer is null) return;
        _retryInProgress = true;
        // The token comes from the Start click that entered link-wait. StopNetworkAsync cancels
        // it, which makes an in-flight retry bail out.
        var token = _networkStartCts!.Token;
        try
        {
            if (!await _networkOperations.StartAsync(true, token) || token.IsCancellationRequested) return;
            // Null-conditional because StopNetworkAsync may have removed the timer during the
            // await.
            _startRetryTimer?.Stop();
            _startRetryTimer = null;
            SetNetworkStatus(NetworkListenState.Running);
            AppendLog("[開始] リンクが上がったため、待受を開始しました。");
            UpdateNetworkControls();
            await EnsureBruRouteAsync();
            if (token.IsCancellationRequested) return;
            await WarnIfIpv6NotAppliedAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        finally { _retryInProgress = false; }
    }

    /// <summary>
    /// 待受対象NICを解決する。NICが選択されていればそれを、未選択なら待受アドレスを持つアダプタを対象にする。
    /// </summary>
    private async Task<(NicState? Nic, string? AdapterName)> ResolveTargetNicAsync(
        IReadOnlyList<NicState>? adapters = null)
    {
        // Resolves the target adapter. If an adapter is named, it returns that adapter, or (null,
        // name) when it is absent. Otherwise it returns the adapter holding the listen address,
        // (null, address) when none does, or (null, null) when no listen address is set.
        // ShowStartFailedDialog tells these cases apart.
        adapters ??= await NicInspector.EnumerateAsync();
        var selected = _config.NetworkInterfaceName;
        if (!string.IsNullOrWhiteSpace(selected))
        {
            var nic = adapters.FirstOrDefault(a => string.Equals(a.Name, selected, StringComparison.OrdinalIgnoreCase));
            return (nic, selected);
        }

        var listen = _config.ListenAddress;
        if (string.IsNullOrWhiteSpace(listen))
        {
            return (null, null);
        }

        var inferred = adapters.FirstOrDefault(a =>
            a.Ipv4Addresses.Any(x => string.Equals(x.Address, listen, StringComparison.OrdinalIgnoreCase)) ||
            a.Ipv6Addresses.Any(x => string.Equals(x.Address, listen, StringComparison.OrdinalIgnoreCase)));
        if (inferred is not null)
        {
            AppendLog($"[確認対象] NICが未選択のため、待受アドレス {listen} を持つ「{inferred.Name}」を対象にします。");
            return (inferred, inferred.Name);
        }

        return (null, listen);
    }

    private void ShowStartPreconditionDialog(IReadOnlyList<string> missing)
    {
        // The log gets only the first line of each missing item; the dialog shows them in full.
        AppendLog("[開始] 設定が揃っていないため、待受を開始しません: " + string.Join(" ／ ", missing.Select(m => m.Split('\n')[0])));
        MessageBox.Show(
            this,
            "設定が揃っていないため、待受を開始できません。\n\n" +
            string.Join("\n", missing.Select(m => "\u3000・" + m)),
            "待受を開始できません",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    private void ShowFirewallWarningIfNeeded(FirewallInspection inspection)
    {
        FirewallWarning.ShowIfNeeded(
            this,
            inspection,
            _config.ListenAddress,
            AppendLog,
            "主装置からのDHCP・SIP",
            "主装置からのDHCP・DHCPv6・SIP",
            "主装置",
            "画面は緑になり、エラーも出ないため、気づけません。");
    }

    /// <summary>
    /// Chooses causes from the resolve result. A missing named adapter points to unplugging or
    /// renaming, an unowned listen address points to Apply, and a link-down adapter points to
    /// cabling or power. Otherwise it lists three generic causes.
    /// </summary>
    private void ShowStartFailedDialog(NicState? nic, string? adapterName)
    {
        var reason = string.IsNullOrWhiteSpace(_networkLifecycle.LastError)
            ? "（理由が取得できませんでした。ログタブを確認してください）"
            : _networkLifecycle.LastError;

        var causes = new List<string>();
        if (adapterName is not null && nic is null)
        {
            if (string.IsNullOrWhiteSpace(_config.NetworkInterfaceName))
            {
                causes.Add($"待受アドレス {adapterName} を、どのアダプタも持っていません。\n" +
                           "\u3000\u3000→ 設定タブの「NIC設定」で対象を選び、［適用］を押してUACを承認してください。");
            }
            else
            {
                causes.Add($"アダプタ「{adapterName}」が見つかりません。\n" +
                           "\u3000\u3000→ USB-LANが抜けていないか、名前が変わっていないか確認してください\n" +
                           "\u3000\u3000\u3000（挿し替えると番号が変わります）。");
            }
        }
        else if (nic is not null && !nic.IsLinkUp)
        {
            causes.Add($"「{nic.Name}」のリンクが上がっていません（{nic.Status}）。\n" +
                       "\u3000\u3000→ LANケーブルと主装置(BRU)の電源を確認してください。\n" +
                       "\u3000\u3000\u3000リンクが落ちた直後は固定IPが Tentative になり、bindできません。");
        }

        if (causes.Count == 0)
        {
            causes.Add("NIC設定が当たっていない（設定タブの「NIC設定」で［適用］）");
            causes.Add("対象アダプタの選択が違う");
            causes.Add("同じポートを別のプロセスが使っている（Simulatorの二重起動など）");
        }

        AppendLog($"[開始] ★待受を開始できませんでした（{reason}）。");
        MessageBox.Show(
            $"待受(SIP/DHCP)を開始できませんでした。\n\n理由: {reason}\n\n" +
            "考えられる原因:\n" +
            string.Join("\n", causes.Select(c => "\u3000・" + c)) + "\n\n" +
            "詳細はログタブに出ています。",
            "待受を開始できませんでした",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    private async void StopNetworkButton_Click(object sender, RoutedEventArgs e)
    {
        await StopNetworkAsync();
    }

    /// <summary>
    /// Stops listening, first cancelling any start or link-wait retry. A failure from StopAsync
    /// propagates to the caller; the Closing handler catches it.
    /// </summary>
    private async Task StopNetworkAsync()
    {
        // 開始処理を先に取り消してから待受を止める。
        _networkStopping = true;
        // Setting the flag first disables Start and Stop, so neither can be pressed again while
        // the stop runs.
        UpdateNetworkControls();
        _networkStartCts?.Cancel();

        // リンク待ち中なら中断する
        if (_startRetryTimer is not null)
        {
            // Removing the timer ends link-wait; UpdateNetworkControls no longer counts it as
            // active.
            _startRetryTimer.Stop();
            _startRetryTimer = null;
            AppendLog("[停止] リンク待ちをやめました。");
        }

        try
        {
            await _networkOperations.StopAsync();
            SetNetworkStatus(NetworkListenState.Stopped);
        }
        finally
        {
            _networkStopping = false;
            UpdateNetworkControls();
        }
    }

    private enum NetworkListenState { Stopped, WaitingForLink, Running }

    /// <summary>
    /// The border, lamp and text all get the same state so they change colour together.
    /// </summary>
    private void SetNetworkStatus(NetworkListenState listen)
    {
        // 「待受できているか」であって「通信できているか」ではない。
        var state = listen switch
        {
            NetworkListenState.Running => StatusState.Ok,
            NetworkListenState.WaitingForLink => StatusState.Warn,
            _ => StatusState.Idle,
        };
        StatusProps.SetState(NetworkStatusBorder, state);
        StatusProps.SetState(NetworkLamp, state);
        StatusProps.SetState(NetworkStatusText, state);
        NetworkStatusText.Text = listen switch
        {
            NetworkListenState.Running => "待受（SIP/DHCP）稼働中",
            NetworkListenState.WaitingForLink => "待受（SIP/DHCP）リンク待ち（主装置の電源で自動開始）",
            _ => "待受（SIP/DHCP）停止中",
        };
    }

    private void ScenarioComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ScenarioComboBox.SelectedItem is FaultScenario scenario)
        {
            _scenarioState.Current = scenario;
            AppendLog($"シナリオを {scenario} に切り替えました。");
        }
    }

    /// <summary>
    /// With a button selected, only that call is hung up. Otherwise the simulator's general Hangup
    /// is used.
    /// </summary>
    private void HangupButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedCall is { } call)
        {
            _callSimulator.HangupInboundCall(call.Id);
            return;
        }

        _callSimulator.Hangup();
    }

    private async void TestCallButton_Click(object sender, RoutedEventArgs e)
    {
        // Clears any leftover button reservation so this call is not placed on a reserved button.
        _pendingOutboundSlot = -1;
        await PlaceTestCallFromUiAsync("[網→PBX試験発信]");
    }

    /// <summary>
    /// The button path uses this too. The called number always comes from the "網→PBX試験発信" combo,
    /// and TestCallButton stays disabled until the call attempt returns.
    /// </summary>
    private async Task PlaceTestCallFromUiAsync(string logLabel)
    {
        var number = TestCallNumberComboBox.SelectedItem as string;
        if (number is null)
        {
            AppendLog($"{logLabel} 「網→PBX試験発信」の番号が選ばれていません。");
            return;
        }

        if (!TryGetCallerId(logLabel, out var caller))
        {
            return;
        }

        TestCallButton.IsEnabled = false;
        try
        {
            await _callSimulator.PlaceTestCallToPbxAsync(number, caller);
        }
        catch (Exception ex)
        {
            AppendLog($"{logLabel} エラーが発生しました: {DescribeException(ex)}");
        }
        finally
        {
            TestCallButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Picks one of four texts from the registered flag and whether a number was reported. The time
    /// is added only when a number is present.
    /// </summary>
    private void OnRegistrationStateChanged(bool registered, string number)
    {
        Dispatcher.Invoke(() =>
        {
            var state = registered ? StatusState.Ok : StatusState.Idle;
            StatusProps.SetState(RegistrationStatusBorder, state);
            StatusProps.SetState(RegistrationLamp, state);
            StatusProps.SetState(RegistrationStatusText, state);
            RegistrationStatusText.Text = registered
                ? (string.IsNullOrWhiteSpace(number)
                    ? "レジスト成功"
                    : $"レジスト成功　{number}　（{DateTime.Now:HH:mm:ss}）")
                : (string.IsNullOrWhiteSpace(number)
                    ? "実機未登録（REGISTER待ち）"
                    : $"登録解除されました　{number}　（{DateTime.Now:HH:mm:ss}）");
        });
    }

    private void TestCallHangupButton_Click(object sender, RoutedEventArgs e)
    {
        _callSimulator.HangupVoiceTestCall();
    }

    private void TestFaxCallHangupButton_Click(object sender, RoutedEventArgs e)
    {
        _callSimulator.HangupFaxTestCall();
    }

    /// <summary>
    /// Refused while closing, converting or sending, the same checks LoadFaxDocumentAsync makes.
    /// </summary>
    private async void SelectFaxDocumentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_closing || _faxSendTask is not null || _faxPreparationTask is not null) return;

        var dialog = new OpenFileDialog
        {
            Title = "FAX原稿を選択",
            Filter = "FAX原稿（PDF・画像）|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|PDF|*.pdf|画像|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff",
            CheckFileExists = true,
            Multiselect = false,
        };
        if (dialog.ShowDialog(this) != true) return;

        await LoadFaxDocumentAsync(dialog.FileName);
    }

    /// <summary>
    /// 同梱の既定原稿をEXEの隣から探して読み込む。無ければ未選択のままにする。
    /// </summary>
    private async Task LoadDefaultFaxDocumentAsync()
    {
        // Looks for the bundled document in the application base directory. If it is absent, no
        // document is selected and only a log line is written.
        var path = Path.Combine(AppContext.BaseDirectory, DefaultFaxDocumentFileName);
        if (!File.Exists(path))
        {
            AppendLog($"[FAX原稿] 既定の原稿 {DefaultFaxDocumentFileName} がEXEの隣に無いため未選択のままです。");
            return;
        }

        await LoadFaxDocumentAsync(path);
    }

    /// <summary>
    /// Converts a document to the FAX format while locking the FAX controls. On success the result
    /// replaces _faxDocument; on cancel or failure the display is reset.
    /// </summary>
    private async Task LoadFaxDocumentAsync(string fileName)
    {
        if (_closing || _faxSendTask is not null || _faxPreparationTask is not null) return;

        // 前の原稿はここで破棄する（選び直しを繰り返しても増やさない）。
        _faxDocument?.Dispose();
        // The previous document is disposed before conversion, so a failed or cancelled load
        // leaves no document selected.
        _faxDocument = null;
        FaxDocumentNameTextBox.Text = Path.GetFileName(fileName);
        FaxDocumentNameTextBox.ToolTip = fileName;
        FaxDocumentStatusText.Text = "原稿を確認しています…";
        SelectFaxDocumentButton.IsEnabled = false;
        ClearFaxDocumentButton.IsEnabled = true; // 変換中は「中止」
        ClearFaxDocumentButton.Content = "中止";
        TestFaxCallButton.IsEnabled = false;

        var cts = new CancellationTokenSource();
        // A local reference is kept so the finally block disposes this source even if the field
        // changes.
        _faxPreparationCts = cts;
        try
        {
            _faxPreparationTask = FaxDocumentConverter.PrepareAsync(fileName, cts.Token);
            var prepared = await _faxPreparationTask;
            // A result that arrives after closing or cancellation is disposed instead of being
            // kept.
            if (_closing || cts.IsCancellationRequested)
            {
                prepared.Dispose();
                return;
            }
            _faxDocument = prepared;
            FaxDocumentStatusText.Text = $"{prepared.PageCount}ページ・A4白黒（全ページを送信）";
            AppendLog($"[FAX原稿] {Path.GetFileName(prepared.SourcePath)} を選択しました（{prepared.PageCount}ページ）。");
        }
        catch (OperationCanceledException)
        {
            ResetFaxDocumentDisplay();
        }
        catch (Exception ex)
        {
            ResetFaxDocumentDisplay();
            FaxDocumentStatusText.Text = "原稿を読み込めません。別の原稿を選択してください。";
            AppendLog("[FAX原稿] 読み込みに失敗しました: " + ex.Message);
            if (!_closing)
            {
                MessageBox.Show(this, "原稿を読み込めませんでした。\nPDF・PNG・JPEG・BMP・TIFF（1～50ページ）を選択してください。\n\n" + ex.Message,
                    "FAX原稿", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            _faxPreparationTask = null;
            _faxPreparationCts = null;
            ClearFaxDocumentButton.Content = "解除";
            SelectFaxDocumentButton.IsEnabled = !_closing;
            ClearFaxDocumentButton.IsEnabled = !_closing && _faxDocument is not null;
            TestFaxCallButton.IsEnabled = !_closing && _faxDocument is not null;
            cts.Dispose();
        }
    }

    /// <summary>
    /// 変換中はこのボタンが「中止」になる。
    /// </summary>
    private void ClearFaxDocumentButton_Click(object sender, RoutedEventArgs e)
    {
        // While sending, the button does nothing. While converting, it cancels, and
        // LoadFaxDocumentAsync resets the display. Otherwise it disposes and clears the document.
        if (_faxSendTask is not null) return; // 送信中は原稿を外さない

        if (_faxPreparationCts is not null)
        {
            _faxPreparationCts.Cancel();
            return;
        }

        _faxDocument?.Dispose();
        _faxDocument = null;
        ResetFaxDocumentDisplay();
        ClearFaxDocumentButton.IsEnabled = false;
        TestFaxCallButton.IsEnabled = false;
    }

    private void ResetFaxDocumentDisplay()
    {
        FaxDocumentNameTextBox.Text = "未選択";
        FaxDocumentNameTextBox.ToolTip = null;
        FaxDocumentStatusText.Text = "PDF・画像を選択してください（全ページを送信）";
    }

    /// <summary>
    /// 選択した原稿（PDF・画像）を全ページ、選んだ番号へFAX送信する。
    /// </summary>
    private async void TestFaxCallButton_Click(object sender, RoutedEventArgs e)
    {
        // The document is captured once, so the send uses the same object even if the field
        // changes. The same checks as the button's enabled state are repeated here.
        var prepared = _faxDocument;
        if (_closing || prepared is null || _faxSendTask is not null) return; // 変換中・送信中は押せない
        var number = TestFaxCallNumberComboBox.SelectedItem as string;
        if (number is null) return;

        if (!TryGetCallerId("[網→PBX試験発信(FAX)]", out var caller)) return;

        TestFaxCallButton.IsEnabled = false;
        SelectFaxDocumentButton.IsEnabled = false;
        ClearFaxDocumentButton.IsEnabled = false;
        try
        {
            AppendLog($"[FAX原稿] {Path.GetFileName(prepared.SourcePath)}（{prepared.PageCount}ページ）を送信します。");
            // 終了時に待てるよう、送信タスクを保持する。
            _faxSendTask = _callSimulator.PlaceTestFaxCallToPbxAsync(number, caller, prepared.TiffPath, prepared.PageCount);
            // Stored before awaiting so the Closing handler can hang up and await this send.
            await _faxSendTask;
        }
        catch (Exception ex)
        {
            AppendLog("[網→PBX試験発信(FAX)] エラーが発生しました: " + DescribeException(ex));
        }
        finally
        {
            _faxSendTask = null;
            // The document is not released after sending, so the send button comes back enabled
            // for a resend.
            TestFaxCallButton.IsEnabled = !_closing && _faxDocument is not null;
            SelectFaxDocumentButton.IsEnabled = !_closing;
            ClearFaxDocumentButton.IsEnabled = !_closing && _faxDocument is not null;
        }
    }

    private async void ConcurrentTestStartButton_Click(object sender, RoutedEventArgs e)
    {
        var number = ConcurrentTestNumberComboBox.SelectedItem as string;
        if (number is null) return;

        if (!TryGetCallerId("[同時着信試験]", out var caller)) return;

        // The hold time must be a non-negative whole number of seconds; 0 is accepted.
        if (!int.TryParse(ConcurrentTestHoldSecondsTextBox.Text, out var holdSeconds) || holdSeconds < 0)
        {
            AppendLog("[同時着信試験] 話中後の保持秒数が不正です。0以上の整数を入力してください。");
            return;
        }

        ConcurrentTestStartButton.IsEnabled = false;
        ConcurrentTestStopButton.IsEnabled = true;
        ConcurrentTestStatusText.Text = "実行中";
        // A new source for each run. Stop cancels it, and the finally block disposes and clears it
        // so a later Stop click does nothing.
        _concurrentTestCts = new CancellationTokenSource();
        try
        {
            await _callSimulator.RunConcurrentCallCapacityTestAsync(
                number, caller, TimeSpan.FromSeconds(holdSeconds), _concurrentTestCts.Token);
        }
        catch (Exception ex)
        {
            AppendLog("[同時着信試験] エラーが発生しました: " + DescribeException(ex));
        }
        finally
        {
            ConcurrentTestStartButton.IsEnabled = true;
            ConcurrentTestStopButton.IsEnabled = false;
            ConcurrentTestStatusText.Text = "停止中";
            _concurrentTestCts?.Dispose();
            _concurrentTestCts = null;
        }
    }

    /// <summary>
    /// Null-safe: pressing Stop with no run in progress has no effect.
    /// </summary>
    private void ConcurrentTestStopButton_Click(object sender, RoutedEventArgs e)
    {
        _concurrentTestCts?.Cancel();
    }
}
