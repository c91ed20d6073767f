/*
 * Builds the data change events sent to GraphQlServiceExchange. The event type is the type name
 * plus ".Updated" or ".Created", e.g. "Order.Updated". Each event carries the whole command as
 * JSON together with its event name and data. Only the insert overload adds the created model as
 * JsonPayload.
 */
using ObvaRen.GraphQL.Commands;
using ObvaRen.GraphQL.Models;
using ObvaRen.Genesis.Framework.PDS.Entity;
using Newtonsoft.Json;

namespace ObvaRen.GraphQL.CommandHandlers;

public static class GraphQlDataChangeEventCreator
{
    public static GraphQlDataChangeEvent CreateEventData(GenericUpdateCommand command)
    {
        return new GraphQlDataChangeEvent()
        {
            EventType = command.TypeName + ".Updated",
            EventTriggeredByJsonPayload = JsonConvert.SerializeObject(command),
            EventName = command.EventName ,
            EventData = command.EventData
        };
    }

    public static GraphQlDataChangeEvent CreateEventData(EntityBase model, GenericInsertCommand command)
    {
        return new GraphQlDataChangeEvent()
        {
            EventType = command.TypeName + ".Created",
            EventTriggeredByJsonPayload = JsonConvert.SerializeObject(command),
            JsonPayload = JsonConvert.SerializeObject(model),
            EventData = command.EventData,
            EventName = command.EventName
        };
    }
}
