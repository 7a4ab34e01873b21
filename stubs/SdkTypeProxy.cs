// Stand-in for the CRM 4.0 SDK's web service proxy (Microsoft.Crm.SdkTypeProxy): written from what SyvoNia calls,
// not Microsoft's code. CrmService acts on an in-process organisation of CrmStandIn.Organizations.
using System;
using System.Linq;
using System.Net;
using CrmStandIn;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Query;

namespace Microsoft.Crm.SdkTypeProxy
{
    public class CrmService
    {
        public string Url;
        public ICredentials Credentials;
        public CrmAuthenticationToken CrmAuthenticationTokenValue;

        /// <summary>
        /// The organisation is looked up from CrmAuthenticationTokenValue on every call, and Url
        /// and Credentials are never read; the real proxy sends each call to Url as a SOAP message.
        /// </summary>
        private Organization Organization { get { return Organizations.Find(CrmAuthenticationTokenValue); } }

        public Response Execute(Request request) { return Organization.Execute(request); }

        public void Delete(string entityName, Guid id) { Organization.Delete(entityName, id); }

        public BusinessEntity Retrieve(string entityName, Guid id, ColumnSetBase columnSet)
        {
            return Organization.Typed(entityName, Organization.Copy(Organization.Stored(entityName, id), columnSet));
        }

        public BusinessEntityCollection RetrieveMultiple(QueryBase query)
        {
            BusinessEntityCollection result = Organization.RetrieveMultiple(query);
            result.BusinessEntities = result.BusinessEntities.Select(e => Organization.Typed(query.EntityName, (DynamicEntity)e)).ToList();
            return result;
        }
    }

    /// <summary>
    /// Only activityparty is defined in this stub, while the SDK enum names every entity in the
    /// system.
    /// </summary>
    public enum EntityName { activityparty }

    /// <summary>
    /// These classes have only a single field each, while the SDK's activityparty and
    /// activitypointer have many more attributes.
    /// </summary>
    public class activityparty : BusinessEntity { public Lookup partyid; }
    public class activitypointer : BusinessEntity { public Key activityid; }

    public enum IncidentState { Active, Resolved, Canceled }
    public enum IncidentResolutionState { Open, Completed, Canceled }
    public enum OpportunityCloseState { Open, Completed, Canceled }
    public enum QuoteCloseState { Open, Completed, Canceled }
    public enum OrderCloseState { Open, Completed, Canceled }
    public class IncidentResolutionStateInfo { public IncidentResolutionState Value; }
    public class OpportunityCloseStateInfo { public OpportunityCloseState Value; }
    public class QuoteCloseStateInfo { public QuoteCloseState Value; }
    public class OrderCloseStateInfo { public OrderCloseState Value; }

    public abstract class CloseActivity : BusinessEntity
    {
        public string subject;
        public string description;
        public Status statuscode;
    }

    public class incidentresolution : CloseActivity
    {
        public Lookup incidentid;
        public CrmNumber timespent;
        public IncidentResolutionStateInfo statecode;
    }

    public class opportunityclose : CloseActivity
    {
        public Lookup opportunityid;
        public Lookup competitorid;
        public CrmMoney actualrevenue;
        public CrmDateTime actualend;
        public OpportunityCloseStateInfo statecode;
    }

    public class quoteclose : CloseActivity
    {
        public Lookup quoteid;
        public string quotenumber;
        public CrmDateTime actualend;
        public QuoteCloseStateInfo statecode;
    }

    public class orderclose : CloseActivity
    {
        public Lookup salesorderid;
        public string ordernumber;
        public CrmDateTime actualend;
        public OrderCloseStateInfo statecode;
    }

    public class TargetOwnedTask { public Guid EntityId; }

    public abstract class Request { }
    public class Response { }

    public class CreateRequest : Request { public TargetCreateDynamic Target; }
    public class CreateResponse : Response { public Guid id; }
    public class UpdateRequest : Request { public TargetUpdateDynamic Target; }
    public class DeleteRequest : Request { public TargetDeleteDynamic Target; }

    public class RetrieveRequest : Request
    {
        public TargetRetrieveDynamic Target;
        public ColumnSetBase ColumnSet;
        public bool ReturnDynamicEntities;
    }

    public class RetrieveResponse : Response { public BusinessEntity BusinessEntity; }

    public class RetrieveMultipleRequest : Request
    {
        public QueryBase Query;
        public bool ReturnDynamicEntities;
    }

    public class RetrieveMultipleResponse : Response { public BusinessEntityCollection BusinessEntityCollection; }

    public class AssociateEntitiesRequest : Request
    {
        public Moniker Moniker1;
        public Moniker Moniker2;
        public string RelationshipName;
    }

    public class DisassociateEntitiesRequest : AssociateEntitiesRequest { }

    public class AssignRequest : Request
    {
        public SecurityPrincipal Assignee;
        public TargetOwnedTask Target;
    }

    public class AssignResponse : Response { }
    public class WhoAmIRequest : Request { }

    public class WhoAmIResponse : Response
    {
        public Guid UserId;
        public Guid BusinessUnitId;
        public Guid OrganizationId;
    }

    public class LockInvoicePricingRequest : Request { public Guid InvoiceId; }
    public class LockInvoicePricingResponse : Response { }

    public class ResolveEmailAddressRequest : Request
    {
        public string EmailAddresses;
        public int[] ObjectTypeCodes;
    }

    public class ResolveEmailAddressResponse : Response { public DynamicEntity[] Entities; }

    public class RetrieveMembersTeamRequest : Request
    {
        public Guid EntityId;
        public ColumnSetBase MemberColumnSet;
        public bool ReturnDynamicEntities;
    }

    public class RetrieveMembersTeamResponse : Response { public BusinessEntityCollection BusinessEntityCollection; }

    public class RetrievePrincipalAccessRequest : Request
    {
        public SecurityPrincipal Principal;
        public TargetOwnedDynamic Target;
    }

    public class RetrievePrincipalAccessResponse : Response { public AccessRights AccessRights; }
    public class RetrieveUserPrivilegesRequest : Request { public Guid UserId; }
    public class RetrieveUserPrivilegesResponse : Response { public RolePrivilege[] RolePrivileges; }

    public class RetrieveUserSettingsSystemUserRequest : Request
    {
        public Guid EntityId;
        public ColumnSetBase ColumnSet;
        public bool ReturnDynamicEntities;
    }

    public class RetrieveUserSettingsSystemUserResponse : Response { public BusinessEntity BusinessEntity; }

    public class RollupRequest : Request
    {
        public TargetRollupDynamic Target;
        public RollupType RollupType;
        public bool ReturnDynamicEntities;
    }

    public class RollupResponse : Response { public BusinessEntityCollection BusinessEntityCollection; }

    public class CancelContractRequest : Request
    {
        public Guid ContractId;
        public CrmDateTime CancelDate;
        public int Status;
    }

    public class RenewContractRequest : Request
    {
        public Guid ContractId;
        public bool IncludeCanceledLines;
        public bool ReturnDynamicEntities;
        public int Status;
    }

    public class RenewContractResponse : Response { public BusinessEntity BusinessEntity; }

    public class WinOpportunityRequest : Request
    {
        public opportunityclose OpportunityClose;
        public int Status;
    }

    public class WinQuoteRequest : Request
    {
        public quoteclose QuoteClose;
        public int Status;
    }

    public class CloseQuoteRequest : WinQuoteRequest { }

    public class CancelSalesOrderRequest : Request
    {
        public orderclose OrderClose;
        public int Status;
    }

    public class CloseIncidentRequest : Request
    {
        public incidentresolution IncidentResolution;
        public int Status;
    }

    public class CloseIncidentResponse : Response { }

    public class SetStateIncidentRequest : Request
    {
        public Guid EntityId;
        public IncidentState IncidentState;
        public int IncidentStatus;
    }

    public class SetStateDynamicEntityRequest : Request
    {
        public Moniker Entity;
        public string State;
        public int Status;
    }

    public class SetStateDynamicEntityResponse : Response { }
    public class PublishAllXmlRequest : Request { }
    public class PublishAllXmlResponse : Response { }
}
