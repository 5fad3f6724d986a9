/*
 * Watches one smart card reader on a thread-pool task started by the constructor. The task
 * alternately waits for a card to arrive and to leave, raising RunInParentEvent with true or false
 * and the reader name after each successful wait. Stop sets a flag and cancels the pending wait
 * under the same lock the loop checks, and the loop then raises a final false before disposing its
 * PcscHelper. Handlers run on that background task, not on the caller's thread.
 */
using System;
using System.Threading.Tasks;
using Windows.Win32.Foundation;

namespace FidoKeyManager.Fido;

public class CardHandler
{
    public event CardAction RunInParentEvent;

    private bool _stop;
    private readonly object _sync = new();
    private readonly string _readerName;
    private PcscHelper _pcscHelper;
    private readonly Action<bool, string> _cardAction;


    public CardHandler(string readerName, Action<bool, string> action)
    {
        _readerName = readerName;
        _cardAction = action;
        if (_cardAction != null)
        {
            RunInParentEvent += _cardAction.Invoke;
        }

        Task.Run(ProcessCard);
    }

    public void ProcessCard()
    {
        int rc;
        var waitPresent = true;

        _pcscHelper = new PcscHelper(null);
        while (!_stop)
        {
            if (waitPresent)
            {
                // A failed wait leaves waitPresent unchanged, so the same wait is retried on the
                // next pass.
                rc = _pcscHelper.WaitForCardPresent(_readerName, -1);
            }
            else
            {
                rc = _pcscHelper.WaitForCardAbsent(_readerName, -1);
            }

            // Sharing the lock with Stop means that once Stop has run, a wait that returns after
            // Cancel reaches the _stop check and no handler fires for it.
            lock (_sync)
            {
                if (_stop)
                {
                    break;
                }

                if (rc == (int)WIN32_ERROR.ERROR_SUCCESS)
                {
                    CardActionHandler(waitPresent);
                    waitPresent = !waitPresent;
                }
            }
        }

        // Raised even when no card was ever seen, so subscribers always receive a closing false.
        CardActionHandler(false);
        _pcscHelper.Dispose();
        _pcscHelper = null;
    }

    private void CardActionHandler(bool present)
    {
        RunInParentEvent?.Invoke(present, _readerName);
    }

    public void Stop()
    {
        lock (_sync)
        {
            _stop = true;
            // The helper may still be null if Stop runs before ProcessCard creates it. In that
            // case the flag alone ends the loop after its first wait.
            _pcscHelper?.Cancel();
        }
    }
}
