/*
 * Checks each way of opening connections to the organisation and what each one must return: Active
 * Directory, the discovery service by organisation name, and CRM Online sign-in. Each must give a
 * CrmService and a MetadataService that point at the organisation's 2007 endpoints and carry the
 * expected authentication type. xUnit makes a new instance for each test, so the crm field gives
 * each test its own organisation. AssertConnected is the shared proof that a pair of services
 * works: it creates and reads back an account through the data service and lists entities through
 * the metadata service.
 */
using System;
using System.Net;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.SdkTypeProxy.Metadata;
using Xunit;

namespace SyvoNia.Tests
{
    public class ConnectionTests
    {
        private readonly Crm crm = new Crm();
        /// <summary>
        /// Expected URLs for the discovery and Online paths. Both are built from Crm.Server, so the
        /// discovery test can pass the server with a trailing slash and still expect exactly these
        /// strings.
        /// </summary>
        private const string CrmUrl = Crm.Server + "/mscrmservices/2007/crmservice.asmx", MetadataUrl = Crm.Server + "/mscrmservices/2007/metadataservice.asmx";

        // The services reach the organisation: a record created through one is read through the other's, and its entities are listed.
        private void AssertConnected(CrmService service, MetadataService metadata, int authenticationType)
        {
            // Case is ignored because the discovery test opens the organisation by its upper-cased
            // name.
            Assert.Equal(crm.Name, service.CrmAuthenticationTokenValue.OrganizationName, ignoreCase: true);
            // Only the metadata service's type is checked: 0 in the Active Directory test, 2
            // through discovery, 1 for Online.
            Assert.Equal(authenticationType, metadata.CrmAuthenticationTokenValue.AuthenticationType);
            Assert.NotNull(crm.Get("account", CRMProperties.CreateDynamicEntity("account", new System.Collections.ArrayList(), service)));
            // The account metadata is added after the record is created, so the create above does
            // not depend on it. The listing must then start with account.
            crm.Entity("account");
            Assert.Equal("account", SoltazoMetadataFunctions.RetrieveEntities(metadata).Rows[0]["name"]);
        }

        [Fact]
        public void Active_Directory_connections_reach_the_named_organisation()
        {
            AssertConnected(crm.Service, crm.Metadata, 0);
            // The domain handed to Crm's Active Directory connection must end up on the service's
            // NetworkCredential.
            Assert.Equal("domain", ((NetworkCredential)crm.Service.Credentials).Domain);
        }

        [Fact]
        public void The_discovery_service_gives_the_organisation_s_services_and_null_for_an_unknown_one()
        {
            CrmService service = SoltazoConnection.OpenCRMConnection(crm.Name.ToUpper(), Crm.Server, "domain", "user", "password", 0);
            // The server is given here with a trailing slash, and the metadata URL must still
            // equal MetadataUrl without a doubled slash.
            MetadataService metadata = SoltazoConnection.OpenMetadataConnection(crm.Name, Crm.Server + "/", "domain", "user", "password", 2);

            Assert.Equal(new[] { CrmUrl, MetadataUrl }, new[] { service.Url, metadata.Url });
            Assert.False(string.IsNullOrEmpty(service.CrmAuthenticationTokenValue.CrmTicket));
            Assert.Equal("user", ((NetworkCredential)metadata.Credentials).UserName);
            AssertConnected(service, metadata, 2);
            // An organisation the discovery service does not know gives null rather than an
            // exception, for both service kinds.
            Assert.Null(SoltazoConnection.OpenCRMConnection("nosuchorg", Crm.Server, "domain", "user", "password", 2));
            Assert.Null(SoltazoConnection.OpenMetadataConnection("nosuchorg", Crm.Server, "domain", "user", "password", 0));
        }

        [Fact]
        public void CRM_Online_connections_use_the_ticket_and_urls_of_the_organisation()
        {
            CrmService service = soltazoLiveConnection.OpenCRMConnection("user@example.com", "password", crm.Name);
            MetadataService metadata = soltazoLiveConnection.OpenMetadataConnection("user@example.com", "password", crm.Name);

            Assert.Equal(new[] { CrmUrl, MetadataUrl }, new[] { service.Url, metadata.Url });
            Assert.False(string.IsNullOrEmpty(metadata.CrmAuthenticationTokenValue.CrmTicket));
            AssertConnected(service, metadata, 1);
        }

        [Fact]
        public void WhoAmI_answers_the_organisation_s_user_business_unit_and_organisation()
        {
            WhoAmIResponse me = SoltazoCRMFunctions.executeWhoAmIRequest(crm.Service);
            Assert.Equal(new[] { crm.Organization.UserId, crm.Organization.BusinessUnitId, crm.Organization.OrganizationId }, new[] { me.UserId, me.BusinessUnitId, me.OrganizationId });
        }
    }
}
