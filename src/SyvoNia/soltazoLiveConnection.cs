/*
 * Opens CRM web service connections through the discovery service. GetTicket requests the policy,
 * gets a Windows Live ID ticket from Ticket.GetWlidTicket, then exchanges that ticket for a CRM
 * ticket for the named organization. OpenCRMConnection and OpenMetadataConnection each call
 * GetTicket, build a CrmAuthenticationToken from the response and point their service at the URL
 * in the organization detail. A failed step returns null, and GetTicket also shows a message box
 * for the policy and Live ID failures.
 */
using System.Windows.Forms;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.SdkTypeProxy.Metadata;
using CrmSdk.CrmDiscoverService;
using Microsoft.Crm.Sdk;

namespace SyvoNia {
    public class soltazoLiveConnection {
        private static string discovery = StringDecoder.Decode("6636b170520166753e016b045e50036d52596159631b55365b525e");
        /// <summary>
        /// Passed through Decode like the other literals, so GetWlidTicket receives the decoded
        /// text rather than the literal shown.
        /// </summary>
        private static string applicationId = StringDecoder.Decode("YOUR_APPLICATION_ID");
        /// <summary>
        /// Returns null when GetTicket fails, so callers must check the result before use.
        /// </summary>
        public static CrmService OpenCRMConnection(string username, string password, string orgName) {
            CrmService s = null;
            RetrieveCrmTicketResponse ticketResponse = GetTicket(username, password, orgName);
            if (ticketResponse != null) {
                s = new CrmService();
                CrmAuthenticationToken token = new CrmAuthenticationToken();
                token.AuthenticationType = 1;
                token.CrmTicket = ticketResponse.CrmTicket;
                // The organization name comes from the ticket response, not from the orgName
                // argument.
                token.OrganizationName = ticketResponse.OrganizationDetail.OrganizationName;
                s.Url = ticketResponse.OrganizationDetail.CrmServiceUrl;
                s.CrmAuthenticationTokenValue = token;
            }
            return s;
        }
        /// <summary>
        /// Each call creates a new discovery service and makes separate requests, so opening both
        /// connection types authenticates twice.
        /// </summary>
        private static RetrieveCrmTicketResponse GetTicket(string username, string password, string orgName) {
            CrmDiscoveryService Dservice = new CrmDiscoveryService();
            Dservice.Url = StringDecoder.Decode("333372681e33187e0433182666432540092553072335685e003b06104836262401490d5d55232d2b2e241e5d590922422e49091250024915701d190c56336142330420023b725b4423033f4542573179155f5479385d090c416d4918360025422138370e2a72206f7e2f1a5120442c0e2902040c531e2f244505722f0b6b3a2c352b");
            // Obtain policy
            RetrievePolicyRequest pr = new RetrievePolicyRequest();
            RetrievePolicyResponse polr = (RetrievePolicyResponse)(Dservice.Execute(pr));
            if (polr == null) {
                MessageBox.Show(StringDecoder.Decode("1b25201301383c2a315d59212334580b1a3540001b091b733300282c"));
                return null;
            }
            string wlidPassportTicket = StringDecoder.Decode("");
            Ticket t = new Ticket();
            wlidPassportTicket = t.GetWlidTicket(username, password, applicationId, polr.Policy, discovery);
            // A ticket equal to the Decode value used as the initial value counts as failure.
            if (wlidPassportTicket == StringDecoder.Decode("")) {
                MessageBox.Show(StringDecoder.Decode("0e0d2e1d63320d591a111828203f1a0a0e181b4358305d0a5901390801412s351d2041"));
                return null;
            }
            RetrieveCrmTicketRequest tr = new RetrieveCrmTicketRequest();
            tr.OrganizationName = orgName;
            tr.PassportTicket = wlidPassportTicket;
            // This response is returned without a check; a null result makes the callers return
            // null.
            RetrieveCrmTicketResponse tres = (RetrieveCrmTicketResponse)(Dservice.Execute(tr));
            return tres;
        }
        /// <summary>
        /// Builds the same token as OpenCRMConnection but targets the metadata service URL from the
        /// organization detail.
        /// </summary>
        public static MetadataService OpenMetadataConnection(string username, string password, string orgName) {
            MetadataService s = null;
            RetrieveCrmTicketResponse ticketResponse = GetTicket(username, password, orgName);
            if (ticketResponse != null) {
                CrmAuthenticationToken token = new CrmAuthenticationToken();
                token.AuthenticationType = 1;
                token.CrmTicket = ticketResponse.CrmTicket;
                token.OrganizationName = ticketResponse.OrganizationDetail.OrganizationName;
                s = new MetadataService();
                s.Url = ticketResponse.OrganizationDetail.CrmMetadataServiceUrl;
                s.CrmAuthenticationTokenValue = token;
            }
            return s;
        }
        public soltazoLiveConnection() {
        }
    }
}
