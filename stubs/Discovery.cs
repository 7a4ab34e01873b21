// Stand-in for the CRM 4.0 discovery web service proxy and the Windows Live ID sign-in client:
// written from what SyvoNia calls, not Microsoft's code. It answers from CrmStandIn.Organizations, in-process.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using CrmStandIn;

namespace CrmSdk.CrmDiscoverService
{
    public class CrmDiscoveryService
    {
        public string Url;
        public ICredentials Credentials;

        public Response Execute(Request request)
        {
            if (request is RetrieveOrganizationsRequest)
            {
                // UserId and Password are ignored in this stub, so every registered organisation
                // is listed; the real service lists only the ones the caller may reach.
                return new RetrieveOrganizationsResponse { OrganizationDetails = Organizations.All.Select(Detail).ToArray() };
            }
            if (request is RetrievePolicyRequest)
            {
                // The policy is a fixed value in this stub, whereas the real discovery service
                // returns the policy its server uses.
                return new RetrievePolicyResponse { Policy = "MBI_SSL" };
            }
            RetrieveCrmTicketRequest ticketRequest = (RetrieveCrmTicketRequest)request;
            if (ticketRequest.PassportTicket != null && !Ticket.Issued.ContainsKey(ticketRequest.PassportTicket))
            {
                throw new InvalidOperationException("The passport ticket is not valid.");
            }
            return new RetrieveCrmTicketResponse
            {
                CrmTicket = Guid.NewGuid().ToString(),
                OrganizationDetail = Detail(Organizations.Find(ticketRequest.OrganizationName))
            };
        }

        private static OrganizationDetail Detail(Organization organization)
        {
            string server = organization.ServerUrl.TrimEnd('/') + "/mscrmservices/2007/";
            return new OrganizationDetail
            {
                OrganizationName = organization.Name,
                CrmServiceUrl = server + "crmservice.asmx",
                CrmMetadataServiceUrl = server + "metadataservice.asmx"
            };
        }
    }

    public class OrganizationDetail
    {
        public string OrganizationName;
        public string CrmServiceUrl;
        public string CrmMetadataServiceUrl;
    }

    public abstract class Request { }
    public abstract class Response { }

    public class RetrieveOrganizationsRequest : Request
    {
        public string UserId;
        public string Password;
    }

    public class RetrieveOrganizationsResponse : Response { public OrganizationDetail[] OrganizationDetails; }

    public class RetrieveCrmTicketRequest : Request
    {
        public string OrganizationName;
        public string UserId;
        public string Password;
        public string PassportTicket;
    }

    public class RetrieveCrmTicketResponse : Response
    {
        public string CrmTicket;
        public OrganizationDetail OrganizationDetail;
    }

    public class RetrievePolicyRequest : Request { }
    public class RetrievePolicyResponse : Response { public string Policy; }
}

// A plain stand-in for the Windows Live ID sign-in client: no sign-in service is asked.
public class Ticket
{
    internal static readonly ConcurrentDictionary<string, string> Issued = new ConcurrentDictionary<string, string>();

    public string GetWlidTicket(string userName, string password, string applicationId, string policy, string discoveryUrl)
    {
        if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
        {
            return "";
        }
        string ticket = Guid.NewGuid().ToString();
        Issued[ticket] = userName;
        return ticket;
    }
}
