/*
 * The window: hosts Main in the BlazorWebView (host page wwwroot/index.html, #app), maps the ads
 * folder to the virtual host name that Ads uses, and asks before closing while the work has
 * unsaved changes.
 */
using Microsoft.AspNetCore.Components.WebView.Wpf;
using LayerChangeUi.Services;

namespace LayerChangeUi;

public sealed class MainWindow : Window
{
    private readonly DirtyState _dirty;

    public MainWindow(IServiceProvider services)
    {
        _dirty = services.GetRequiredService<DirtyState>();
        Title = "複数DWGレイヤー一発整理";
        Width = 1100;
        Height = 800;
        var view = new BlazorWebView { HostPage = "wwwroot/index.html", Services = services };
        view.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(Main) });
        view.BlazorWebViewInitialized += (_, e) =>
        {
            Directory.CreateDirectory(Ads.Folder);
            e.WebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                Ads.VirtualHostName, Ads.Folder, CoreWebView2HostResourceAccessKind.Allow);
        };
        Content = view;
        Closing += OnClosing;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // 未保存の変更があるときだけ確認し、「いいえ」なら閉じない
        if (!_dirty.IsDirty) return;
        var r = MessageBox.Show(
            "保存していない変更があります。破棄して終了しますか？",
            "複数DWGレイヤー一発整理",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (r != MessageBoxResult.Yes) e.Cancel = true;
    }
}
