using System;
using System.Web.Services.Protocols;
using System.Net;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.SdkTypeProxy.Metadata;

using CrmSdk.CrmDiscoverService;

namespace SyvoNia
{
    /// <summary>
    /// Builds CRM web service proxies. The AD methods take a ready service URL. The others look the
    /// URL up through the discovery service for the named organization.
    /// </summary>
    public class SoltazoConnection
    {
        #region Auto Discovery

        /// <summary>
        /// Only sets up the proxy and sends no request, so a wrong URL or password shows only on
        /// the first call. serviceUrl must be the full CrmService endpoint.
        /// </summary>
        public static CrmService OpenCRMConnectionAD(string userName, string passwordIn, string domain,
                                                        string orgName, string serviceUrl)
        {
            // Provide CRM a general authentication token to indicate dev to dev mode
            CrmAuthenticationToken token = new CrmAuthenticationToken();

            // Use Active Directory for AuthN
            token.AuthenticationType = 0;
            token.OrganizationName = orgName;

            CrmService service = new CrmService();
            service.Credentials = new NetworkCredential(userName, passwordIn, domain);
            service.Url = serviceUrl;
            service.CrmAuthenticationTokenValue = token;

            return service;
        }

        /// <summary>
        /// Like OpenCRMConnectionAD, this sends no request, so a bad URL or credential fails only
        /// on the first metadata call.
        /// </summary>
        public static MetadataService OpenMetadataConnectionAD(string userName, string passwordIn, string domain,
                                                        string orgName, string srvHost)
        {
            // Provide CRM a general authentication token to indicate dev to dev mode
            CrmAuthenticationToken token = new CrmAuthenticationToken();
            token.OrganizationName = orgName;

            // Use Active Directory for AuthN
            token.AuthenticationType = 0;

            MetadataService metadataService = new MetadataService();
            // srvHost points to the Metadata service
            metadataService.Credentials = new NetworkCredential(userName, passwordIn, domain);
            metadataService.Url = srvHost;

            metadataService.CrmAuthenticationTokenValue = token;

            return metadataService;
        }

        /// <summary>
        /// Sends two discovery requests, first for the organizations and then for a ticket. Returns
        /// null when the user has no organization of that name. SOAP faults and HTTP failures from
        /// Execute are not caught here and reach the caller.
        /// </summary>
        public static CrmService OpenCRMConnection(string organizationName, string serverHost, string userDomain, string userName,
                                                            string password, int authenticationType)
        {
            // This function will lookup the CRM web service url for the provided org.
            CrmService crmService = null;

            // Trim any '/' from the url
            serverHost = serverHost.TrimEnd(new char[] { '/' });

            CrmDiscoveryService discoveryService = new CrmDiscoveryService();

            if (authenticationType != 0) // not AD
            {
                discoveryService.Url = serverHost + "/mscrmservices/2007/crmdiscoveryservice.asmx";
            }
            else // AD
            {
                discoveryService.Url = serverHost + "/mscrmservices/2007/ad/crmdiscoveryservice.asmx";
            }
            discoveryService.Credentials = new NetworkCredential(userName, password, userDomain);
            RetrieveOrganizationsRequest orgRqst = new RetrieveOrganizationsRequest();
            orgRqst.UserId = userDomain + @"\" + userName;
            orgRqst.Password = password;

            // Authenticate the user, note this does not require an authentication ticket in the SOAP header
            RetrieveOrganizationsResponse orgResponse = (RetrieveOrganizationsResponse)discoveryService.Execute(orgRqst);

            // Names are compared ignoring case, so "Org1" finds "org1". The first match wins and
            // the method returns at once.
            foreach (OrganizationDetail org in orgResponse.OrganizationDetails)
            {
                // i this the org we are looking for?
                if (org.OrganizationName.ToLower() == organizationName.ToLower())
                {
                    RetrieveCrmTicketRequest ticketRqst = new RetrieveCrmTicketRequest();
                    // The ticket is requested with the caller's spelling of the name, not the
                    // spelling discovery returned.
                    ticketRqst.OrganizationName = organizationName;
                    ticketRqst.UserId = userName;
                    ticketRqst.Password = password;

                    // Get a CRM ticket for the org the user specified
                    RetrieveCrmTicketResponse ticketResponse = (RetrieveCrmTicketResponse)discoveryService.Execute(ticketRqst);

                    // Build the CrmAuthenticationToken with the requested authentication type
                    CrmAuthenticationToken token = new CrmAuthenticationToken();
                    // This value also chose the discovery endpoint above.
                    token.AuthenticationType = authenticationType;
                    token.OrganizationName = organizationName;
                    token.CrmTicket = ticketResponse.CrmTicket;

                    crmService = new CrmService();
                    crmService.CrmAuthenticationTokenValue = token;

                    // Store the org service url
                    crmService.Url = org.CrmServiceUrl;
                    // The network credentials are sent along with the ticket on every call.
                    crmService.Credentials = new NetworkCredential(userName, password, userDomain);
                    return crmService;
                }
            }

            // If we get here, we didn't find the org requested.

            return crmService;  // will return NULL if we get here

        }

        /// <summary>
        /// This serviceHost can be retrieved from the admin screen, see settings tab
        /// in the Microsoft CRM admin screen.
        /// </summary>        
        /// <param name="organizationName">name of the organization to connect to</param>
        /// <param name="serverHost">Format =  http://servername:portnumber/ </param>
        /// <param name="userDomain">user domain</param>
        /// <param name="userName">username</param>
        /// <param name="password">password</param>
        /// <param name="authenticationType">CRM authentication type, 0 for Active Directory</param>
        /// <returns>MetadataService</returns>
        public static MetadataService OpenMetadataConnection(string organizationName, string serverHost, string userDomain, string userName,
                                                            string password, int authenticationType)
        {
            // This function will lookup the CRM metadata service url for the provided org.
            MetadataService metadataService = null;

            // Trim any '/' from the url
            serverHost = serverHost.TrimEnd(new char[] { '/' });

            CrmDiscoveryService discoveryService = new CrmDiscoveryService();

            if (authenticationType != 0) // not AD
            {
                discoveryService.Url = serverHost + "/mscrmservices/2007/crmdiscoveryservice.asmx";
            }
            else // AD
            {
                discoveryService.Url = serverHost + "/mscrmservices/2007/ad/crmdiscoveryservice.asmx";
            }
            discoveryService.Credentials = new NetworkCredential(userName, password, userDomain);
            RetrieveOrganizationsRequest orgRqst = new RetrieveOrganizationsRequest();
            orgRqst.UserId = userDomain + @"\" + userName;
            orgRqst.Password = password;

            // Authenticate the user, note this does not require an authentication ticket in the SOAP header
            RetrieveOrganizationsResponse orgResponse = (RetrieveOrganizationsResponse)discoveryService.Execute(orgRqst);

            // Same lookup as OpenCRMConnection. Only the URL taken from the match differs.
            foreach (OrganizationDetail org in orgResponse.OrganizationDetails)
            {
                // i this the org we are looking for?
                if (org.OrganizationName.ToLower() == organizationName.ToLower())
                {
                    RetrieveCrmTicketRequest ticketRqst = new RetrieveCrmTicketRequest();
                    ticketRqst.OrganizationName = organizationName;
                    ticketRqst.UserId = userName;
                    ticketRqst.Password = password;

                    // Get a CRM ticket for the org the user specified
                    RetrieveCrmTicketResponse ticketResponse = (RetrieveCrmTicketResponse)discoveryService.Execute(ticketRqst);

                    // Build the CrmAuthenticationToken with the requested authentication type
                    CrmAuthenticationToken token = new CrmAuthenticationToken();
                    token.AuthenticationType = authenticationType;
                    token.OrganizationName = organizationName;
                    token.CrmTicket = ticketResponse.CrmTicket;

                    metadataService = new MetadataService();
                    metadataService.CrmAuthenticationTokenValue = token;

                    // Store the org metadata service url
                    metadataService.Url = org.CrmMetadataServiceUrl;
                    metadataService.Credentials = new NetworkCredential(userName, password, userDomain);

                    return metadataService;
                }
            }

            // If we get here, we didn't find the org requested.

            return metadataService;  // will return NULL if we get here
        }

        #endregion

    }
}
