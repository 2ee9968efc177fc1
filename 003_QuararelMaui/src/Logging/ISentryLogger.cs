namespace Quararel.Maui.Logging;

public interface ISentryLogger
{
    /// <summary>Tags later events with the signed-in user.</summary>
    void AddUserInfo(string userId, string email, string userName);

    void RemoveUserInfo();

    void LogError(Exception exception);
}
