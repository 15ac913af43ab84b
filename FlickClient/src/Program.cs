/*
 * Starts the client: first retires a running legacy client, then lets Velopack handle its install
 * hooks, then runs the WPF app.
 */
using Velopack;
namespace FlickClient;
internal static class Program {
    [STAThread]
    public static void Main(string[] args) {
        // Launches with a --render- argument skip the legacy check; if a legacy client won't quit,
        // startup ends after the message.
        try { if(!args.Any(a => a.StartsWith("--render-", StringComparison.Ordinal))) LegacyInstallation.StopClient(); } catch(Exception exception) { System.Windows.MessageBox.Show(exception.Message,"Flick",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Warning); return; }
        VelopackApp.Build().SetAutoApplyOnStartup(false).OnBeforeUpdateFastCallback(_ => LegacyInstallation.StopThumbnailHosts()).OnBeforeUninstallFastCallback(_ => LegacyInstallation.CleanupIntegration()).Run();
        var app=new App(); app.InitializeComponent(); app.Run();
    }
}
