/*
 * Holds a list of validation failures. IsValid is true exactly when the list is empty. ToString
 * joins the messages with ",\n", so "A" and "B" become "A,\nB".
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObvaRen.GraphQL.CommandHandlers;

public class ZalvalorValidationResult
{
    public List<ZalvalorValidationFailure> Errors { get; set; }

    public ZalvalorValidationResult()
    {
        Errors = new List<ZalvalorValidationFailure>();
    }

    public ZalvalorValidationResult(List<ZalvalorValidationFailure> errors)
    {
        // The given list is held as is, not copied, so later changes to either reference are
        // shared.
        Errors = errors;
    }

    /// <summary>
    /// resourceName is accepted but not stored on the failure.
    /// </summary>
    public void AddError(string errorMessage, string propertyName = "", string errorCode = "", string resourceName = "")
    {
        Errors.Add(new ZalvalorValidationFailure
        {
            ErrorMessage = errorMessage,
            PropertyName = propertyName,
            ErrorCode = errorCode
        });
    }

    public override string ToString()
    {
        var err = new StringBuilder();
        foreach (var error in Errors)
        {
            if (!string.IsNullOrEmpty(err.ToString()))
            {
                err.Append(",\n");
            }

            err.Append(error.ErrorMessage);
        }

        return err.ToString();
    }

    public bool IsValid => !Errors.Any();
}
