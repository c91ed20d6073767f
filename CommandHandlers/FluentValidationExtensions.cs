/*
 * Turns a FluentValidation result into a ZalvalorValidationResult. A null result gives an empty
 * one, which is valid. Each failure's message, property name and error code are copied in order.
 */
using FluentValidation;
using FluentValidation.Results;

namespace ObvaRen.GraphQL.CommandHandlers;

public static class FluentValidationExtensions
{
    public static ZalvalorValidationResult ToZalvalorValidationResult(this ValidationResult validationResult)
    {
        var zalvalorValidationResult = new ZalvalorValidationResult();

        if (validationResult == null)
        {
            return zalvalorValidationResult;
        }

        foreach (var error in validationResult.Errors)
        {
            zalvalorValidationResult.AddError(error.ErrorMessage, error.PropertyName, error.ErrorCode, "");
        }

        return zalvalorValidationResult;
    }
}
