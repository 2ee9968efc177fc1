/*
 * Data-transfer shapes for a user's registration details, each property bound to a short JSON key
 * by Newtonsoft.Json. RegistrationView extends Registration with one extra field. Neither type
 * carries SQLite attributes.
 */
using Newtonsoft.Json;

namespace SafetyJSA.Models;

public class Registration
{
    [JsonProperty("fn")]
    public string FirstName { get; set; }

    [JsonProperty("ln")]
    public string LastName { get; set; }

    [JsonProperty("e")]
    public string Email { get; set; }

    [JsonProperty("co")]
    public string Company { get; set; }

    [JsonProperty("ao")]
    public string Address1 { get; set; }

    [JsonProperty("at")]
    public string Address2 { get; set; }

    [JsonProperty("c")]
    public string City { get; set; }

    [JsonProperty("s")]
    public string State { get; set; }

    [JsonProperty("z")]
    public string Zip { get; set; }

    [JsonProperty("cp")]
    public string CellPhone { get; set; }
}

/// <summary>
/// Inherits every field and JSON key of Registration and adds the "ce" confirmation value. Both
/// email fields then travel in the same JSON object.
/// </summary>
public class RegistrationView : Registration
{
    [JsonProperty("ce")]
    public string ConfirmEmail { get; set; }
}
