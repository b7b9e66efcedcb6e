/*
 * Replacement for the WPF BlazorWebView control of Microsoft.AspNetCore.Components.WebView.Wpf,
 * which the package registry does not serve; only the members LayerChange's MainWindow uses.
 * It hosts Blazor components in the WebView2 control, on WebViewManager from the served package
 * Microsoft.AspNetCore.Components.WebView: requests under the app's base address are answered by
 * WebViewManager (the host page's folder, and _framework/blazor.webview.js), and messages pass
 * between the page's window.external and the manager through WebView2's web messages.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.FileProviders;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ComponentsDispatcher = Microsoft.AspNetCore.Components.Dispatcher;
using WpfDispatcher = System.Windows.Threading.Dispatcher;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>A component to add, at the element the selector names.</summary>
public sealed class RootComponent
{
    public string Selector { get; set; } = string.Empty;

    public Type ComponentType { get; set; } = typeof(object);
}

public sealed class BlazorWebViewInitializedEventArgs : EventArgs
{
    internal BlazorWebViewInitializedEventArgs(WebView2 webView) => WebView = webView;

    /// <summary>The WebView2 control, its CoreWebView2 ready.</summary>
    public WebView2 WebView { get; }
}

public sealed class BlazorWebView : ContentControl
{
    private const string AppOrigin = "https://0.0.0.1/";

    // window.external as blazor.webview.js expects it, over WebView2's web messages
    private const string BridgeScript =
        "window.external = { sendMessage: m => window.chrome.webview.postMessage(m), " +
        "receiveMessage: cb => window.chrome.webview.addEventListener('message', e => cb(e.data)) };";

    private readonly WebView2 _webView = new();
    private Manager? _manager;

    public BlazorWebView()
    {
        Content = _webView;
        Loaded += async (_, _) => await StartAsync();
    }

    /// <summary>The host page, relative to the app's folder (e.g. wwwroot/index.html).</summary>
    public string HostPage { get; set; } = string.Empty;

    public IList<RootComponent> RootComponents { get; } = new List<RootComponent>();

    public IServiceProvider Services { get; set; } = default!;

    public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

    private async Task StartAsync()
    {
        if (_manager != null) return;
        await _webView.EnsureCoreWebView2Async();
        var core = _webView.CoreWebView2;
        var hostPage = Path.Combine(AppContext.BaseDirectory, HostPage);
        _manager = new Manager(core, Services, new WpfComponentsDispatcher(Dispatcher),
            new PhysicalFileProvider(Path.GetDirectoryName(hostPage)!), Path.GetFileName(hostPage));

        await core.AddScriptToExecuteOnDocumentCreatedAsync(BridgeScript);
        core.AddWebResourceRequestedFilter(AppOrigin + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            var document = e.ResourceContext == CoreWebView2WebResourceContext.Document;
            if (_manager.TryGetResponse(e.Request.Uri, document, out var status, out var reason, out var content, out var headers))
            {
                var headerText = string.Join("\r\n", headers.Select(h => $"{h.Key}: {h.Value}"));
                e.Response = core.Environment.CreateWebResourceResponse(content, status, reason, headerText);
            }
        };
        core.WebMessageReceived += (_, e) => _manager.Receive(new Uri(e.Source), e.TryGetWebMessageAsString());
        BlazorWebViewInitialized?.Invoke(this, new BlazorWebViewInitializedEventArgs(_webView));

        foreach (var root in RootComponents)
            await _manager.Dispatcher.InvokeAsync(() => _manager.AddRootComponentAsync(root.ComponentType, root.Selector, ParameterView.Empty));
        _manager.Navigate("/");
    }

    private sealed class Manager : WebViewManager
    {
        private readonly CoreWebView2 _core;

        public Manager(CoreWebView2 core, IServiceProvider services, ComponentsDispatcher dispatcher, IFileProvider files, string hostPage)
            : base(services, dispatcher, new Uri(AppOrigin), files, new Web.JSComponentConfigurationStore(), hostPage)
        {
            _core = core;
        }

        public bool TryGetResponse(string uri, bool document, out int status, out string reason, out Stream content, out IDictionary<string, string> headers) =>
            TryGetResponseContent(uri, document, out status, out reason, out content, out headers);

        public void Receive(Uri source, string message) => MessageReceived(source, message);

        protected override void NavigateCore(Uri absoluteUri) => _core.Navigate(absoluteUri.AbsoluteUri);

        protected override void SendMessage(string message) => _core.PostWebMessageAsString(message);
    }

    /// <summary>Runs the components' work on the window's UI thread.</summary>
    private sealed class WpfComponentsDispatcher : ComponentsDispatcher
    {
        private readonly WpfDispatcher _ui;

        public WpfComponentsDispatcher(WpfDispatcher ui) => _ui = ui;

        public override bool CheckAccess() => _ui.CheckAccess();

        public override Task InvokeAsync(Action workItem) =>
            CheckAccess() ? Run(workItem) : _ui.InvokeAsync(workItem).Task;

        public override Task InvokeAsync(Func<Task> workItem) =>
            CheckAccess() ? workItem() : _ui.InvokeAsync(workItem).Task.Unwrap();

        public override Task<TResult> InvokeAsync<TResult>(Func<TResult> workItem) =>
            CheckAccess() ? Run(workItem) : _ui.InvokeAsync(workItem).Task;

        public override Task<TResult> InvokeAsync<TResult>(Func<Task<TResult>> workItem) =>
            CheckAccess() ? workItem() : _ui.InvokeAsync(workItem).Task.Unwrap();

        private static Task Run(Action workItem) => Run(() => { workItem(); return true; });

        // an exception in the work item faults the task, as on the other thread
        private static Task<TResult> Run<TResult>(Func<TResult> workItem)
        {
            try
            {
                return Task.FromResult(workItem());
            }
            catch (Exception ex)
            {
                return Task.FromException<TResult>(ex);
            }
        }
    }
}
