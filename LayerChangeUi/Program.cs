/*
 * Starts the app: keeps the first argument (a .lcwork path from the file association) as
 * StartupArgs, registers .lcwork for the user, starts the background ad fetch, builds the services
 * that Main injects and shows MainWindow.
 */
using LayerChangeUi.Services;

namespace LayerChangeUi;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            FileAssociation.RegisterLcwork(Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "layer_change_ui.exe"));
        }
        catch (Exception)
        {
            // 関連付けに失敗しても起動は続ける
        }
        AdFetch.Start();

        var services = new ServiceCollection();
        services.AddWpfBlazorWebView();
        services.AddSingleton<DirtyState>();
        services.AddSingleton(new StartupArgs(args.Length > 0 ? args[0] : null!));
        services.AddSingleton<AccoreConsoleRunner>();
        services.AddSingleton<FileDialogService>();

        new Application().Run(new MainWindow(services.BuildServiceProvider()));
    }
}
