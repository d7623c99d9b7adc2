/*
 * Runs a WPF dispatcher on its own STA thread so windows can be shown from a caller that has none.
 * Start creates the thread and waits for the dispatcher. Invoke, InvokeAsync and ShowDialog
 * marshal work onto it and do nothing once shutdown has begun. Stop asks the dispatcher to shut
 * down and waits for the thread to end; Dispose calls Stop once and frees the two events.
 */
using System.Windows;
using System.Windows.Threading;
using System.Windows.Interop;

namespace IjChkLimit
{
    public sealed class WpfUiHost : IDisposable
    {
        /// <summary>
        /// Set by the UI thread after _dispatcher is assigned, so Start can wait on it.
        /// </summary>
        private readonly ManualResetEventSlim _ready = new(false);
        /// <summary>
        /// Set in the thread's finally block when Dispatcher.Run returns, letting Stop wait on it
        /// as a join.
        /// </summary>
        private readonly ManualResetEventSlim _stopped = new(false);

        private Thread? _uiThread;
        private Dispatcher? _dispatcher;
        private volatile bool _disposing;

        public void Start()
        {
            // A second Start call does nothing.
            if (_uiThread != null) return;

            _uiThread = new Thread(() =>
            {
                try
                {
                    _dispatcher = Dispatcher.CurrentDispatcher;
                    // Exceptions thrown on the UI thread are logged and marked handled, so the
                    // dispatcher loop keeps running.
                    _dispatcher.UnhandledException += (s, e) =>
                    {
                        TraceLogger.Log("Dispatcher UnhandledException", e.Exception);
                        e.Handled = true; // 飲み込む
                    };

                    _ready.Set();
                    Dispatcher.Run();
                }
                finally
                {
                    _stopped.Set();
                }
            })
            {
                // A foreground thread keeps the process alive while it runs, so Stop is what lets
                // it end.
                IsBackground = false,
                Name = "IjChkLimit_UIThread",
            };

            _uiThread.SetApartmentState(ApartmentState.STA);
            _uiThread.Start();

            // タイムアウトしてもコードは先に進ませ、TraceLogに出す
            if (!_ready.Wait(5000)) TraceLogger.Log("Timeout waiting for UI thread start.");
        }

        /// <summary>UIスレッドで同期的に実行</summary>
        public void Invoke(Action action)
        {
            // Does nothing if Start has not run or the dispatcher is not yet set. Otherwise it
            // blocks until the action finishes and logs any exception the action throws.
            if (_dispatcher == null) { return; }
            try
            {
                if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished) return;
                _dispatcher.Invoke(action);
            }
            catch (Exception ex)
            {
                TraceLogger.Log("Invoke Failed", ex);
            }
        }

        public async Task InvokeAsync(Func<Task> actionAsync, CancellationToken ct = default)
        {
            if (_dispatcher == null)
            {
                TraceLogger.Log("InvokeAsync Error: UIHost is not running (Dispatcher is null).");
                return;
            }

            if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
            {
                return;
            }

            try
            {
                // Dispatcher.InvokeAsync with an async lambda yields an operation whose result is
                // the lambda's task, so the first await waits for dispatch and the second for the
                // task itself. Cancellation from either stage ends quietly; other errors are
                // logged.
                await await _dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        await actionAsync();
                    }
                    catch (OperationCanceledException)
                    {
                        throw; // キャンセルは再スローして呼び出し元へ伝える
                    }
                    catch (Exception ex)
                    {
                        TraceLogger.Log("InvokeAsync Inner Action Error", ex);
                    }
                }, DispatcherPriority.Send, ct);
            }
            catch (OperationCanceledException)
            {
                // ログを出さずに正常に終了
            }
            catch (Exception ex)
            {
                TraceLogger.Log("InvokeAsync Dispatch Error", ex);
            }
        }

        public bool? ShowDialog(Func<Window> dialogFactory, IntPtr ownerHwnd = default)
        {
            bool? result = null;

            // The window is created, owned and shown on the UI thread, and because Invoke is
            // synchronous the caller blocks until the dialog closes. An explicit owner handle
            // takes precedence over the application's main window.
            Invoke(() =>
            {
                var wnd = dialogFactory();

                if (ownerHwnd != IntPtr.Zero)
                {
                    new WindowInteropHelper(wnd).Owner = ownerHwnd;
                }
                else if (Application.Current?.MainWindow is Window main)
                {
                    wnd.Owner = main;
                }

                result = wnd.ShowDialog();
            });

            // Null when Invoke skipped the call or the dialog threw.
            return result;
        }

        /// <summary>終了シーケンス</summary>
        public void Stop()
        {
            try
            {
                if (_dispatcher == null || _uiThread == null) return;
                if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished) return;

                // 終了要求を入れる
                _dispatcher.BeginInvokeShutdown(DispatcherPriority.Send);

                // Join 代わり
                if (!_stopped.Wait(3000)) TraceLogger.Log("Timeout waiting for UI thread stop.");
               
            }
            catch (Exception ex)
            {
                TraceLogger.Log("Stop Failed", ex);
            }
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls return early.
            if (_disposing) return;
            _disposing = true;
            try { Stop(); } catch { /* ignore */ }
            try { _ready.Dispose(); } catch { /* ignore */ }
            try { _stopped.Dispose(); } catch { /* ignore */ }
        }
    }
}
