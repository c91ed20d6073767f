/*
 * Checks a single tag string with FluentValidation rules run in order, reporting only the first
 * rule that fails. A valid tag has at most 64 characters and no leading or trailing space. It may
 * contain only ASCII letters, digits, spaces and hyphens. Words must be separated by single
 * spaces.
 */
using System.Linq;
using FluentValidation;
using FluentValidation.Results;

namespace ObvaRen.GraphQL.Infrastructure
{
    public class TagValidator : AbstractValidator<string>
    {
        /// <summary>
        /// An inclusive limit in characters: a 64-character tag passes and a 65-character tag
        /// fails.
        /// </summary>
        private const int MaximumTagLength = 64;
        public TagValidator()
        {
            // CascadeMode.Stop makes NotEmpty run first and halt on failure. Because of this, the
            // Must predicates below, which index tag[0] and tag[tag.Length - 1], never receive a
            // null or empty string.
            RuleFor(x => x)
                .Cascade(CascadeMode.Stop)
                .NotEmpty()
                .WithMessage("Null or empty string can not be a valid tag")
                .NotNull().WithMessage("Tag should not be Null.")
                .Must(NotExceedMaxLength).WithMessage($"Tag Length should not be more than {MaximumTagLength}.")
                .Must(NotStartWithSpace).WithMessage("Tag should not begin with space.")
                .Must(NotEndWithSpace).WithMessage("Tag should not end with space.")
                .Must(NotContainInvalidCharacters).WithMessage("One ore more invalid character found in tag some of your tag names." +
                    "Use only alphaneumaric English letters.")
                .Must(NotContainRedundantSpace).WithMessage("Redundant Space is no allowed for tag");
        }

        /// <summary>
        /// A tag passes when it has exactly one more word than spaces. For "ab cd", 1 space + 1 = 2
        /// words and it passes. For "ab  cd", 2 spaces + 1 = 3 but there are only 2 words, so it
        /// fails.
        /// </summary>
        private bool NotContainRedundantSpace(string tag)
        {
            var spaceCount = tag.Count(x => x == ' ');
            var wordCount = tag.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).Count();
            return spaceCount + 1 == wordCount;
        }

        /// <summary>
        /// Only ASCII ranges are accepted, so accented or non-Latin letters fail even though they
        /// are letters.
        /// </summary>
        private bool NotContainInvalidCharacters(string tag)
        {
            foreach (char t in tag)
            {
                if (t >= 'a' && t <= 'z')
                    continue;
                if (t >= 'A' && t <= 'Z')
                    continue;
                if (t >= '0' && t <= '9')
                    continue;
                if (t == ' ' || t=='-')
                    continue;
                return false;
            }
            return true;
        }

        private bool NotEndWithSpace(string tag)
        {
            return tag[tag.Length - 1] != ' ';
        }

        private bool NotStartWithSpace(string tag)
        {
            return tag[0] != ' ';
        }

        private bool NotExceedMaxLength(string tag)
        {
            return tag.Length <= MaximumTagLength;
        }
    }
}
