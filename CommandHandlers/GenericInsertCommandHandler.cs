/*
 * Inserts an entity whose runtime type is looked up from the command's full type name. The
 * command's data is converted to that type, filled with default and row-level security values,
 * validated, saved to a collection named after the type plus "s", logged as a change, and
 * announced as an event. Validation has two stages: Validate checks row-level security and then
 * the base entity rules, and ValidateChild walks the command's object graph by reflection,
 * checking nested root entities that carry tags. Both walkers skip the same fixed list of system
 * property names, built once in the constructor.
 */
using System.Collections;
using System.Reflection;
using FluentValidation.Results;
using Microsoft.Extensions.Logging;
using MongoDB.Bson.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.GraphQL.Commands;
using ObvaRen.GraphQL.Infrastructure;
using ObvaRen.GraphQL.Validators;

namespace ObvaRen.GraphQL.CommandHandlers
{
    public class GenericInsertCommandHandler : ICommandHandler<GenericInsertCommand, GraphQlCommandResponse>
    {
        private readonly ILogger<GenericInsertCommandHandler> _logger;
        /// <summary>
        /// Property names the child walkers do not descend into. List values are still walked even
        /// when their property is named here, because the IList test comes first in both
        /// conditions. A string[] Tags value is therefore walked, but each string ends its branch
        /// at once.
        /// </summary>
        private readonly IList<string> propertiesToNotToBeConsidered;
        private readonly IRepository _repository;
        private readonly DefaultValueInjection _defaultValueInjection;
        private readonly RowLevelSecurityInjection _rowLevelSecurityInjection;
        private IBaseEntityValidator _baseEntityValidator;
        private IZalvalorRootEntityBaseValidator _rootEntityValidator;
        private RowLevelSecurityValidator _rowLevelSecurityValidator;
        private IServiceClient _serviceClient;
        private readonly IAssemblyLoaderService _assemblyLoaderService;
        private ISecurityContextProvider _securityDataProvider;

        public GenericInsertCommandHandler(ILogger<GenericInsertCommandHandler> logger,
                                           IZalvalorRootEntityBaseValidator rootEntityValidator,
                                           IRepository repository,
                                           IAssemblyLoaderService assemblyLoaderService,
                                           DefaultValueInjection defaultValueInjection,
                                           RowLevelSecurityInjection rowLevelSecurityInjection,
                                           IBaseEntityValidator baseEntityValidator,
                                           RowLevelSecurityValidator rowLevelSecurityValidator,
                                           IServiceClient zalvalorBus,
                                           ISecurityContextProvider securityContextProvider
                                           )
        {
            _logger = logger;
            _rootEntityValidator = rootEntityValidator;
            _assemblyLoaderService = assemblyLoaderService;
            _defaultValueInjection = defaultValueInjection;
            _rowLevelSecurityInjection = rowLevelSecurityInjection;
            _repository = repository;
            _baseEntityValidator = baseEntityValidator;
            _rowLevelSecurityValidator = rowLevelSecurityValidator;
            _serviceClient = zalvalorBus;
            _securityDataProvider = securityContextProvider;

            propertiesToNotToBeConsidered = GetThePropertiesToNotToBeConsidered();
        }

        #region Validation

        /// <summary>
        /// The row-level security check runs first and its failing result is returned as is, so the
        /// base entity rules run only when it passes. The base validator is given true here, where
        /// the update handler passes false.
        /// </summary>
        public async Task<ValidationResult> Validate(GenericInsertCommand command)
        {
            var rowLevelSecurityValidationResult = await _rowLevelSecurityValidator.ValidateAsync(new RowLevelSecurityValidatorModel
            {
                EntityName = command.TypeName
            });

            if (!rowLevelSecurityValidationResult.IsValid)
            {
                return rowLevelSecurityValidationResult;
            }

            return _baseEntityValidator.IsSatisfiedby(command.EntityData, command.TypeName, true);
        }

        /// <summary>
        /// Each public property of the command's entity data is read. A value goes to
        /// ValidateAllChild when it is a list, or when it is not skipped by name and its type's
        /// full name lacks "System.", so strings, numbers and dates are left alone. The first
        /// failing result is returned. A NullReferenceException while handling one property is
        /// logged and that property is skipped. When every property passes, a new empty result is
        /// returned.
        /// </summary>
        public ValidationResult ValidateChild(GenericInsertCommand command)
        {
            var validationResult = new ValidationResult();

            var properties = command.EntityData.GetType().GetProperties();
            foreach (var pi in properties)
            {
                try
                {
                    var val = pi.GetValue(command.EntityData);

                    #region Validation

                    if (val is IList ||
                        (!propertiesToNotToBeConsidered.Contains(pi.Name) &&
                        val != null &&
                        !val.GetType().FullName.Contains("System.")))
                    {
                        _logger.LogInformation("Validating -1- " + JsonConvert.SerializeObject(val));
                        validationResult = ValidateAllChild(validationResult, val, true);
                    }
                    #endregion
                    if (!validationResult.IsValid)
                    {
                        return validationResult;
                    }
                }
                catch (NullReferenceException exp)
                {
                    _logger.LogInformation("NullReferenceException -1- " + JsonConvert.SerializeObject(exp));
                    continue;
                }
            }

            return new ValidationResult();
        }

        /// <summary>
        /// Recursively walks one value. A root entity with at least one tag gets defaults injected
        /// and is checked by the root entity validator. A list has each element walked. Any other
        /// object whose type is outside "System." has its properties walked under the same filter
        /// as ValidateChild. The walk stops at the first invalid result; otherwise it returns the
        /// result it was given.
        /// </summary>
        private ValidationResult ValidateAllChild(ValidationResult validationResult, object obj, bool isInsert)
        {
            // A null element of a child list has nothing to validate.
            if (obj == null)
                return validationResult;
            _logger.LogWarning("------------------------------ " + JsonConvert.SerializeObject(obj));
            if (typeof(BlocksRootEntityBase).IsAssignableFrom(obj.GetType()))
            {
                // A root entity with no Tags property, or with a null or empty Tags array, ends
                // this branch with an empty result, so its own children are not visited either.
                var tags = (string[])obj.GetType().GetProperties().FirstOrDefault(prop => prop.Name == "Tags")?.GetValue(obj);
                if (tags == null || tags.Length == 0)
                {
                    return new ValidationResult();
                }

                _logger.LogInformation("Actual Validating " + JsonConvert.SerializeObject(obj));

                // obj is replaced by what Inject returns, so the list and property walks below
                // also see the injected object.
                obj = _defaultValueInjection.Inject((BlocksRootEntityBase)obj);
                validationResult = _rootEntityValidator.IsSatisfiedby((BlocksRootEntityBase)obj, obj.GetType().Name, isInsert);

                if (!validationResult.IsValid)
                {
                    return validationResult;
                }
            }

            // Lists are tested before the "System." check because List<T> has a full name starting
            // with "System.Collections" and would otherwise be skipped.
            var list = obj as IList;
            if (list != null)
            {
                foreach (var item in list)
                {
                    validationResult = ValidateAllChild(validationResult, item, isInsert);

                    if (!validationResult.IsValid)
                    {
                        return validationResult;
                    }
                }
            }
            else if (!obj.GetType().FullName.Contains("System."))
            {
                var properties = obj.GetType().GetProperties();
                foreach (var pi in properties)
                {
                    var val = pi.GetValue(obj);

                    if (val is IList ||
                        (val != null &&
                        !propertiesToNotToBeConsidered.Contains(pi.Name) &&
                        !val.GetType().FullName.Contains("System.")))
                    {
                        _logger.LogInformation("Validating -2- " + JsonConvert.SerializeObject(val));
                        validationResult = ValidateAllChild(validationResult, val, isInsert);

                        if (!validationResult.IsValid)
                        {
                            return validationResult;
                        }
                    }
                }
            }
            return validationResult;
        }

        #endregion

        /// <summary>
        /// Validate and ValidateChild both read command.EntityData, while entityObject, the
        /// converted copy with injected values, is what gets saved. Nothing is written unless both
        /// validation stages pass.
        /// </summary>
        public async Task<GraphQlCommandResponse> HandleAsync(GenericInsertCommand command)
        {
            var entityType = _assemblyLoaderService.GetType(command.TypeFullName);
            // The data goes through a JObject so it can be rebuilt as the runtime type resolved
            // from TypeFullName. The cast requires that type to derive from EntityBase.
            var entityObject = (EntityBase)JObject.FromObject(command.EntityData).ToObject(entityType);

            _defaultValueInjection.Inject(entityObject);
            _rowLevelSecurityInjection.Inject(entityObject);

            #region Validation

            var rootEntityValidationResult = await Validate(command);

            if (!rootEntityValidationResult.IsValid)
            {
                return new GraphQlCommandResponse(rootEntityValidationResult);
            }

            var childEntityValidationResult = ValidateChild(command);

            if (!childEntityValidationResult.IsValid)
            {
                return new GraphQlCommandResponse(childEntityValidationResult);
            }

            #endregion

            // The collection name is TypeName plus "s"; for example, TypeName "Order" writes to
            // "Orders".
            await _repository.SaveAsync(entityObject, $"{command.TypeName}s");
            var authData = _securityDataProvider.GetSecurityContext();

            #region Change log
            // The cast to BlocksRootEntityBase is there to read the entity's ItemId. The log is
            // saved only after the entity save completes, so a failing entity save leaves no
            // change log.
            var changeLog = ChangeLogs.Inserted(authData.TenantId, command.TypeName, ((BlocksRootEntityBase)entityObject).ItemId, command, entityObject,
                                                                    authData.UserId, authData.Language, entityObject, "Insert Operation");

            await _repository.SaveAsync(changeLog, nameof(ChangeLogs));
            #endregion

            // The handler's response is whatever the service client returns after sending the
            // change event to "GraphQlServiceExchange" with the caller's security context.
            return _serviceClient.SendToExchange<GraphQlCommandResponse>("GraphQlServiceExchange", GraphQlDataChangeEventCreator.CreateEventData(entityObject, command), authData);
        }

        /// <summary>
        /// Blocks the calling thread until HandleAsync finishes. GetAwaiter().GetResult() rethrows
        /// the original exception instead of wrapping it in an AggregateException.
        /// </summary>
        public GraphQlCommandResponse Handle(GenericInsertCommand command)
        {
            return HandleAsync(command).GetAwaiter().GetResult();
        }

        /// <summary>
        /// These are security, audit and identity property names shared by ValidateChild and
        /// ValidateAllChild.
        /// </summary>
        private static List<string> GetThePropertiesToNotToBeConsidered()
        {
            return new List<string>
            {
                "RolesAllowedToRead",
                "IdsAllowedToRead",
                "RolesAllowedToWrite",
                "IdsAllowedToWrite",
                "RolesAllowedToUpdate",
                "IdsAllowedToUpdate",
                "RolesAllowedToDelete",
                "IdsAllowedToDelete",
                "CreatedBy",
                "CreateDate",
                "ItemId",
                "Language",
                "LastUpdateDate",
                "LastUpdatedBy",
                "Tags",
                "TenantId",
                "IsMarkedToDelete"
            };
        }
    }
}
