/*
 * Tracks an asynchronous operation that runs as a coroutine. Create builds the request, counts the
 * attempt and starts the coroutine, which is wrapped so that an exception it throws fails the
 * request. The first call to Finish, whether it comes from Complete or from the coroutine ending,
 * fixes the outcome and counts it as a success or a failure. Later completions are ignored.
 * Callers wait with WaitUntilDone, then read the result, or call Check to rethrow the failure.
 */
using System;
using System.Collections;

namespace uLobby
{
    /// <summary>
    /// An operation that runs as a coroutine on the lobby's helper. It is done when its coroutine
    /// ends or Complete is called, whichever comes first; later completions are ignored.
    /// </summary>
    public class Request
    {
        private bool _isDone;
        public bool isDone { get { return _isDone; } }

        private Exception _exception;
        public Exception exception { get { return _exception; } }

        /// <summary>
        /// True only once the request is done with no exception. Before completion both this and
        /// the failure case read false.
        /// </summary>
        public bool isSuccessful { get { return _isDone && _exception == null; } }

        private OperationStatistic _statistic;

        internal Request()
        {
        }

        internal static TRequest Create<TRequest>(Func<TRequest, IEnumerator> coroutine, OperationStatistic statistic = null) where TRequest : Request
        {
            // The second argument allows non-public constructors, which lets this build Request<T>
            // through its internal constructor.
            TRequest request = (TRequest)Activator.CreateInstance(typeof(TRequest), true);
            request._statistic = statistic;
            // The attempt is counted here, at creation, so the total includes requests that have
            // not finished yet.
            if (statistic != null)
                statistic.Increment(1);

            CoroutineRunner.Run(request.Run(coroutine(request)));
            return request;
        }

        private IEnumerator Run(IEnumerator coroutine)
        {
            while (true)
            {
                // The try only covers MoveNext, because C# forbids yield return inside a try block
                // that has a catch clause.
                try
                {
                    if (!coroutine.MoveNext())
                        break;
                }
                catch (Exception e)
                {
                    Complete(e);
                    yield break;
                }
                yield return coroutine.Current;
            }
            // If the coroutine ends without completing the request, it succeeds here. For
            // Request<T>, the result then stays at default(T).
            Finish(null);
        }

        public IEnumerator WaitUntilDone()
        {
            while (!_isDone)
                yield return null;
        }

        internal void Complete(Exception e)
        {
            Finish(e);
        }

        protected void Finish(Exception e)
        {
            // This guard makes the first outcome final and keeps the statistic from counting any
            // request twice.
            if (_isDone)
                return;

            _isDone = true;
            _exception = e;
            if (_statistic != null)
                (e == null ? _statistic.successful : _statistic.failed).Increment(1);
        }

        /// <summary>
        /// True, and the exception handed on to other, when this request failed.
        /// </summary>
        internal bool Fail(Request other)
        {
            // Returns false if this request is still running or has succeeded, and leaves other
            // untouched.
            if (!_isDone || _exception == null)
                return false;

            other.Complete(_exception);
            return true;
        }

        public void Check()
        {
            // Throws InvalidOperationException if called before the request is done.
            uLobby.Check.Verify(_isDone, "Request has not finished");
            if (_exception != null)
                throw _exception;
        }

        internal static void RequireSuccess(Request request)
        {
            CoroutineRunner.Run(RequireSuccessCoroutine(request));
        }

        private static IEnumerator RequireSuccessCoroutine(Request request)
        {
            yield return request.WaitUntilDone();
            // Once the request is done and has not succeeded, exception is set, so reading Message
            // here is safe.
            if (!request.isSuccessful)
                Log.Error(LogFlags.Lobby, "Request failed: ", request.exception.Message);
        }
    }

    public class Request<T> : Request
    {
        private T _result;
        public T result { get { return _result; } }

        internal Request()
        {
        }

        internal void Complete(T value)
        {
            // Checks isDone before storing, so a late value cannot overwrite the result of a
            // request that has already finished.
            if (isDone)
                return;

            _result = value;
            Finish(null);
        }
    }
}
