/*
 * A generic envelope that carries a response code, a message, a header and a typed payload.
 */
namespace SafetyJSA.Models;

public class HttpResponse<T> where T : class
{
    public string ResponseCode { get; set; }

    public string ResponseMessage { get; set; }

    public string MessageHeader { get; set; }

    public T ResponseData { get; set; }
}
