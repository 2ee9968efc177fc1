using Sentry;

namespace Quararel.Maui.Logging;

/// <summary>
/// Reports to Sentry through the SDK's static hub. The app initialises the SDK; until it does (or
/// when it is given no usable DSN) every call here is a no-op.
/// </summary>
public class SentryLogger : ISentryLogger
{
    public void AddUserInfo(string userId, string email, string userName) =>
        SentrySdk.ConfigureScope(scope => scope.User = new SentryUser { Id = userId, Email = email, Username = userName });

    public void RemoveUserInfo() =>
        SentrySdk.ConfigureScope(scope => scope.User = new SentryUser());

    public void LogError(Exception exception) => SentrySdk.CaptureException(exception);
}
