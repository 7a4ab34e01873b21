// Stand-in for a CRM 4.0 server: organisations held in memory and acted on in-process by CrmService,
// MetadataService and CrmDiscoveryService (see README). Not Microsoft's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Metadata;
using Microsoft.Crm.Sdk.Query;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.SdkTypeProxy.Metadata;

namespace CrmStandIn
{
    public static class Organizations
    {
        private static readonly ConcurrentDictionary<string, Organization> all =
            new ConcurrentDictionary<string, Organization>(StringComparer.OrdinalIgnoreCase);

        public static Organization Add(string name, string serverUrl)
        {
            return all[name] = new Organization(name, serverUrl);
        }

        internal static IEnumerable<Organization> All { get { return all.Values; } }

        internal static Organization Find(CrmAuthenticationToken token)
        {
            return Find(token == null ? null : token.OrganizationName);
        }

        internal static Organization Find(string name)
        {
            Organization organization;
            if (name == null || !all.TryGetValue(name, out organization))
            {
                throw new InvalidOperationException("The organization '" + name + "' does not exist.");
            }
            return organization;
        }
    }

    public class Organization
    {
        public readonly string Name;
        public readonly string ServerUrl;
        public readonly Guid UserId = Guid.NewGuid();
        public readonly Guid BusinessUnitId = Guid.NewGuid();
        public readonly Guid OrganizationId = Guid.NewGuid();
        public readonly List<EntityMetadata> Metadata = new List<EntityMetadata>();
        private readonly Dictionary<Guid, DynamicEntity> records = new Dictionary<Guid, DynamicEntity>();

        internal Organization(string name, string serverUrl)
        {
            Name = name;
            ServerUrl = serverUrl;
        }

        #region Records and messages

        internal Response Execute(Request request)
        {
            switch (request)
            {
                case CreateRequest r:
                    return new CreateResponse { id = Create(r.Target.Entity) };
                case UpdateRequest r:
                    KeyProperty key = r.Target.Entity.Properties.OfType<KeyProperty>().First();
                    DynamicEntity stored = Stored(r.Target.Entity.Name, key.Value.Value);
                    foreach (Property p in r.Target.Entity.Properties) stored.Properties.Add(p);
                    break;
                case DeleteRequest r:
                    Delete(r.Target.EntityName, r.Target.EntityId);
                    break;
                case RetrieveRequest r:
                    return new RetrieveResponse { BusinessEntity = Copy(Stored(r.Target.EntityName, r.Target.EntityId), r.ColumnSet) };
                case RetrieveMultipleRequest r:
                    return new RetrieveMultipleResponse { BusinessEntityCollection = RetrieveMultiple(r.Query) };
                case PublishAllXmlRequest r:
                    return new PublishAllXmlResponse();
                case DisassociateEntitiesRequest r:
                    foreach (Guid id in Related(r).ToList()) records.Remove(id);
                    break;
                case AssociateEntitiesRequest r:
                    Create(new DynamicEntity { Name = r.RelationshipName, Properties = { Reference(r.Moniker1), Reference(r.Moniker2) } });
                    break;
                case AssignRequest r:
                    // Target.EntityName is ignored and the record is always looked up as a task,
                    // so only a stored task can be assigned here, whereas CRM assigns whatever
                    // owned record the target names.
                    Stored("task", r.Target.EntityId).Properties.Add(new OwnerProperty
                    {
                        Name = "ownerid", Value = new Owner { type = r.Assignee.Type == SecurityPrincipalType.Team ? "team" : "systemuser", Value = r.Assignee.PrincipalId }
                    });
                    return new AssignResponse();
                case SetStateDynamicEntityRequest r:
                    if (r.Entity.Name == "activitypointer") throw new NotSupportedException("SetStateDynamicEntity on activitypointer");
                    SetState(Stored(r.Entity.Name, r.Entity.Id), r.State, r.Status);
                    return new SetStateDynamicEntityResponse();
                case SetStateIncidentRequest r:
                    SetState(Stored("incident", r.EntityId), r.IncidentState.ToString(), r.IncidentStatus);
                    break;
                case CloseIncidentRequest r:
                    Close(r.IncidentResolution, r.IncidentResolution.incidentid, "Resolved", r.Status);
                    return new CloseIncidentResponse();
                case WinOpportunityRequest r:
                    Close(r.OpportunityClose, r.OpportunityClose.opportunityid, "Won", r.Status);
                    break;
                case CloseQuoteRequest r:
                    Close(r.QuoteClose, r.QuoteClose.quoteid, "Closed", r.Status);
                    break;
                case WinQuoteRequest r:
                    Close(r.QuoteClose, r.QuoteClose.quoteid, "Won", r.Status);
                    break;
                case CancelSalesOrderRequest r:
                    Close(r.OrderClose, r.OrderClose.salesorderid, "Canceled", r.Status);
                    break;
                case LockInvoicePricingRequest r:
                    Stored("invoice", r.InvoiceId).Properties.Add(new CrmBooleanProperty { Name = "ispricelocked", Value = new CrmBoolean(true) });
                    return new LockInvoicePricingResponse();
                case CancelContractRequest r:
                    DynamicEntity contract = Stored("contract", r.ContractId);
                    SetState(contract, "Canceled", r.Status);
                    contract.Properties.Add(new CrmDateTimeProperty { Name = "cancelon", Value = r.CancelDate });
                    break;
                case RenewContractRequest r:
                    DynamicEntity renewed = new DynamicEntity { Name = "contract" };
                    foreach (Property p in Stored("contract", r.ContractId).Properties.Where(p => !(p is KeyProperty))) renewed.Properties.Add(p);
                    renewed.Properties.Add(new LookupProperty { Name = "originatingcontract", Value = new Lookup("contract", r.ContractId) });
                    return new RenewContractResponse { BusinessEntity = Copy(records[Create(renewed)], new AllColumns()) };
                case WhoAmIRequest r:
                    return new WhoAmIResponse { UserId = UserId, BusinessUnitId = BusinessUnitId, OrganizationId = OrganizationId };
                case ResolveEmailAddressRequest r:
                    string[] addresses = r.EmailAddresses.Split(';').Select(a => a.Trim()).ToArray();
                    return new ResolveEmailAddressResponse
                    {
                        Entities = records.Values.Where(x => r.ObjectTypeCodes.Any(c => c < typeCodes.Length && typeCodes[c] == x.Name)
                            && addresses.Any(a => Equal(x, "emailaddress1", a))).Select(x => Copy(x, new AllColumns())).ToArray()
                    };
                case RetrieveMembersTeamRequest r:
                    BusinessEntityCollection members = new BusinessEntityCollection();
                    members.BusinessEntities.AddRange(Associated("team", r.EntityId, "systemuser").Select(u => Copy(Stored("systemuser", u), r.MemberColumnSet)));
                    return new RetrieveMembersTeamResponse { BusinessEntityCollection = members };
                case RetrievePrincipalAccessRequest r:
                    OwnerProperty owner = Stored(r.Target.EntityName, r.Target.EntityId).Properties["ownerid"] as OwnerProperty;
                    // Rights here depend on ownerid alone: the owner gets the eight rights listed
                    // and anyone else gets None, whereas CRM works them out from security roles,
                    // teams and sharing as well.
                    return new RetrievePrincipalAccessResponse
                    {
                        AccessRights = owner == null || owner.Value.Value != r.Principal.PrincipalId ? AccessRights.None
                            : AccessRights.ReadAccess | AccessRights.WriteAccess | AccessRights.AppendAccess | AccessRights.AppendToAccess
                            | AccessRights.CreateAccess | AccessRights.DeleteAccess | AccessRights.ShareAccess | AccessRights.AssignAccess
                    };
                case RetrieveUserPrivilegesRequest r:
                    List<Guid> roles = Associated("systemuser", r.UserId, "role");
                    return new RetrieveUserPrivilegesResponse
                    {
                        RolePrivileges = records.Values.Where(x => x.Name == "roleprivileges" && roles.Any(role => Equal(x, "roleid", role)))
                            .Select(x => new RolePrivilege { PrivilegeId = new Guid(Text(x, "privilegeid")), Depth = (PrivilegeDepth)int.Parse(Text(x, "privilegedepthmask")) })
                            .ToArray()
                    };
                case RetrieveUserSettingsSystemUserRequest r:
                    DynamicEntity settings = records.Values.FirstOrDefault(x => x.Name == "usersettings" && Equal(x, "systemuserid", r.EntityId));
                    if (settings == null) throw new InvalidOperationException("No usersettings for the systemuser " + r.EntityId);
                    return new RetrieveUserSettingsSystemUserResponse { BusinessEntity = Copy(settings, r.ColumnSet) };
                case RollupRequest r:
                    Guid target = r.Target.EntityId;
                    Stored(r.Target.EntityName, target);
                    return new RollupResponse
                    {
                        BusinessEntityCollection = Collection(Find(r.Target.Query).Where(x => x.Properties.Any(p =>
                            (p is LookupProperty || p is CustomerProperty || p is OwnerProperty) && ((CrmReference)ValueOf(p)).Value == target)), r.Target.Query)
                    };
                default:
                    // Request types not matched above throw NotSupportedException, while the CRM
                    // service handles many more messages than this switch.
                    throw new NotSupportedException(request.GetType().Name);
            }
            return new Response();
        }

        internal Guid Create(DynamicEntity entity)
        {
            DynamicEntity stored = new DynamicEntity { Name = entity.Name };
            foreach (Property p in entity.Properties) stored.Properties.Add(p);
            KeyProperty key = stored.Properties.OfType<KeyProperty>().FirstOrDefault();
            if (key == null)
            {
                stored.Properties.Add(key = new KeyProperty { Name = entity.Name + "id", Value = new Key(Guid.NewGuid()) });
            }
            // Only createdon is stamped, as local time with no offset, while a CRM server also
            // sets fields such as createdby and modifiedon when it creates a record.
            stored.Properties.Add(new CrmDateTimeProperty
            {
                Name = "createdon", Value = new CrmDateTime(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"))
            });
            records.Add(key.Value.Value, stored);
            return key.Value.Value;
        }

        internal void Delete(string entityName, Guid id)
        {
            Stored(entityName, id);
            records.Remove(id);
        }

        internal DynamicEntity Stored(string entityName, Guid id)
        {
            DynamicEntity stored;
            if (!records.TryGetValue(id, out stored) || !Is(stored, entityName))
            {
                // A missing record, or a stored record of another entity, throws
                // InvalidOperationException here, and the other failures in this class also throw
                // plain .NET exceptions, whereas the CRM 4.0 web services report their errors as
                // SoapException.
                throw new InvalidOperationException(entityName + " With Id = " + id + " Does Not Exist");
            }
            return stored;
        }

        // An activitypointer is every record keyed activityid.
        private static bool Is(DynamicEntity record, string entityName)
        {
            return record.Name == entityName || entityName == "activitypointer" && record.Properties.Contains("activityid");
        }

        // A copy holding the key and the columns asked for; booleans carry their name.
        internal static DynamicEntity Copy(DynamicEntity record, ColumnSetBase columns)
        {
            ColumnSet set = columns as ColumnSet;
            DynamicEntity copy = new DynamicEntity { Name = record.Name };
            foreach (Property p in record.Properties)
            {
                if (!(p is KeyProperty || columns is AllColumns || set != null && set.Attributes.Contains(p.Name)))
                {
                    continue;
                }
                CrmBooleanProperty flag = p as CrmBooleanProperty;
                copy.Properties.Add(flag == null ? p : new CrmBooleanProperty
                {
                    Name = flag.Name, Value = new CrmBoolean(flag.Value.Value) { name = flag.Value.Value ? "Yes" : "No" }
                });
            }
            return copy;
        }

        // The typed class of that entity's name where there is one, its fields filled from the properties of the same names.
        internal static BusinessEntity Typed(string entityName, DynamicEntity record)
        {
            Type type = typeof(activitypointer).Assembly.GetType(typeof(activitypointer).Namespace + "." + entityName);
            if (type == null)
            {
                return record;
            }
            BusinessEntity typed = (BusinessEntity)Activator.CreateInstance(type);
            foreach (FieldInfo field in type.GetFields())
            {
                object value = record.Properties.Contains(field.Name) ? ValueOf(record.Properties[field.Name]) : null;
                if (field.FieldType.IsInstanceOfType(value)) field.SetValue(typed, value);
            }
            return typed;
        }

        // The record of a typed entity, a property for each field that is set.
        private static DynamicEntity Dynamic(BusinessEntity typed)
        {
            DynamicEntity record = new DynamicEntity { Name = typed.GetType().Name };
            foreach (FieldInfo field in typed.GetType().GetFields())
            {
                object value = field.GetValue(typed);
                if (value == null) continue;
                Property p;
                if (value is string) p = new StringProperty { Value = (string)value };
                else if (field.FieldType.Name.EndsWith("StateInfo")) p = new StateProperty { Value = ValueOf(value).ToString() };
                else
                {
                    p = (Property)Activator.CreateInstance(typeof(Property).Assembly.GetType(typeof(Property).Namespace + "." + field.FieldType.Name + "Property"));
                    p.GetType().GetField("Value").SetValue(p, value);
                }
                p.Name = field.Name;
                record.Properties.Add(p);
            }
            return record;
        }

        private static object ValueOf(object holder)
        {
            return holder.GetType().GetField("Value").GetValue(holder);
        }

        // A property's value as text: a Lookup gives its Guid's text.
        private static string Text(DynamicEntity record, string attribute)
        {
            Property p = record.Properties[attribute];
            if (p == null)
            {
                return attribute == "activitytypecode" && record.Properties.Contains("activityid") ? record.Name : null;
            }
            object value = ValueOf(p);
            FieldInfo inner = value == null ? null : value.GetType().GetField("Value");
            return Convert.ToString(inner == null ? value : inner.GetValue(value));
        }

        private static bool Equal(DynamicEntity record, string attribute, object value)
        {
            return string.Equals(Text(record, attribute), Convert.ToString(value), StringComparison.OrdinalIgnoreCase);
        }

        internal BusinessEntityCollection RetrieveMultiple(QueryBase query)
        {
            return Collection(Find(query), query);
        }

        // The stored records that a query matches, in its order.
        private IEnumerable<DynamicEntity> Find(QueryBase query)
        {
            IEnumerable<DynamicEntity> found = records.Values.Where(r => Is(r, query.EntityName));
            QueryByAttribute byAttribute = query as QueryByAttribute;
            if (byAttribute != null)
            {
                found = found.Where(r => byAttribute.Attributes.Select((a, i) => Equal(r, a, byAttribute.Values[i])).All(m => m));
            }
            QueryExpression expression = query as QueryExpression;
            if (expression == null)
            {
                return found;
            }
            FilterExpression criteria = expression.Criteria;
            if (criteria != null && criteria.Conditions.Count > 0)
            {
                // Every condition is read as equality with its first value, compared as
                // case-insensitive text, and Operator is ignored, whereas CRM applies each
                // condition's operator, such as NotEqual, Like or GreaterThan.
                Func<DynamicEntity, ConditionExpression, bool> meets = (r, c) => Equal(r, c.AttributeName, c.Values[0]);
                found = found.Where(r => criteria.FilterOperator == LogicalOperator.And
                    ? criteria.Conditions.All(c => meets(r, c)) : criteria.Conditions.Any(c => meets(r, c)));
            }
            foreach (LinkEntity link in expression.LinkEntities.Where(l => l.JoinOperator == JoinOperator.Inner))
            {
                found = found.Where(r => records.Values.Any(linked => Is(linked, link.LinkToEntityName)
                    && Equal(linked, link.LinkToAttributeName, Text(r, link.LinkFromAttributeName))));
            }
            IOrderedEnumerable<DynamicEntity> ordered = found.OrderBy(r => 0);
            foreach (OrderExpression order in expression.Orders)
            {
                // Values are sorted as case-insensitive text, so CrmNumber values 9 and 10 sort as
                // "10" before "9", whereas CRM orders by the attribute's own type.
                Func<DynamicEntity, string> by = r => Text(r, order.AttributeName);
                ordered = order.OrderType == OrderType.Ascending
                    ? ordered.ThenBy(by, StringComparer.OrdinalIgnoreCase) : ordered.ThenByDescending(by, StringComparer.OrdinalIgnoreCase);
            }
            return ordered;
        }

        // Copies of the records, one page of them where the query asks for pages.
        private static BusinessEntityCollection Collection(IEnumerable<DynamicEntity> found, QueryBase query)
        {
            BusinessEntityCollection result = new BusinessEntityCollection();
            List<DynamicEntity> list = found.ToList();
            QueryExpression expression = query as QueryExpression;
            PagingInfo page = expression == null ? null : expression.PageInfo;
            if (page != null && page.Count > 0)
            {
                int skip = (Math.Max(page.PageNumber, 1) - 1) * page.Count;
                result.MoreRecords = list.Count > skip + page.Count;
                result.PagingCookie = result.MoreRecords ? (skip + page.Count).ToString() : null;
                list = list.Skip(skip).Take(page.Count).ToList();
            }
            result.BusinessEntities.AddRange(list.Select(r => Copy(r, query.ColumnSet)));
            return result;
        }

        private static readonly string[] typeCodes = { null, "account", "contact", null, "lead", null, null, null, "systemuser" };

        // A lookup to the record a moniker names, which must exist.
        private LookupProperty Reference(Moniker moniker)
        {
            Stored(moniker.Name, moniker.Id);
            return new LookupProperty { Name = moniker.Name + "id", Value = new Lookup(moniker.Name, moniker.Id) };
        }

        // The ids of the relationship records that join the two monikers' records.
        private IEnumerable<Guid> Related(AssociateEntitiesRequest request)
        {
            return records.Where(x => x.Value.Name == request.RelationshipName && Equal(x.Value, request.Moniker1.Name + "id", request.Moniker1.Id)
                && Equal(x.Value, request.Moniker2.Name + "id", request.Moniker2.Id)).Select(x => x.Key);
        }

        // The ids held under <name2>id by the relationship records whose <name1>id lookup points at id1.
        private List<Guid> Associated(string name1, Guid id1, string name2)
        {
            return records.Values.Where(x => x.Properties[name1 + "id"] is LookupProperty && Equal(x, name1 + "id", id1))
                .Select(x => x.Properties[name2 + "id"]).OfType<LookupProperty>().Select(p => p.Value.Value).ToList();
        }

        private static void SetState(DynamicEntity record, string state, int status)
        {
            record.Properties.Add(new StateProperty { Name = "statecode", Value = state });
            record.Properties.Add(new StatusProperty { Name = "statuscode", Value = new Status(status) });
        }

        // Stores the close activity and sets the state of the record it closes.
        private void Close(BusinessEntity activity, Lookup closed, string state, int status)
        {
            DynamicEntity record = Stored(closed.type, closed.Value);
            DynamicEntity stored = Dynamic(activity);
            stored.Properties.Add(new KeyProperty { Name = "activityid", Value = new Key(Guid.NewGuid()) });
            Create(stored);
            SetState(record, state, status);
        }

        #endregion

        #region Metadata

        internal MetadataServiceResponse Execute(MetadataServiceRequest request)
        {
            switch (request)
            {
                case RetrieveAllEntitiesRequest r:
                    return new RetrieveAllEntitiesResponse { CrmMetadata = Metadata.ToArray() };
                case RetrieveEntityRequest r:
                    return new RetrieveEntityResponse { EntityMetadata = Entity(r.LogicalName) };
                case RetrieveAttributeRequest r:
                    AttributeMetadata attribute = Entity(r.EntityLogicalName).Attributes.FirstOrDefault(a => a.LogicalName == r.LogicalName);
                    if (attribute == null) throw new InvalidOperationException("No attribute " + r.LogicalName + " on " + r.EntityLogicalName);
                    return new RetrieveAttributeResponse { AttributeMetadata = attribute };
                case CreateEntityRequest r:
                    EntityMetadata entity = r.Entity;
                    entity.LogicalName = entity.SchemaName.ToLower();
                    entity.MetadataId = new Key(Guid.NewGuid());
                    entity.IsCustomEntity = entity.IsImportable = new CrmBoolean(true);
                    Metadata.Add(entity);
                    Add(entity, r.PrimaryAttribute);
                    // Apart from the primary attribute, only the key and createdon are added here,
                    // while CRM also creates system attributes such as statecode and modifiedon
                    // for a new entity.
                    Add(entity, new AttributeMetadata { SchemaName = entity.LogicalName + "id", AttributeType = new CrmAttributeType(AttributeType.PrimaryKey) });
                    Add(entity, new AttributeMetadata { SchemaName = "createdon", AttributeType = new CrmAttributeType(AttributeType.DateTime) });
                    return new CreateEntityResponse { EntityId = entity.MetadataId };
                default:
                    // Any request not matched above is cast to CreateAttributeRequest, so every
                    // other type throws InvalidCastException, whereas the CRM MetadataService also
                    // handles requests such as updating or deleting entities and attributes.
                    CreateAttributeRequest create = (CreateAttributeRequest)request;
                    return new CreateAttributeResponse { AttributeId = Add(Entity(create.EntityName), create.Attribute) };
            }
        }

        private EntityMetadata Entity(string logicalName)
        {
            EntityMetadata entity = Metadata.FirstOrDefault(e => e.LogicalName == logicalName);
            if (entity == null) throw new InvalidOperationException("Could not find entity " + logicalName);
            return entity;
        }

        private static Key Add(EntityMetadata entity, AttributeMetadata attribute)
        {
            attribute.LogicalName = attribute.SchemaName.ToLower();
            attribute.MetadataId = new Key(Guid.NewGuid());
            attribute.ValidForRead = attribute.ValidForRead ?? new CrmBoolean(true);
            entity.Attributes = entity.Attributes.Concat(new[] { attribute }).ToArray();
            return attribute.MetadataId;
        }

        #endregion
    }
}
