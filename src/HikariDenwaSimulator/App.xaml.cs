/*
 * Starts the simulator in one of two modes. With --export-documents and exactly one folder
 * argument, it writes the documents there and exits; any failure, including a wrong argument
 * count, shows a warning and exits with code 1. Otherwise it loads configuration from the
 * application folder, falling back to a default SimulatorConfig after a warning. It then builds
 * one shared SIPTransport and ScenarioState, wires the registrar, call, DHCP, DHCPv6 and
 * number-info simulators and the network lifecycle to them, and opens the main window.
 */
using System.Windows;
using System.Windows.Threading;
using SIPSorcery.SIP;

namespace HikariDenwaSimulator;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += OnDispatcherUnhandledException;

        if (e.Args.Length > 0 && e.Args[0] == "--export-documents")
        {
            try
            {
                if (e.Args.Length != 2)
                    throw new ArgumentException("資料の書き出し先フォルダーを指定してください。");
                DistributionResources.ExportDocuments(e.Args[1]);
                Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "資料の書き出し", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown(1);
            }

            // Shutdown only requests exit, so this return is what keeps export mode from building
            // the transport and window.
            return;
        }

        SimulatorConfig config;
        try
        {
            config = DistributionResources.LoadConfiguration(AppContext.BaseDirectory);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "appsettings.jsonの読み込みに失敗しました。既定値で起動します。\n\n" + ex.GetType().Name + ": " + ex.Message,
                "HikariDenwaSimulator",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            config = new SimulatorConfig();
        }

        var transport = new SIPTransport();
        var scenarioState = new ScenarioState();
        var registrarServer = new SipRegistrarServer(transport, scenarioState, config);
        // The call simulator takes the registrar instance, so it has to be created after it.
        var callSimulator = new SipCallSimulator(transport, scenarioState, config, registrarServer);
        var dhcpSimulator = new DhcpProvisioningSimulator(config);
        var dhcpv6Simulator = new Dhcpv6ProvisioningSimulator(config);
        var numberInfoSimulator = new NumberInfoProvisioningSimulator(config);
        var networkLifecycle = new SimulatorNetworkLifecycle(
            config, transport, dhcpSimulator, dhcpv6Simulator, numberInfoSimulator);

        var window = new MainWindow(
            config,
            scenarioState,
            registrarServer,
            callSimulator,
            dhcpSimulator,
            dhcpv6Simulator,
            numberInfoSimulator,
            transport,
            networkLifecycle);

        window.Show();
    }

    /// <summary>
    /// Marks the exception handled after showing it, so the app keeps running instead of
    /// terminating.
    /// </summary>
    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(
            "予期しないエラーが発生しました。\n\n" + e.Exception.GetType().Name + ": " + e.Exception.Message,
            "HikariDenwaSimulator",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        e.Handled = true;
    }
}
