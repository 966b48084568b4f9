/*
 * Stand-ins for what the desktop part supplies to the view models: settings kept in memory, and
 * one TestUi object for dialogs (every message recorded, every question answered yes), the file
 * picker (returns NextFile), the dispatcher (runs at once), child and start-up windows (the login
 * window signs in with Pin the way a user would; the licence window is closed with Quit), and an
 * SMTP server on a free loopback port that keeps what it receives.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using AI_CRM.Core.Interfaces;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Auth;
using AI_CRM.Presentation.ViewModels.Settings;
using MimeKit;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace AI_CRM.Tests.Presentation;

public sealed class MemorySettings : ISecureSettingsService
{
    private readonly Dictionary<string, string> _values = new();
    /// <summary>
    /// GetValueOrDefault returns null for a key that was never set, so a missing setting reads as
    /// null rather than throwing.
    /// </summary>
    public string? Get(string key) { lock (_values) return _values.GetValueOrDefault(key); }
    public void Set(string key, string value) { lock (_values) _values[key] = value; }
}

public sealed class TestUi : IDialogService, IFilePickerService, IClipboardService, IUiDispatcher, IAppLifetime,
    IChildWindowService, IStartupWindowService, IUiScaleService
{
    /// <summary>
    /// Note appends to this list under a lock on the list, in the order the dialogs were raised.
    /// </summary>
    public List<string> Messages { get; } = new();
    /// <summary>
    /// Records which start-up windows were shown, in order, as "login" or "license".
    /// </summary>
    public List<string> Opened { get; } = new();
    /// <summary>
    /// A null value acts as a cancelled picker: OpenFilesAsync returns an empty list and the
    /// single-path pickers return null.
    /// </summary>
    public string? NextFile { get; set; }
    public string Pin { get; set; } = string.Empty;

    /// <summary>
    /// Records the message and returns an already completed task, so the awaiting view model
    /// carries on at once without any window.
    /// </summary>
    private Task<DialogResult> Note(string message, DialogResult result)
    {
        lock (Messages) Messages.Add(message);
        return Task.FromResult(result);
    }

    public Task<DialogResult> ShowAsync(string message, string title, DialogButtons buttons = DialogButtons.Ok, DialogIcon icon = DialogIcon.Info)
        => Note(message, buttons == DialogButtons.Ok ? DialogResult.Ok : DialogResult.Yes);
    public Task InfoAsync(string message, string title = "情報") => Note(message, DialogResult.Ok);
    public Task WarnAsync(string message, string title = "警告") => Note(message, DialogResult.Ok);
    public Task ErrorAsync(string message, string title = "エラー") => Note(message, DialogResult.Ok);
    public async Task<bool> ConfirmAsync(string message, string title, DialogIcon icon = DialogIcon.Question)
        => await Note(message, DialogResult.Yes) == DialogResult.Yes;
    /// <summary>
    /// Always true. This never returns false, and never null for a cancel.
    /// </summary>
    public async Task<bool?> ConfirmOrCancelAsync(string message, string title) => await Note(message, DialogResult.Yes) == DialogResult.Yes;

    public Task<IReadOnlyList<string>> OpenFilesAsync(string title, IReadOnlyList<FileFilter>? filters = null, string? initialFolder = null)
        => Task.FromResult<IReadOnlyList<string>>(NextFile is null ? [] : [NextFile]);
    public Task<string?> OpenFileAsync(string title, IReadOnlyList<FileFilter>? filters = null, string? initialFolder = null) => Task.FromResult(NextFile);
    public Task<string?> SaveFileAsync(string title, string suggestedName, IReadOnlyList<FileFilter>? filters = null) => Task.FromResult(NextFile);
    public Task<string?> OpenFolderAsync(string title, string? initialFolder = null) => Task.FromResult(NextFile);

    /// <summary>
    /// The clipboard is always empty: no image, GetTextAsync returns null, and text that is set is
    /// discarded.
    /// </summary>
    public bool HasImage => false;
    public Task SetTextAsync(string text) => Task.CompletedTask;
    public Task<string?> GetTextAsync() => Task.FromResult<string?>(null);
    public Task<byte[]?> GetImagePngAsync() => Task.FromResult<byte[]?>(null);

    /// <summary>
    /// Runs the action at once on the calling thread, so updates meant for the UI thread have
    /// already happened when the awaited call returns.
    /// </summary>
    public void Post(Action action) => action();
    public void Shutdown() { }
    public double Scale { get; private set; } = 1.0;
    /// <summary>
    /// Scale starts at 1.0 and takes whatever value is passed, with no range check.
    /// </summary>
    public void SetScale(double scale) => Scale = scale;

    /// <summary>
    /// Every child dialog counts as accepted, with true, and no window is shown.
    /// </summary>
    public Task<bool?> ShowDialogAsync(object viewModel) => Task.FromResult<bool?>(true);

    public Task<bool> ShowLicenseActivationAsync(LicenseActivationViewModel viewModel)
    {
        Opened.Add("license");
        // Returning false has the same effect as closing the licence window with Quit, without
        // activating.
        return Task.FromResult(false);
    }

    public async Task<bool> ShowLoginAsync(LoginViewModel viewModel)
    {
        Opened.Add("login");
        var signedIn = false;
        // The handler is attached before sign-in, so a CloseRequested raised inside SignInCommand
        // is caught. If the event never fires, the result stays false.
        viewModel.CloseRequested += ok => signedIn = ok;
        // The view model is initialised first, as an opened window would do, and only then is Pin
        // entered and the command run.
        await viewModel.InitializeAsync();
        viewModel.Pin = Pin;
        await viewModel.SignInCommand.ExecuteAsync(null);
        return signedIn;
    }

    /// <summary>
    /// Skips the splash and returns the work's own task, so a fault in the work reaches the caller.
    /// </summary>
    public Task RunWithSplashAsync(SyncSplashViewModel viewModel, Func<Task> work) => work();
}

/// <summary>An SMTP server on a free loopback port; its message store keeps what it receives.</summary>
public sealed class MailSink : MessageStore, IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Stays a completed task until StartAsync replaces it, so disposing an unstarted sink has
    /// nothing to wait for.
    /// </summary>
    private Task _running = Task.CompletedTask;
    public int Port { get; private init; }
    public List<MimeMessage> Messages { get; } = new();

    public static async Task<MailSink> StartAsync()
    {
        // Port 0 makes the operating system pick a free port. The probe is stopped again so the
        // SMTP server can bind to that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var sink = new MailSink { Port = ((IPEndPoint)probe.LocalEndpoint).Port };
        probe.Stop();
        var options = new SmtpServerOptionsBuilder().ServerName("localhost").Endpoint(b => b.Endpoint(new IPEndPoint(IPAddress.Loopback, sink.Port))).Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        // Registering the sink as a service makes the server use it as its message store, so each
        // received message arrives in SaveAsync.
        services.Add(sink);
        // The server task is not awaited here. It keeps running until _stop is cancelled.
        sink._running = new SmtpServer.SmtpServer(options, services).StartAsync(sink._stop.Token);
        // Polls until the port accepts a connection. After 50 failed attempts, about 5 seconds at
        // 100 ms each, the filter turns false and the SocketException escapes.
        for (var i = 0; ; i++)
        {
            try { using var c = new TcpClient(); await c.ConnectAsync(IPAddress.Loopback, sink.Port); return sink; }
            catch (SocketException) when (i < 50) { await Task.Delay(100); }
        }
    }

    public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken ct)
    {
        // The byte sequence is copied into one array and parsed by MimeKit. The lock guards
        // against sessions that save at the same time.
        var message = await MimeMessage.LoadAsync(new MemoryStream(buffer.ToArray()), ct);
        lock (Messages) Messages.Add(message);
        return SmtpResponse.Ok;
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        // Cancelling ends the server, and the cancellation exception that follows is the expected
        // way it stops, so it is swallowed.
        try { await _running; } catch (OperationCanceledException) { }
    }
}
