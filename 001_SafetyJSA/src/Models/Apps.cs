/*
 * Three choices, Single, EHS and SRUnified, valued 0 to 2.
 */
namespace SafetyJSA.Models;

public enum Apps
{
    Single,
    EHS,
    SRUnified
}
