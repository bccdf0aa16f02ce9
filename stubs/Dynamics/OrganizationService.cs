// Stand-in for the Dynamics 365 organization service: records in memory, QueryExpression as the plug-in
// assembly builds it, and the few requests it executes. Part of the Dynamics host stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Dynamics
{
    internal class OrganizationService : IOrganizationService
    {
        private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("en-US");

        // Dynamics time zone codes this stand-in knows, with their zones.
        private static readonly Dictionary<int, string> TimeZones = new Dictionary<int, string>
        {
            { 4, "America/Los_Angeles" }, { 10, "America/Denver" }, { 20, "America/Chicago" }, { 35, "America/New_York" },
            { 85, "Europe/London" }, { 92, "Etc/UTC" }, { 105, "Europe/Paris" }, { 110, "Europe/Berlin" },
        };

        private readonly Organization organization;
        private readonly Guid userId;
        private readonly int depth;

        public OrganizationService(Organization organization, Guid userId, int depth)
        {
            this.organization = organization;
            this.userId = userId;
            this.depth = depth;
        }

        public Guid Create(Entity entity)
        {
            Entity target = Target(entity);
            if (target.Id == Guid.Empty) target.Id = Guid.NewGuid();
            target[target.LogicalName + "id"] = target.Id;
            if (!target.Contains("createdon")) target["createdon"] = DateTime.UtcNow;
            if (!target.Contains("ownerid")) target["ownerid"] = new EntityReference("systemuser", userId);
            organization.RunPipeline(20, "Create", target, userId, depth + 1);
            List<Entity> records = Table(target.LogicalName);
            Entity record = Copy(target, null);
            records.Add(record);
            try
            {
                organization.RunPipeline(40, "Create", target, userId, depth + 1);
            }
            catch (FaultException<OrganizationServiceFault>)
            {
                records.Remove(record);
                throw;
            }
            return target.Id;
        }

        public void Update(Entity entity)
        {
            Entity record = Find(entity.LogicalName, entity.Id);
            Entity target = Target(entity);
            organization.RunPipeline(20, "Update", target, userId, depth + 1);
            Entity before = Copy(record, null);
            foreach (KeyValuePair<string, object> attribute in target.Attributes)
            {
                if (attribute.Value == null) record.Attributes.Remove(attribute.Key);
                else record[attribute.Key] = attribute.Value;
            }
            try
            {
                organization.RunPipeline(40, "Update", target, userId, depth + 1);
            }
            catch (FaultException<OrganizationServiceFault>)
            {
                record.Attributes.Clear();
                record.Attributes.AddRange(before.Attributes);
                throw;
            }
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Copy(Find(entityName, id), columnSet, true);
        }

        public void Delete(string entityName, Guid id)
        {
            // Unlike the real service, Delete runs no plug-in steps here; the record is just
            // removed from its table.
            Table(entityName).Remove(Find(entityName, id));
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            if (entityName != "annotation") throw Organization.Fault($"Associate is only kept for notes here, not for {entityName}.");
            // The relationship argument is ignored and only the first related reference is kept,
            // as the note's objectid; the real service links every reference through the named
            // relationship.
            Find(entityName, entityId)["objectid"] = relatedEntities[0];
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            // The real service removes the link; here every call faults.
            throw Organization.Fault("Disassociate is not supported by this stand-in.");
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            QueryExpression expression = query as QueryExpression;
            // The real service also accepts FetchExpression and QueryByAttribute, which fault
            // here; PageInfo is ignored too, so every match comes back in one page.
            if (expression == null) throw Organization.Fault("Only QueryExpression is supported by this stand-in.");
            IEnumerable<Entity> rows = Table(expression.EntityName)
                .Where(record => Matches(record, expression.Criteria))
                .Select(record => Copy(record, expression.ColumnSet, true));
            foreach (LinkEntity link in expression.LinkEntities)
            {
                // JoinOperator is ignored, so every link acts as an inner join, where the real
                // service also honours outer joins.
                rows = Join(rows.ToList(), link, expression.EntityName);
            }
            IOrderedEnumerable<Entity> ordered = null;
            foreach (OrderExpression order in expression.Orders)
            {
                Func<Entity, object> key = row => OrderKey(Table(expression.EntityName).First(r => r.Id == row.Id), order.AttributeName);
                ordered = order.OrderType == OrderType.Ascending
                    ? (ordered == null ? rows.OrderBy(key, Comparer<object>.Default) : ordered.ThenBy(key, Comparer<object>.Default))
                    : (ordered == null ? rows.OrderByDescending(key, Comparer<object>.Default) : ordered.ThenByDescending(key, Comparer<object>.Default));
            }
            List<Entity> result = (ordered ?? rows).ToList();
            if (expression.TopCount.HasValue) result = result.Take(expression.TopCount.Value).ToList();
            EntityCollection collection = new EntityCollection(result) { EntityName = expression.EntityName };
            return collection;
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            OrganizationResponse response;
            if (request is RetrieveEntityRequest entityRequest)
            {
                response = new RetrieveEntityResponse();
                response.Results["EntityMetadata"] = Metadata(entityRequest.LogicalName);
            }
            else if (request is LocalTimeFromUtcTimeRequest timeRequest)
            {
                response = new LocalTimeFromUtcTimeResponse();
                response.Results["LocalTime"] = TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.SpecifyKind(timeRequest.UtcTime, DateTimeKind.Utc), Zone(timeRequest.TimeZoneCode));
            }
            else if (request is RetrieveAbsoluteAndSiteCollectionUrlRequest urlRequest)
            {
                Entity location = Find(urlRequest.Target.LogicalName, urlRequest.Target.Id);
                EntityReference siteReference = location.GetAttributeValue<EntityReference>("parentsiteorlocation");
                string site = Find(siteReference.LogicalName, siteReference.Id).GetAttributeValue<string>("absoluteurl").TrimEnd('/');
                response = new RetrieveAbsoluteAndSiteCollectionUrlResponse();
                response.Results["SiteCollectionUrl"] = site;
                response.Results["AbsoluteUrl"] = site + "/" + location.GetAttributeValue<string>("relativeurl");
            }
            else
            {
                // Only the three requests above are handled; every other request faults here,
                // where the real service would execute it.
                throw Organization.Fault($"The request {request.RequestName} is not supported by this stand-in.");
            }
            return response;
        }

        private List<Entity> Table(string entityName)
        {
            List<Entity> records;
            if (!organization.Records.TryGetValue(entityName, out records))
            {
                records = new List<Entity>();
                organization.Records[entityName] = records;
            }
            return records;
        }

        private Entity Find(string entityName, Guid id)
        {
            Entity record = Table(entityName).FirstOrDefault(r => r.Id == id);
            if (record == null) throw Organization.Fault($"{entityName} With Id = {id} Does Not Exist");
            return record;
        }

        /// <summary>The Target the plug-ins get: the sent attributes as they are, those set to null included.</summary>
        private static Entity Target(Entity entity)
        {
            Entity target = new Entity(entity.LogicalName, entity.Id);
            target.Attributes.AddRange(entity.Attributes);
            return target;
        }

        /// <summary>A copy of the record with the asked columns (all for null) and the primary id.</summary>
        private Entity Copy(Entity source, ColumnSet columns, bool formatted = false)
        {
            Entity copy = new Entity(source.LogicalName, source.Id);
            foreach (KeyValuePair<string, object> attribute in source.Attributes)
            {
                bool asked = columns == null || columns.AllColumns || columns.Columns.Contains(attribute.Key)
                    || attribute.Key == source.LogicalName + "id";
                if (!asked || attribute.Value == null) continue;
                copy[attribute.Key] = attribute.Value;
                string text = formatted ? Format(attribute.Value) : null;
                if (text != null) copy.FormattedValues[attribute.Key] = text;
            }
            return copy;
        }

        /// <summary>The text Dynamics shows for a value, in the calling user's time zone; null for text.</summary>
        private string Format(object value)
        {
            switch (value)
            {
                case OptionSetValue option: return option.Value.ToString(Culture);
                case bool flag: return flag ? "Yes" : "No";
                case DateTime date: return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date.ToUniversalTime(), DateTimeKind.Utc), Zone(UserTimeZone())).ToString("M/d/yyyy h:mm tt", Culture);
                case Money money: return money.Value.ToString("C", Culture);
                case int number: return number.ToString("N0", Culture);
                case decimal number: return number.ToString("N2", Culture);
                case EntityReference reference:
                    if (reference.Name != null) return reference.Name;
                    Entity target = Table(reference.LogicalName).FirstOrDefault(r => r.Id == reference.Id);
                    return target?.GetAttributeValue<string>("fullname") ?? target?.GetAttributeValue<string>("name") ?? reference.Id.ToString();
                default: return null;
            }
        }

        private int UserTimeZone()
        {
            Entity settings = Table("usersettings").FirstOrDefault(s => Equals(Normalize(s.Attributes.ContainsKey("systemuserid") ? s["systemuserid"] : null), userId));
            return settings != null && settings.Contains("timezonecode") ? settings.GetAttributeValue<int>("timezonecode") : 92;
        }

        private static TimeZoneInfo Zone(int code)
        {
            string zone;
            // Only the eight codes in TimeZones are known; any other code faults, where the real
            // service accepts its full time zone list.
            if (!TimeZones.TryGetValue(code, out zone)) throw Organization.Fault($"Time zone code {code} is not known to this stand-in.");
            return TimeZoneInfo.FindSystemTimeZoneById(zone);
        }

        /// <summary>Inner joins each row with the linked records, adding their columns as alias.field.</summary>
        private IEnumerable<Entity> Join(List<Entity> rows, LinkEntity link, string fromEntity)
        {
            string alias = link.EntityAlias ?? link.LinkToEntityName + "1";
            foreach (Entity row in rows)
            {
                object from = Normalize(Value(row, fromEntity, link.LinkFromAttributeName));
                if (from == null) continue;
                foreach (Entity linked in Table(link.LinkToEntityName))
                {
                    if (!Equals(Normalize(linked.Attributes.ContainsKey(link.LinkToAttributeName) ? linked[link.LinkToAttributeName] : null), from)) continue;
                    if (!Matches(linked, link.LinkCriteria)) continue;
                    Entity joined = Copy(row, null);
                    foreach (KeyValuePair<string, string> text in row.FormattedValues) joined.FormattedValues[text.Key] = text.Value;
                    foreach (KeyValuePair<string, object> attribute in linked.Attributes)
                    {
                        joined[alias + ".$" + attribute.Key] = attribute.Value;   // kept for nested links, removed below
                        if (!link.Columns.AllColumns && !link.Columns.Columns.Contains(attribute.Key)) continue;
                        joined[alias + "." + attribute.Key] = new AliasedValue(link.LinkToEntityName, attribute.Key, attribute.Value);
                        string text = Format(attribute.Value);
                        if (text != null) joined.FormattedValues[alias + "." + attribute.Key] = text;
                    }
                    IEnumerable<Entity> results = new[] { joined };
                    foreach (LinkEntity nested in link.LinkEntities)
                    {
                        results = Join(results.ToList(), nested, alias + ".$");
                    }
                    foreach (Entity result in results)
                    {
                        foreach (string key in result.Attributes.Keys.Where(k => k.StartsWith(alias + ".$")).ToList()) result.Attributes.Remove(key);
                        yield return result;
                    }
                }
            }
        }

        // A row's value for a link: from the primary record, or from the hidden columns of a parent link.
        private object Value(Entity row, string from, string attribute)
        {
            if (from.EndsWith(".$")) return row.Attributes.ContainsKey(from + attribute) ? row[from + attribute] : null;
            Entity record = Table(from).FirstOrDefault(r => r.Id == row.Id);
            return record != null && record.Attributes.ContainsKey(attribute) ? record[attribute] : null;
        }

        private bool Matches(Entity record, FilterExpression filter)
        {
            if (filter == null) return true;
            IEnumerable<bool> results = filter.Conditions.Select(condition => Matches(record, condition))
                .Concat(filter.Filters.Select(nested => Matches(record, nested)));
            return filter.FilterOperator == LogicalOperator.Or ? !results.Any() || results.Any(r => r) : results.All(r => r);
        }

        private bool Matches(Entity record, ConditionExpression condition)
        {
            object value = Normalize(record.Attributes.ContainsKey(condition.AttributeName) ? record[condition.AttributeName] : null);
            switch (condition.Operator)
            {
                case ConditionOperator.Equal:
                    object wanted = Normalize(condition.Values[0]);
                    if (value is string text && wanted is string other) return string.Equals(text, other, StringComparison.OrdinalIgnoreCase);
                    return value != null && value.Equals(wanted);
                case ConditionOperator.BeginsWith:
                    return value is string start && start.StartsWith((string)condition.Values[0], StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.EqualUserId:
                    return userId.Equals(value);
                default:
                    // Only Equal, BeginsWith and EqualUserId are evaluated; the other operators
                    // the real service supports fault here.
                    throw Organization.Fault($"The condition operator {condition.Operator} is not supported by this stand-in.");
            }
        }

        // Lookups compare by id, option sets by value, money by amount.
        private static object Normalize(object value)
        {
            switch (value)
            {
                case EntityReference reference: return reference.Id;
                case OptionSetValue option: return option.Value;
                case Money money: return money.Value;
                default: return value;
            }
        }

        private static object OrderKey(Entity record, string attribute)
        {
            return Normalize(record.Attributes.ContainsKey(attribute) ? record[attribute] : null);
        }

        /// <summary>Attribute metadata taken from the types of the values this entity's records hold.</summary>
        private EntityMetadata Metadata(string entityName)
        {
            // The real service returns every attribute in the schema; here an attribute appears
            // only once some stored record holds a non-null value of one of the listed types.
            Dictionary<string, AttributeMetadata> attributes = new Dictionary<string, AttributeMetadata>();
            foreach (KeyValuePair<string, object> attribute in Table(entityName).SelectMany(r => r.Attributes))
            {
                if (attributes.ContainsKey(attribute.Key) || attribute.Value == null) continue;
                AttributeMetadata metadata;
                switch (attribute.Value)
                {
                    case string _: metadata = new StringAttributeMetadata(); break;
                    case EntityReference _: metadata = new LookupAttributeMetadata(); break;
                    case OptionSetValue _: metadata = new PicklistAttributeMetadata(); break;
                    case bool _: metadata = new BooleanAttributeMetadata(); break;
                    case int _: metadata = new IntegerAttributeMetadata(); break;
                    case decimal _: metadata = new DecimalAttributeMetadata(); break;
                    case double _: metadata = new DoubleAttributeMetadata(); break;
                    case Money _: metadata = new MoneyAttributeMetadata(); break;
                    case DateTime _: metadata = new DateTimeAttributeMetadata(); break;
                    case Guid _: metadata = new UniqueIdentifierAttributeMetadata(); break;
                    default: continue;
                }
                metadata.LogicalName = attribute.Key;
                attributes[attribute.Key] = metadata;
            }
            EntityMetadata entity = new EntityMetadata { LogicalName = entityName };
            // The SDK keeps this setter for the server's own use.
            typeof(EntityMetadata).GetProperty("Attributes").SetValue(entity, attributes.Values.ToArray(), BindingFlags.NonPublic | BindingFlags.Instance, null, null, null);
            return entity;
        }
    }
}
