//Enum Of Http Method
public enum Method
{
    /// <summary>
    /// Names the HTTP verbs a request can use.
    /// </summary>
    POST,
    GET,
    PUT,
    DELETE
}
