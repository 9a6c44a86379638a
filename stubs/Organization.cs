// Stand-in for Dynamics 365, the host that loads the plug-ins; it is not the platform.
// An in-memory record store behind IOrganizationService and the pipeline that runs the
// registered plug-in steps around each Create, Update and Delete, doing only what the
// plug-ins rely on. Members that no plug-in calls throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Stubs
{
    class Step
    {
        internal IPlugin Plugin;
        internal string Message;
        internal string EntityName;
        internal int Stage;
        internal int Order;
        internal string PreImage;
        internal string PostImage;
    }

    public class Organization
    {
        public const int PreOperation = 20;
        public const int PostOperation = 40;

        internal readonly Dictionary<Guid, Entity> Records = new Dictionary<Guid, Entity>();
        internal readonly List<Step> Steps = new List<Step>();
        internal readonly List<string[]> OptionSets = new List<string[]>();
        internal readonly Guid UserId = Guid.NewGuid();

        /// <summary>The service a user or a program works through: its calls run at depth 1.</summary>
        public IOrganizationService Service => new OrganizationService(this, 1);

        public void Register(IPlugin plugin, string message, string entityName, int stage, int order, string preImage = null, string postImage = null)
        {
            Steps.Add(new Step { Plugin = plugin, Message = message, EntityName = entityName, Stage = stage, Order = order, PreImage = preImage, PostImage = postImage });
        }

        /// <summary>Reads option sets from a csv file of entity,attribute,value,label rows under a header.</summary>
        public void LoadOptionSets(string path)
        {
            OptionSets.AddRange(File.ReadLines(path).Skip(1).Select(line => line.Split(',')));
        }
    }

    class OrganizationService : IOrganizationService
    {
        readonly Organization organization;
        readonly int depth;

        internal OrganizationService(Organization organization, int depth)
        {
            this.organization = organization;
            this.depth = depth;
        }

        public Guid Create(Entity entity)
        {
            Entity target = Copy(entity, true);
            if (target.Id == Guid.Empty)
                target.Id = Guid.NewGuid();
            Run("Create", target.LogicalName, target.Id, target, () => organization.Records[target.Id] = Copy(target, false));
            return target.Id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Select(Find(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            Entity target = Copy(entity, true);
            Run("Update", target.LogicalName, target.Id, target, () =>
            {
                Entity record = Find(target.LogicalName, target.Id);
                foreach (var attribute in target.Attributes)
                {
                    if (attribute.Value == null)
                        record.Attributes.Remove(attribute.Key);
                    else
                        record[attribute.Key] = attribute.Value;
                }
            });
        }

        public void Delete(string entityName, Guid id)
        {
            Run("Delete", entityName, id, new EntityReference(entityName, id), () => organization.Records.Remove(id));
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            var expression = (QueryExpression)query;
            List<Entity> found = organization.Records.Values
                .Where(record => record.LogicalName == expression.EntityName && expression.Criteria.Conditions.All(condition => Matches(record, condition)))
                .Select(record => Select(record, expression.ColumnSet)).ToList();
            PagingInfo page = expression.PageInfo;
            if (page == null || page.Count <= 0)
                return new EntityCollection(found);
            int pageNumber = Math.Max(page.PageNumber, 1);
            var result = new EntityCollection(found.Skip((pageNumber - 1) * page.Count).Take(page.Count).ToList());
            result.MoreRecords = found.Count > pageNumber * page.Count;
            // Here the cookie is a fixed placeholder that no code reads, and pages follow from
            // PageNumber alone, unlike Dynamics 365, whose cookie locates the page in the data.
            result.PagingCookie = result.MoreRecords ? "<cookie page=\"" + pageNumber + "\" />" : null;
            return result;
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (request is RetrieveMultipleRequest retrieveMultiple)
                return new RetrieveMultipleResponse { Results = { ["EntityCollection"] = RetrieveMultiple(retrieveMultiple.Query) } };
            if (request is RetrieveAttributeRequest retrieveAttribute)
            {
                var optionSet = new OptionSetMetadata();
                // An attribute with no csv rows gets an empty option set here, whereas Dynamics
                // 365 fails the request for an attribute that does not exist.
                foreach (string[] option in organization.OptionSets.Where(o => o[0] == retrieveAttribute.EntityLogicalName && o[1] == retrieveAttribute.LogicalName))
                {
                    var label = new LocalizedLabel(option[3], 1033);
                    optionSet.Options.Add(new OptionMetadata(new Label(label, new[] { label }), int.Parse(option[2])));
                }
                var attribute = new PicklistAttributeMetadata { LogicalName = retrieveAttribute.LogicalName, OptionSet = optionSet };
                return new RetrieveAttributeResponse { Results = { ["AttributeMetadata"] = attribute } };
            }
            throw new NotSupportedException(request.RequestName);
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Runs the pre-operation steps, makes the change, then runs the post-operation steps, each
        /// stage in registration order. Images are whole copies of the record before and after.
        /// </summary>
        void Run(string message, string entityName, Guid id, object target, Action change)
        {
            Entity before = message == "Create" ? null : Copy(Find(entityName, id), false);
            var steps = organization.Steps.Where(s => s.Message == message && s.EntityName == entityName).OrderBy(s => s.Order).ToList();
            foreach (Step step in steps.Where(s => s.Stage == Organization.PreOperation))
                Execute(step, message, entityName, id, target, before, null);
            // Nothing is rolled back if a post-operation step throws. In Dynamics 365, a failing
            // synchronous step undoes the whole operation.
            change();
            Entity after = message == "Delete" ? null : Copy(Find(entityName, id), false);
            foreach (Step step in steps.Where(s => s.Stage == Organization.PostOperation))
                Execute(step, message, entityName, id, target, before, after);
        }

        void Execute(Step step, string message, string entityName, Guid id, object target, Entity before, Entity after)
        {
            // No depth limit is checked here, while Dynamics 365 fails a call once the depth
            // passes its maximum.
            var context = new RemoteExecutionContext { MessageName = message, PrimaryEntityName = entityName, PrimaryEntityId = id, Stage = step.Stage, Depth = depth, UserId = organization.UserId };
            context.InputParameters["Target"] = target;
            if (step.PreImage != null && before != null)
                context.PreEntityImages[step.PreImage] = Copy(before, false);
            if (step.PostImage != null && after != null)
                context.PostEntityImages[step.PostImage] = Copy(after, false);
            step.Plugin.Execute(new ServiceProvider(organization, context));
        }

        Entity Find(string entityName, Guid id)
        {
            if (organization.Records.TryGetValue(id, out Entity record) && record.LogicalName == entityName)
                return record;
            // Dynamics 365 reports a missing record as a FaultException of
            // OrganizationServiceFault, not as InvalidOperationException.
            throw new InvalidOperationException(entityName + " With Id = " + id + " Does Not Exist");
        }

        static bool Matches(Entity record, ConditionExpression condition)
        {
            // Only Equal conditions of the top filter count, joined as And. Dynamics 365 also
            // applies other operators, Or, nested filters and links.
            if (condition.Operator != ConditionOperator.Equal)
                throw new NotSupportedException(condition.Operator.ToString());
            record.Attributes.TryGetValue(condition.AttributeName, out object value);
            return Equals(value is EntityReference reference ? reference.Id : value, condition.Values[0]);
        }

        static Entity Select(Entity record, ColumnSet columns)
        {
            var copy = new Entity(record.LogicalName, record.Id);
            foreach (var attribute in record.Attributes.Where(a => columns.AllColumns || columns.Columns.Contains(a.Key)))
                copy[attribute.Key] = attribute.Value;
            return copy;
        }

        /// <summary>Copies a record; the store keeps no null values, a Target keeps them.</summary>
        static Entity Copy(Entity entity, bool keepNulls)
        {
            var copy = new Entity(entity.LogicalName, entity.Id);
            foreach (var attribute in entity.Attributes.Where(a => keepNulls || a.Value != null))
                copy[attribute.Key] = attribute.Value;
            return copy;
        }
    }

    /// <summary>What a step gets from the host: its context, a service factory and tracing.</summary>
    class ServiceProvider : IServiceProvider, IOrganizationServiceFactory, ITracingService
    {
        readonly Organization organization;
        readonly IPluginExecutionContext context;

        internal ServiceProvider(Organization organization, IPluginExecutionContext context)
        {
            this.organization = organization;
            this.context = context;
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext))
                return context;
            if (serviceType == typeof(IOrganizationServiceFactory) || serviceType == typeof(ITracingService))
                return this;
            throw new NotSupportedException(serviceType.Name);
        }

        /// <summary>Calls a plug-in makes through this service run one level deeper than its own.</summary>
        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            // userId is ignored, whereas Dynamics 365 runs the service as that user.
            return new OrganizationService(organization, context.Depth + 1);
        }

        public void Trace(string format, params object[] args)
        {
            // Trace prints to the console here. Dynamics 365 writes it to the plug-in trace log.
            Console.WriteLine("    trace: " + (args.Length == 0 ? format : string.Format(format, args)));
        }
    }
}
