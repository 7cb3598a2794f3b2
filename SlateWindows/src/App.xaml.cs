using System.Web;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Activation;

namespace Slate.Windows;

public partial class App : Application
{
    private MainWindow? window;

    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// One window at a time: a second start, such as the browser opening slate://auth?code=…,
    /// hands its activation to the running window and exits.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        var instance = AppInstance.FindOrRegisterForKey("SlateWindows");
        if (!instance.IsCurrent)
        {
            var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            Task.Run(() => instance.RedirectActivationToAsync(activation).AsTask()).Wait();
            return 0;
        }

        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
        return 0;
    }

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        // An unpackaged app registers the slate protocol itself, so the browser can return here.
        ActivationRegistrationManager.RegisterForProtocolActivation("slate", "", "Slate", Environment.ProcessPath!);
        var current = AppInstance.GetCurrent();
        current.Activated += OnRedirectedActivation;
        window = new MainWindow(AuthCode(current.GetActivatedEventArgs()));
        window.Activate();
    }

    /// <summary>
    /// Raised off the UI thread when a second start redirected its activation here.
    /// </summary>
    private void OnRedirectedActivation(object? sender, AppActivationArguments activation)
    {
        if (window is { } target && AuthCode(activation) is { } code)
        {
            target.DispatcherQueue.TryEnqueue(async () => await target.HandleProtocolAuthCodeAsync(code));
        }
    }

    private static string? AuthCode(AppActivationArguments activation) =>
        activation.Kind == ExtendedActivationKind.Protocol && activation.Data is IProtocolActivatedEventArgs protocol
            ? HttpUtility.ParseQueryString(protocol.Uri.Query)["code"]
            : null;
}
