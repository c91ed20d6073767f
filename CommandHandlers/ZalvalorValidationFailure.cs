/*
 * A single validation error with its code, message and property name.
 */
namespace ObvaRen.GraphQL.CommandHandlers;


public class ZalvalorValidationFailure
{
    public string ErrorCode { get; set; }
    public string ErrorMessage { get; set; }
    public string PropertyName { get; set; }
}
