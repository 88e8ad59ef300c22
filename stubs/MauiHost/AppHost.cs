// Stand-in for the platform (Android's activity, WinUI's application) that calls
// MauiProgram.CreateMauiApp(), makes the window, shows the Shell and raises the lifecycle. Plain
// net10.0 MAUI draws nothing and has no platform services, so this gives the app what it needs to
// run: a dispatcher, preferences, handlers that carry the app's services, and dialogs answered
// from a queue.
using System.Reflection;
using CommunityToolkit.Mvvm.Messaging;
using MegaPlayer;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace MauiHost;

public sealed class AppHost : IPlatformApplication, IServiceProvider, IDisposable
{
    private const BindingFlags Internal = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    private readonly MauiApp _mauiApp;
    private readonly Queue<string?> _answers = new();

    private AppHost()
    {
        DispatcherProvider.SetCurrent(new HostDispatcherProvider());
        // Plain net10.0 Essentials has no storage; SetDefault is internal, the way platforms
        // hand in theirs.
        typeof(Preferences).GetMethod("SetDefault", Internal)!
            .Invoke(null, new object[] { new JsonPreferences() });

        _mauiApp = MauiProgram.CreateMauiApp();
        IPlatformApplication.Current = this;
        var context = new MauiContext(this);

        Application = (Application)_mauiApp.Services.GetRequiredService<IApplication>();
        Application.Handler = new HostHandler<IApplication>(context);
        Window = (Window)((IApplication)Application).CreateWindow(new ActivationState(context));
        Window.Handler = new HostHandler<IWindow>(context);

        // The alert manager takes its subscription from the window's services (this host); it is
        // internal, so Subscribe is reached through reflection.
        var alertManager = typeof(Window).GetProperty("AlertManager", Internal)!.GetValue(Window)!;
        alertManager.GetType().GetMethod("Subscribe", Type.EmptyTypes)!.Invoke(alertManager, null);
        Shell = (Shell)Window.Page!;
        // Dialogs go out only from a page the platform has enabled.
        Shell.IsPlatformEnabled = true;
    }

    public Application Application { get; }
    public Window Window { get; }
    public Shell Shell { get; }
    public Page? CurrentPage => Shell.CurrentPage;
    IApplication IPlatformApplication.Application => Application;
    IServiceProvider IPlatformApplication.Services => this;

    /// <summary>Starts the app and shows its Shell, as the platform does when it launches.</summary>
    public static AppHost Start()
    {
        var host = new AppHost();
        // The platform realizes the first page when it draws the Shell.
        var content = host.Shell.CurrentItem.CurrentItem.CurrentItem;
        ((IShellContentController)content).GetOrCreateContent();
        ((IWindow)host.Window).Created();
        return host;
    }

    /// <summary>The next dialog gets this answer: a button's text, or a prompt's text.</summary>
    public void Answer(string? answer)
    {
        lock (_answers)
            _answers.Enqueue(answer);
    }

    public void Stop() => ((IWindow)Window).Stopped();

    public void Resume() => ((IWindow)Window).Resumed();

    // The subscription type is internal to MAUI, so it is known by its name.
    public object? GetService(Type serviceType) =>
        serviceType.Name == "IAlertManagerSubscription"
            ? DialogAnswers.Create(serviceType, this)
            : _mauiApp.Services.GetService(serviceType);

    public void Dispose()
    {
        _mauiApp.Dispose();
        // The messenger is static; pages of this run must not answer the next run's messages.
        WeakReferenceMessenger.Default.Reset();
    }

    private string? NextAnswer()
    {
        lock (_answers)
            return _answers.TryDequeue(out var answer) ? answer : null;
    }

    /// <summary>
    /// Answers MAUI's internal dialog subscription; dialogs no queued answer meets are dismissed.
    /// </summary>
    public class DialogAnswers : DispatchProxy
    {
        private AppHost _host = null!;

        internal static object Create(Type subscription, AppHost host)
        {
            var proxy = (DialogAnswers)DispatchProxy.Create(subscription, typeof(DialogAnswers));
            proxy._host = host;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            switch (args?[1])
            {
                case AlertArguments alert:
                    alert.SetResult(_host.NextAnswer() == alert.Accept);
                    break;
                case PromptArguments prompt:
                    prompt.SetResult(_host.NextAnswer());
                    break;
                case ActionSheetArguments sheet:
                    sheet.SetResult(_host.NextAnswer());
                    break;
            }
            return null;
        }
    }

    /// <summary>
    /// Carries the MauiContext over the app's services, so Shell makes pages and their view
    /// models through DI. Nothing is drawn, so there is no platform view and nothing to map.
    /// </summary>
    private sealed class HostHandler<TView> : ElementHandler<TView, object> where TView : class, IElement
    {
        public HostHandler(IMauiContext context) : base(new PropertyMapper<TView, HostHandler<TView>>())
        {
            SetMauiContext(context);
        }

        protected override object CreatePlatformElement() => new();
    }

    /// <summary>
    /// Nothing is drawn, so there is no UI thread to protect: work runs at once on the caller's
    /// thread, which is the main thread as far as the app can tell.
    /// </summary>
    private sealed class HostDispatcherProvider : IDispatcherProvider, IDispatcher
    {
        public IDispatcher GetForCurrentThread() => this;

        public bool IsDispatchRequired => false;

        public bool Dispatch(Action action)
        {
            action();
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => action());
            return true;
        }

        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    }
}
