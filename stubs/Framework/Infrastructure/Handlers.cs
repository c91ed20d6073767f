// Stand-in for the maker's framework (ObvaRen.Genesis.Framework), which cannot be had here.
namespace ObvaRen.Genesis.Framework.Infrastructure
{
    public interface ICommandHandler<TCommand, TResponse>
    {
        Task<TResponse> HandleAsync(TCommand command);
    }

    public interface IQueryHandler<TQuery, TResponse>
    {
        Task<TResponse> HandleAsync(TQuery query);
    }
}
