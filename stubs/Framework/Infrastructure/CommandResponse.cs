// Stand-in for the maker's framework (ObvaRen.Genesis.Framework), which cannot be had here.
using FluentValidation.Results;

namespace ObvaRen.Genesis.Framework.Infrastructure
{
    public static class GenericQueryResponseStatusEnum
    {
        public const int Ok = 0;
        public const int Error = 1;
    }

    public class CommandResponse
    {
        public CommandResponse() : this(new ValidationResult())
        {
        }

        public CommandResponse(ValidationResult validationResult)
        {
            Errors = validationResult ?? new ValidationResult();
        }

        public ValidationResult Errors { get; }
        public List<string> ErrorMessages => Errors.Errors.Select(e => e.ErrorMessage).ToList();
        public int StatusCode => Errors.IsValid ? GenericQueryResponseStatusEnum.Ok : GenericQueryResponseStatusEnum.Error;

        public void SetError(string key, string message)
        {
            Errors.Errors.Add(new ValidationFailure(key, message));
        }
    }
}
