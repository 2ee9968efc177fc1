namespace SafetyJSA.Services;

/// <summary>
/// Observers are told when SetNewProvider switches between online and offline data sources.
/// </summary>
public interface IDataProviderObservable : IObservable<IDataProvider>
{
    IDataProvider CurrentDataProvider { get; } // property to get current data provider

    void SetNewProvider(IDataProvider dataProvider); // method to change data providers
}
