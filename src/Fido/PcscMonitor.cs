using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FidoKeyManager.Fido;

/// <summary>
/// Follows the PC/SC reader list on a background task: each reader gets a CardHandler that reports
/// its card through cardAction, and readersAction runs after every change of the list.
/// </summary>
public class PcscMonitor : IDisposable
{
    private const int PollMs = 1000;
    private const int RetryDelayMs = 1000;

    private readonly Action<bool, string> _cardAction;
    private readonly Action _readersAction;
    private readonly Dictionary<string, CardHandler> _handlers = new();
    private readonly object _sync = new();
    private CancellationTokenSource? _cts;

    public PcscMonitor(Action<bool, string> cardAction, Action readersAction)
    {
        _cardAction = cardAction;
        _readersAction = readersAction;
    }

    /// <summary>
    /// Starts afresh, so every reader and card present is reported again.
    /// </summary>
    public void Start()
    {
        Dispose();
        var cts = new CancellationTokenSource();
        lock (_sync)
        {
            _cts = cts;
        }

        Task.Run(() => Watch(cts.Token));
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _cts?.Cancel();
            _cts = null;
            foreach (var handler in _handlers.Values)
            {
                handler.Stop();
            }

            _handlers.Clear();
        }
    }

    /// <summary>
    /// Lists the readers whenever their number changes. A PC/SC failure (such as the service
    /// stopping with the last reader) makes a new context after a pause, and the list is read again.
    /// </summary>
    private void Watch(CancellationToken token)
    {
        PcscHelper? helper = null;
        var count = -1;
        while (!token.IsCancellationRequested)
        {
            helper ??= new PcscHelper(null);
            var rc = count < 0 ? 0 : helper.WaitForReadersChange(count, PollMs);
            if (rc == 0)
            {
                var readers = helper.ListReaders();
                Update(readers, token);
                count = readers.Count;
            }
            else if (rc != unchecked((int)PcscHelper.SCARD_E_TIMEOUT))
            {
                helper.Dispose();
                helper = null;
                count = -1;
                token.WaitHandle.WaitOne(RetryDelayMs);
            }
        }

        helper?.Dispose();
    }

    private void Update(List<string> readers, CancellationToken token)
    {
        lock (_sync)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            var removed = _handlers.Keys.Except(readers).ToList();
            var added = readers.Where(r => !_handlers.ContainsKey(r)).ToList();
            if (removed.Count == 0 && added.Count == 0)
            {
                return;
            }

            foreach (var name in removed)
            {
                _handlers[name].Stop();
                _handlers.Remove(name);
            }

            foreach (var name in added)
            {
                _handlers[name] = new CardHandler(name, _cardAction);
            }
        }

        _readersAction();
    }
}
