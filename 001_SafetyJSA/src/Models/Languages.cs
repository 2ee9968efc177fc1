/*
 * Two language codes, en and es, each with a readable Description.
 */
using System.ComponentModel;

namespace SafetyJSA.Models;

public enum Languages
{
    [Description("English")]
    en,

    [Description("Spanish")]
    es
}
