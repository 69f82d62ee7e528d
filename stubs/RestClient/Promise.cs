// Stand-in: a replacement for the RSG promises used with the RestClient for Unity package,
// written from its callers (only the members the launcher scripts chain).
using System;
using System.Collections.Generic;

namespace RSG
{
    public interface IPromise
    {
        IPromise Catch(Action<Exception> onRejected);
        IPromise Finally(Action onComplete);
    }

    public interface IPromise<T>
    {
        IPromise Then(Action<T> onResolved);
    }

    /// <summary>
    /// Settles once; handlers attached before that wait, handlers attached after run at once. An
    /// exception thrown by a handler rejects the promise that handler returned, so a later Catch
    /// sees it.
    /// </summary>
    internal class Promise : IPromise
    {
        private bool settled;
        private readonly List<Action> waiting = new List<Action>();
        protected Exception error;

        internal void Settle(Exception ex)
        {
            if (settled) return;
            settled = true;
            error = ex;
            foreach (Action action in waiting)
            {
                action();
            }
            waiting.Clear();
        }

        protected void WhenSettled(Action action)
        {
            if (settled) action();
            else waiting.Add(action);
        }

        internal void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Settle(ex);
                return;
            }
            Settle(null);
        }

        public IPromise Catch(Action<Exception> onRejected)
        {
            var next = new Promise();
            WhenSettled(() =>
            {
                if (error == null) next.Settle(null);
                else next.Run(() => onRejected(error));
            });
            return next;
        }

        public IPromise Finally(Action onComplete)
        {
            var next = new Promise();
            WhenSettled(() =>
            {
                Exception original = error;
                next.Run(() =>
                {
                    onComplete();
                    if (original != null) throw original;
                });
            });
            return next;
        }
    }

    internal class Promise<T> : Promise, IPromise<T>
    {
        private T value;

        internal void Resolve(Func<T> read)
        {
            T result;
            try
            {
                result = read();
            }
            catch (Exception ex)
            {
                Settle(ex);
                return;
            }
            value = result;
            Settle(null);
        }

        public IPromise Then(Action<T> onResolved)
        {
            var next = new Promise();
            WhenSettled(() =>
            {
                if (error != null) next.Settle(error);
                else next.Run(() => onResolved(value));
            });
            return next;
        }
    }
}
