/*
 * Runs an action once after a delay, and each new Schedule call cancels the pending one, so rapid
 * repeated calls collapse into a single run after the last delay. Every overload follows the same
 * path: cancel and dispose the previous token source, create a new one linked to the caller's
 * token, set the running flag, then chain onto Task.Delay a continuation that is cancelled along
 * with that token. The scheduler overloads only queue the action on the given TaskScheduler, so
 * their flag clears once the action is queued; the other overloads run the action inside the
 * continuation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Winify.Utilities
{
    /// <summary>
    /// Example: Schedule(500 ms, A) followed 200 ms later by Schedule(500 ms, B) cancels A's delay,
    /// so only B runs, about 700 ms after the first call.
    /// </summary>
    public class ScheduledContinuation : IDisposable
    {
        /// <summary>
        /// Replaced on each Schedule; cancelling it, or the caller's token it is linked to, stops a
        /// pending action before it starts.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private Task _task;
        /// <summary>
        /// Set by Schedule and cleared in the continuation's finally, whether the action returned
        /// or threw.
        /// </summary>
        private bool _running;
        /// <summary>
        /// A cancelled continuation never clears the flag, so cancellation and disposal count too.
        /// </summary>
        public bool IsRunning => _running && _cancellationTokenSource?.IsCancellationRequested == false;

        /// <summary>
        /// Cancels any pending action. _task is left as it is, so the instance can be scheduled
        /// again, and the null-conditional calls in Schedule skip the released source.
        /// </summary>
        public void Dispose()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        public void Schedule(TimeSpan delay, Action execute, TaskScheduler taskScheduler, CancellationToken cancellationToken)
        {
            try
            {
                // _task is null only before the first Schedule; after that, every call cancels the
                // current source, even when its action has already run.
                if (_task != null)
                {
                    _cancellationTokenSource?.Cancel();
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = null;
                    _task = null;
                }
            }
            catch { }
            finally
            {
                // Any exception from cancelling or disposing the old source is swallowed, and this
                // finally still installs a fresh linked source, so each call always replaces the
                // previous schedule.
                _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            }

            // Set before the continuation is attached, which with a zero delay may already clear it.
            _running = true;
            // The action is started with this source's token, whatever the field holds by then.
            var token = _cancellationTokenSource.Token;
            // Because the continuation gets the same token, cancelling before it starts cancels
            // the continuation outright instead of running it after a cancelled delay.
            _task = Task.Delay(delay, token).ContinueWith(_ =>
            {
                try
                {
                    // StartNew only queues the action: exceptions the action throws land in the
                    // started task, not in this catch, and _running is cleared before the action
                    // has necessarily run.
                    Task.Factory.StartNew(execute, token, TaskCreationOptions.None, taskScheduler);
                }
                catch (Exception e) when (e is ObjectDisposedException || e is OperationCanceledException)
                {
                    // do nothing
                }
                finally
                {
                    _running = false;
                }
            }, token);
        }

        /// <summary>
        /// Here the action runs directly in the continuation. Only ObjectDisposedException and
        /// OperationCanceledException from it are swallowed; any other exception faults the
        /// continuation task stored in _task.
        /// </summary>
        public void Schedule(TimeSpan delay, Action execute, CancellationToken cancellationToken)
        {
            try
            {
                if (_task != null)
                {
                    _cancellationTokenSource?.Cancel();
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = null;
                    _task = null;
                }
            }
            catch { }
            finally
            {
                _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            }

            _running = true;
            _task = Task.Delay(delay, _cancellationTokenSource.Token).ContinueWith(_ =>
            {
                try
                {
                    execute();
                }
                catch (Exception e) when (e is ObjectDisposedException || e is OperationCanceledException)
                {
                    // do nothing
                }
                finally
                {
                    _running = false;
                }
            }, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Passes argument to the action, captured when Schedule is called.
        /// </summary>
        public void Schedule<T>(TimeSpan delay, T argument, Action<T> execute, CancellationToken cancellationToken)
        {
            try
            {
                if (_task != null)
                {
                    _cancellationTokenSource?.Cancel();
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = null;
                    _task = null;
                }
            }
            catch { }
            finally
            {
                _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            }

            _running = true;
            _task = Task.Delay(delay, _cancellationTokenSource.Token).ContinueWith(_ =>
            {
                try
                {
                    // argument is the value passed to this call, so a later Schedule with a new
                    // argument cancels this run rather than changing what it receives.
                    execute(argument);
                }
                catch (Exception e) when (e is ObjectDisposedException || e is OperationCanceledException)
                {
                    // do nothing
                }
                finally
                {
                    _running = false;
                }
            }, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Like the scheduler overload above, with argument captured for the action.
        /// </summary>
        public void Schedule<T>(TimeSpan delay, T argument, Action<T> execute, TaskScheduler taskScheduler, CancellationToken cancellationToken)
        {
            try
            {
                if (_task != null)
                {
                    _cancellationTokenSource?.Cancel();
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = null;
                    _task = null;
                }
            }
            catch { }
            finally
            {
                _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            }

            _running = true;
            // The action is started with this source's token, whatever the field holds by then.
            var token = _cancellationTokenSource.Token;
            _task = Task.Delay(delay, token).ContinueWith(_ =>
            {
                try
                {
                    // The lambda closes over argument, so the queued task receives the value
                    // passed to this call.
                    Task.Factory.StartNew(()=> { execute(argument); }, token, TaskCreationOptions.None, taskScheduler);
                }
                catch (Exception e) when (e is ObjectDisposedException || e is OperationCanceledException)
                {
                    // do nothing
                }
                finally
                {
                    _running = false;
                }
            }, token);
        }


        /// <summary>
        /// A delay of -1 waits until cancellation; any other negative value makes Task.Delay throw
        /// ArgumentOutOfRangeException. With zero, the delay task is already complete and the
        /// continuation runs at once.
        /// </summary>
        public void Schedule(int delay, Action execute, CancellationToken cancellationToken)
        {
            try
            {
                if (_task != null)
                {
                    _cancellationTokenSource?.Cancel();
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = null;
                    _task = null;
                }
            }
            catch { }
            finally
            {
                _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            }

            _running = true;
            _task = Task.Delay(delay, _cancellationTokenSource.Token).ContinueWith(_ =>
            {
                try
                {
                    execute();
                }
                catch (Exception e) when (e is ObjectDisposedException || e is OperationCanceledException)
                {
                    // do nothing
                }
                finally
                {
                    _running = false;
                }
            }, _cancellationTokenSource.Token);
        }
    }
}
