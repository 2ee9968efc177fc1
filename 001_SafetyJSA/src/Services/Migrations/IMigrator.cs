/*
 * One versioned step: AppliesToVersion, then Migrate reports success.
 */
namespace SafetyJSA.Services.Migrations;

public interface IMigrator
{
    Version AppliesToVersion { get; }
    Task<bool> Migrate();
}
