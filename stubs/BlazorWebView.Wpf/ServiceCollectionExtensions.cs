/*
 * Replacement for AddWpfBlazorWebView of Microsoft.AspNetCore.Components.WebView.Wpf: the services
 * that BlazorWebView's components need, from the served Microsoft.AspNetCore.Components.WebView.
 */
namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services) => services.AddBlazorWebView();
}
