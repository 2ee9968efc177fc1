/*
 * Two async yes-or-no checks, one for login and one for the access token.
 */
namespace SafetyJSA.Services;

public interface IIdentityService
{
    Task<bool> VerifyLogin();
    Task<bool> VerifyAccessToken();
}
