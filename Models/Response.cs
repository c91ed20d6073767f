/*
 * Result of a data-service write, listing its error messages.
 */
namespace ObvaRen.GraphQL.Models
{
    public class Response
    {
        public List<string> ErrorMessages { get; set; }
    }
}
