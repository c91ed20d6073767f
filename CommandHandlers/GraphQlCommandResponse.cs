/*
 * Wraps a CommandResponse for GraphQL clients. Success is true only when StatusCode equals Ok, and
 * ErrorMessage is the first error message or null. Result is always empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObvaRen.Genesis.Framework.Infrastructure;
using FluentValidation.Results;

namespace ObvaRen.GraphQL.CommandHandlers;

public class GraphQlCommandResponse : CommandResponse
{
    public GraphQlCommandResponse()
    {
    }
        
    public GraphQlCommandResponse(ValidationResult validationResult) : base(validationResult)
    {
    }

    public bool Success => StatusCode.Equals(GenericQueryResponseStatusEnum.Ok);
    public string? ErrorMessage => ErrorMessages.FirstOrDefault();
    /// <summary>
    /// Converts the base Errors into the Zalvalor error shape on each read.
    /// </summary>
    public ZalvalorValidationResult? ValidationResult => Errors.ToZalvalorValidationResult();
    public IEnumerable<object> Result => Enumerable.Empty<object>();
}
