/*
 * Keeps the current data provider and pushes each new one to subscribed observers, holding at most
 * one observer per concrete type. Subscribe evicts any observer of the same type, adds the new one
 * and sends it the current provider at once. SetNewProvider rejects null, stores the provider,
 * then notifies every observer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SafetyJSA.Services
{
    public class DataProviderObservable : IDataProviderObservable
    {
        #region Variables

        private SynchronizedCollection<IObserver<IDataProvider>> _Observers = new SynchronizedCollection<IObserver<IDataProvider>>();

        #endregion

        #region Properties

        public IDataProvider CurrentDataProvider { get; private set; }

        #endregion

        #region Functions

        public void SetNewProvider(IDataProvider dataProvider)
        {
            CurrentDataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));

            // A copy is looped over, so an observer that subscribes or disposes inside OnNext does
            // not alter the list being enumerated.
            foreach (var observer in _Observers.ToArray())
            {
                observer.OnNext(dataProvider);
            }
        }

        public IDisposable Subscribe(IObserver<IDataProvider> observer)
        {
            var observersToRemove = _Observers.Where(x => x.GetType() == observer.GetType()).ToArray();

            if (observersToRemove.Length > 0)
            {
                for (int i = 0; i < observersToRemove.Length; i++)
                {
                    _Observers.Remove(observersToRemove[i]);
                }
            }

            if (!_Observers.Contains(observer))
            {
                _Observers.Add(observer);
                // Before the first SetNewProvider call, this sends null.
                observer.OnNext(CurrentDataProvider);
            }

            return new Unsubscriber<IDataProvider>(_Observers, observer);
        }

        #endregion
    }
}
