/*
 * Removes one observer from the shared synchronized list when disposed, changing the observable's
 * own list directly. Disposing again, or after Subscribe has replaced the observer, does nothing.
 */
using System;
using System.Collections.Generic;

namespace SafetyJSA.Services
{
    internal class Unsubscriber<IDataProvider> : IDisposable
    {
        #region Variables

        private SynchronizedCollection<IObserver<IDataProvider>> _Observers;
        private IObserver<IDataProvider> _Observer;

        #endregion

        #region Constructors

        internal Unsubscriber(SynchronizedCollection<IObserver<IDataProvider>> observers, IObserver<IDataProvider> observer)
        {
            _Observers = observers;
            _Observer = observer;
        }

        #endregion

        #region Functions

        public void Dispose()
        {
            if (_Observers.Contains(_Observer))
            {
                _Observers.Remove(_Observer);
            }
        }

        #endregion
    }
}
