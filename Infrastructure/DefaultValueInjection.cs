/*
 * Stamps tenant, audit and language fields onto entities from the current security context.
 */
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.Genesis.Framework.PDS.Entity;
using System;
using System.Collections.Generic;
namespace ObvaRen.GraphQL.Infrastructure
{
    public class DefaultValueInjection
    {
        private readonly ISecurityContextProvider securityContextProvider;
        public DefaultValueInjection(ISecurityContextProvider securityContextProvider)
        {
            this.securityContextProvider = securityContextProvider;
        }
        public T Inject<T>(T model) where T : BlocksRootEntityBase
        {
            // Tenant and last-update fields are always overwritten. Language, creator and creation
            // date are only filled when unset, so an existing record keeps its original creator
            // and CreateDate.
            var securityContext = securityContextProvider.GetSecurityContext();
            model.TenantId = securityContext.TenantId.ToString();
            model.LastUpdatedBy = securityContext.UserId.ToString();
            model.LastUpdateDate = DateTime.UtcNow;
            if (string.IsNullOrEmpty(model.Language))
            {
                model.Language = securityContext.Language;
            }
            if (string.IsNullOrEmpty(model.CreatedBy))
            {
                model.CreatedBy = securityContext.UserId.ToString();
            }
            // DateTime.MinValue is the default for an unassigned DateTime and is treated here as
            // not yet set.
            if (model.CreateDate == DateTime.MinValue)
            {
                model.CreateDate = DateTime.UtcNow;
            }
            return model;
        }

        public List<T> Inject<T>(List<T> entities) where T : BlocksRootEntityBase
        {
            // Modifies each entity in place and returns the same list instance; a null list
            // throws.
            foreach (var entity in entities)
            {
                this.Inject(entity);
            }
            return entities;
        }
    }
}
