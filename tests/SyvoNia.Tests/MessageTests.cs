/*
 * Drives the record and message functions of SoltazoCRMFunctions against a new organisation per
 * test and reads the results back through the same library. All lists every record of an entity,
 * Rows turns one DataTable column into sorted strings, and crm.Value reads one property as text.
 * The tests cover relationships, ownership, team membership, access rights and privileges,
 * rollups, email resolution, and the state changes of sales records and cases. They also cover the
 * null, false or exception results for ids that match no record.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Metadata;
using Microsoft.Crm.Sdk.Query;
using Microsoft.Crm.SdkTypeProxy;
using Xunit;

namespace SyvoNia.Tests
{
    public class MessageTests
    {
        private readonly Crm crm = new Crm();

        private DynamicEntity[] All(string entityName)
        {
            // Runs a RetrieveMultiple with all columns and no filter, casting each result to
            // DynamicEntity. An entity with no records gives an empty array.
            return SoltazoCRMFunctions.executeRetrieveMultipleQuery(SoltazoCRMFunctions.createQueryExpression(entityName, new AllColumns()), crm.Service)
                .BusinessEntityCollection.BusinessEntities.Cast<DynamicEntity>().ToArray();
        }

        private string[] Rows(DataTable table, string column)
        {
            // Sorting the values makes the assertions independent of the order in which rows come
            // back.
            return table.Rows.Cast<DataRow>().Select(r => r[column].ToString()).OrderBy(v => v).ToArray();
        }

        private void Associate(string relationship, Guid id1, string entity1, Guid id2, string entity2)
        {
            SoltazoCRMFunctions.associateRecords(relationship, id1.ToString(), entity1, id2.ToString(), entity2, crm.Service);
        }

        [Fact]
        public void Records_are_related_then_unrelated()
        {
            Guid contact = crm.Create("contact"), lead = crm.Create("lead");

            // The relationship and first entity are named with capitals, yet the intersect record
            // is read below as contactleads, so names are matched regardless of case.
            Associate("ContactLeads", contact, "Contact", lead, "lead");
            // Exactly one contactleads record must exist. Its key comes from contactleadsid, and
            // its leadid must read back as the lead's id.
            Assert.Equal(lead.ToString(), crm.Value("contactleads", ((KeyProperty)Assert.Single(All("contactleads")).Properties["contactleadsid"]).Value.Value, "leadid"));

            // Disassociating must remove that intersect record, leaving none at all.
            SoltazoCRMFunctions.disAssociateRecords("contactleads", contact.ToString(), "contact", lead.ToString(), "lead", crm.Service);
            Assert.Empty(All("contactleads"));
        }

        [Fact]
        public void A_task_gets_a_new_owner()
        {
            Guid task = crm.Create("task"), user = crm.Create("systemuser");
            SoltazoCRMFunctions.changeOwnerforaRecord(task.ToString(), user.ToString(), crm.Service);
            // The new owner reads back as the user's id.
            Assert.Equal(user.ToString(), crm.Value("task", task, "ownerid"));
            // Assigning a task id that matches no record throws rather than failing quietly.
            Assert.ThrowsAny<Exception>(() => SoltazoCRMFunctions.changeOwnerforaRecord(Guid.NewGuid().ToString(), user.ToString(), crm.Service));
        }

        [Fact]
        public void A_team_lists_its_members_and_none_gives_null()
        {
            // getMembersofTeam is handed the metadata service, and the fullname column it is read
            // by is declared on systemuser here first.
            crm.Entity("systemuser", ("fullname", AttributeType.String));
            Guid team = crm.Create("team"), empty = crm.Create("team");
            foreach (string name in new[] { "Ann", "Bob" })
            {
                Associate("teammembership", team, "team", crm.Create("systemuser", CRMProperties.CreateCrmStringProperty("fullname", name)), "systemuser");
            }
            // A user outside the team, so the member list must hold only the two associated users.
            crm.Create("systemuser", CRMProperties.CreateCrmStringProperty("fullname", "Eve"));

            Assert.Equal(new[] { "Ann", "Bob" }, Rows(SoltazoCRMFunctions.getMembersofTeam(team.ToString(), crm.Service, crm.Metadata), "fullname"));
            // A team with no members gives null, not an empty table.
            Assert.Null(SoltazoCRMFunctions.getMembersofTeam(empty.ToString(), crm.Service, crm.Metadata));
        }

        [Fact]
        public void Access_privileges_and_settings_of_a_user()
        {
            // privilege is a new id that exists only as the privilegeid of the role's
            // roleprivileges record below.
            Guid user = crm.Create("systemuser"), other = crm.Create("systemuser"), task = crm.Create("task"), role = crm.Create("role"), privilege = Guid.NewGuid();
            SoltazoCRMFunctions.changeOwnerforaRecord(task.ToString(), user.ToString(), crm.Service);
            Associate("systemuserroles", user, "systemuser", role, "role");
            // Links the user's role to that privilege with depth mask 8, which getUserPrevileges
            // must report as PrivilegeDepth.Global.
            crm.Create("roleprivileges", CRMProperties.CreateCrmLookupProperty("roleid", role, "role"),
                CRMProperties.CreateCrmLookupProperty("privilegeid", privilege, "privilege"), CRMProperties.CreateCrmNumberProperty("privilegedepthmask", "8"));
            // A roleprivileges record for a role the user does not hold. getUserPrevileges must
            // skip it, so the result stays a single entry.
            crm.Create("roleprivileges", CRMProperties.CreateCrmLookupProperty("roleid", Guid.NewGuid(), "role"),
                CRMProperties.CreateCrmLookupProperty("privilegeid", Guid.NewGuid(), "privilege"), CRMProperties.CreateCrmNumberProperty("privilegedepthmask", "1"));
            Guid settings = crm.Create("usersettings", CRMProperties.CreateCrmLookupProperty("systemuserid", user, "systemuser"));

            AccessRights owner = SoltazoCRMFunctions.retrievePermissionsOfUserorTeamonRecord(SecurityPrincipalType.User, user.ToString(), "task", task.ToString(), crm.Service).AccessRights;
            // HasFlag with the four rights combined is true only when read, write, delete and
            // assign are all granted to the owner.
            Assert.True(owner.HasFlag(AccessRights.ReadAccess | AccessRights.WriteAccess | AccessRights.DeleteAccess | AccessRights.AssignAccess));
            // A user who neither owns the task nor holds any role gets no rights at all.
            Assert.Equal(AccessRights.None, SoltazoCRMFunctions.retrievePermissionsOfUserorTeamonRecord(SecurityPrincipalType.User, other.ToString(), "task", task.ToString(), crm.Service).AccessRights);
            RolePrivilege granted = Assert.Single(SoltazoCRMFunctions.getUserPrevileges(user.ToString(), crm.Service));
            Assert.Equal(privilege, granted.PrivilegeId);
            Assert.Equal(PrivilegeDepth.Global, granted.Depth);
            // The settings returned must be the usersettings record whose systemuserid points at
            // the user, compared by its usersettingsid key.
            Assert.Equal(settings, ((KeyProperty)((DynamicEntity)SoltazoCRMFunctions.getUserSettingsforUser(user.ToString(), crm.Service)).Properties["usersettingsid"]).Value.Value);
        }

        [Fact]
        public void A_rollup_gives_the_records_that_point_at_the_target()
        {
            // Declares lastname and a Customer-typed parentcustomerid on contact, since the rollup
            // is given the metadata service and returns lastname as a column.
            crm.Entity("contact", ("lastname", AttributeType.String), ("parentcustomerid", AttributeType.Customer));
            Guid account = crm.Create("account");
            crm.Create("contact", CRMProperties.CreateCrmStringProperty("lastname", "Parker"), CRMProperties.CreateCrmCustomerProperty("parentcustomerid", account, "account"));
            crm.Create("contact", CRMProperties.CreateCrmStringProperty("lastname", "Smith"), CRMProperties.CreateCrmCustomerProperty("parentcustomerid", account, "account"));
            // A contact with no parent, which neither rollup may return.
            crm.Create("contact", CRMProperties.CreateCrmStringProperty("lastname", "Jones"));
            // A query keeping only contacts whose lastname equals one value, for the overload that
            // takes a query.
            QueryExpression smiths = SoltazoCRMFunctions.createQueryExpression("contact", new AllColumns(),
                SoltazoCRMFunctions.createFilterExpression(new[] { new ConditionExpression("lastname", ConditionOperator.Equal, "Smith") }));

            // Without a query, both contacts pointing at the account come back even though Contact
            // is capitalised. The query overload then keeps only the one of those two that
            // matches.
            Assert.Equal(new[] { "Parker", "Smith" }, Rows(SoltazoCRMFunctions.targetRollupDynamic(account.ToString(), "account", "Contact", crm.Service, crm.Metadata), "lastname"));
            Assert.Equal(new[] { "Smith" }, Rows(SoltazoCRMFunctions.targetRollupDynamic(account.ToString(), "account", "contact", smiths, crm.Service, crm.Metadata), "lastname"));
        }

        [Fact]
        public void An_email_address_resolves_to_the_records_of_the_asked_types()
        {
            Guid contact = crm.Create("contact", CRMProperties.CreateCrmStringProperty("emailaddress1", "ann@example.com"));
            crm.Create("lead", CRMProperties.CreateCrmStringProperty("emailaddress1", "ann@example.com"));
            crm.Create("contact", CRMProperties.CreateCrmStringProperty("emailaddress1", "bob@example.com"));

            // The list holds two addresses separated by a semicolon: one with no record, and one
            // that matches a contact and a lead in different case. With types 1 and 2 asked for,
            // only the contact comes back, so matching ignores case and the lead falls outside the
            // types asked.
            DynamicEntity found = Assert.Single(SoltazoCRMFunctions.ResolveEmailAddress("eve@example.com; Ann@example.com", new[] { 1, 2 }, crm.Service));
            Assert.Equal(contact, ((KeyProperty)found.Properties["contactid"]).Value.Value);
        }

        [Fact]
        public void Sales_records_are_locked_won_closed_canceled_and_renewed()
        {
            Guid invoice = crm.Create("invoice"), contract = crm.Create("contract", CRMProperties.CreateCrmStringProperty("title", "Support")), opportunity = crm.Create("opportunity"),
                won = crm.Create("quote"), closed = crm.Create("quote"), order = crm.Create("salesorder");
            // One fixed end time is used for every close, so stored values can be compared as text
            // below.
            DateTime end = new DateTime(2026, 6, 30, 12, 0, 0);

            Assert.True(SoltazoCRMFunctions.lockInvoicePrice(invoice.ToString(), crm.Service));
            // lockInvoicePrice reports success with true and gives false, not an exception, for an
            // id that matches no invoice.
            Assert.False(SoltazoCRMFunctions.lockInvoicePrice(Guid.NewGuid().ToString(), crm.Service));
            DynamicEntity renewed;
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // dates in a format other than ISO's
            try
            {
                SoltazoCRMFunctions.cancelContract(contract.ToString(), end, crm.Service);
                // renewContract returns the new contract, which is checked below for a link back
                // to the original and a copied title.
                renewed = (DynamicEntity)SoltazoCRMFunctions.renewContract(contract.ToString(), false, crm.Service);
                // Guid.Empty fills the id argument, and revenue 5000m must read back as the text
                // 5000.
                Assert.True(SoltazoCRMFunctions.WinOpportunity(opportunity.ToString(), "Won it", "Signed", 5000m, Guid.Empty, end, crm.Service));
                Assert.True(SoltazoCRMFunctions.WinQuote(won.ToString(), "Q-1", "Quote won", "Accepted", end, crm.Service));
                Assert.True(SoltazoCRMFunctions.closeQuote(closed.ToString(), "Q-2", "Quote lost", "Too dear", end, QuoteCloseState.Canceled, crm.Service));
                SoltazoCRMFunctions.cancelOrder(order.ToString(), "O-1", "Order canceled", "No stock", end, crm.Service);
            }
            finally
            {
                // Restored even if a call throws, so the changed culture does not carry into later
                // code on this thread.
                CultureInfo.CurrentCulture = culture;
            }

            Assert.Equal("Yes", crm.Value("invoice", invoice, "ispricelocked"));
            Assert.Equal("Canceled", crm.Value("contract", contract, "statecode"));
            // Even under de-DE, dates read back as month/day/year, then !, then hours and minutes,
            // the same text form retrievePropertyValue gives any date.
            Assert.Equal("06/30/2026!12:00", crm.Value("contract", contract, "cancelon"));
            Assert.Equal(contract.ToString(), ((LookupProperty)renewed.Properties["originatingcontract"]).Value.Value.ToString());
            Assert.Equal("Support", ((StringProperty)renewed.Properties["title"]).Value);
            // A won quote reads Won, a quote closed with QuoteCloseState.Canceled reads Closed,
            // and the canceled order reads Canceled.
            Assert.Equal(new[] { "Won", "Won", "Closed", "Canceled" }, new[] { crm.Value("opportunity", opportunity, "statecode"), crm.Value("quote", won, "statecode"),
                crm.Value("quote", closed, "statecode"), crm.Value("salesorder", order, "statecode") });
            DynamicEntity close = Assert.Single(All("opportunityclose"));
            // Winning leaves one opportunityclose record holding the subject, description, revenue
            // and end time passed in, each taken as retrievePropertyValue's text at index 2.
            Assert.Equal(new[] { "Won it", "Signed", "5000", "06/30/2026!12:00" }, new[] { "subject", "description", "actualrevenue", "actualend" }.Select(p => CRMProperties.retrievePropertyValue(close.Properties[p])[2]));
            // WinQuote and closeQuote each create a quoteclose record, compared here sorted by
            // subject.
            Assert.Equal(new[] { "Quote lost", "Quote won" }, All("quoteclose").Select(q => ((StringProperty)q.Properties["subject"]).Value).OrderBy(s => s));
            Assert.Equal("No stock", ((StringProperty)Assert.Single(All("orderclose")).Properties["description"]).Value);
        }

        [Fact]
        public void Cases_are_resolved_closed_canceled_and_reactivated()
        {
            Guid resolved = crm.Create("incident"), closed = crm.Create("incident"), canceled = crm.Create("incident");

            // resolveCase, closeIncident and cancelCase each return true for an existing case.
            Assert.True(SoltazoCRMFunctions.resolveCase(resolved.ToString(), "Fixed", 30, "Replaced the part", crm.Service));
            Assert.True(SoltazoCRMFunctions.closeIncident(closed.ToString(), "Closed", 5, "Duplicate", IncidentResolutionState.Canceled, crm.Service));
            Assert.True(SoltazoCRMFunctions.cancelCase(canceled.ToString(), crm.Service));
            // For ids that match no record, resolveCase, cancelCase and setRecordStateinCRM return
            // false instead of throwing.
            Assert.False(SoltazoCRMFunctions.resolveCase(Guid.NewGuid().ToString(), "Fixed", 30, "", crm.Service));
            Assert.False(SoltazoCRMFunctions.cancelCase(Guid.NewGuid().ToString(), crm.Service));
            Assert.False(SoltazoCRMFunctions.setRecordStateinCRM("incident", Guid.NewGuid(), "1", crm.Service));
            // The case closed through closeIncident reads Resolved just like the resolved one,
            // while cancelCase gives Canceled.
            Assert.Equal(new[] { "Resolved", "Resolved", "Canceled" }, new[] { resolved, closed, canceled }.Select(id => crm.Value("incident", id, "statecode")));
            // resolveCase and closeIncident each write one incidentresolution record, and
            // cancelCase writes none.
            Assert.Equal(new[] { "Closed", "Fixed" }, All("incidentresolution").Select(r => ((StringProperty)r.Properties["subject"]).Value).OrderBy(s => s));

            // The appointment gets its own activityid key and is tied to the resolved case through
            // regardingobjectid.
            Guid appointment = crm.Create("serviceappointment", CRMProperties.CreateCrmKeyProperty("activityid", Guid.NewGuid()),
                CRMProperties.CreateCrmLookupProperty("regardingobjectid", resolved, "incident"));
            // The entity name is given in mixed case and the state as the name Completed, and the
            // call still returns true.
            Assert.True(SoltazoCRMFunctions.setRecordStateinCRM("ServiceAppointment", appointment, "Completed", crm.Service));
            SoltazoCRMFunctions.reactivateCase(resolved.ToString(), crm.Service);

            // After the case is reactivated, both the appointment set to Completed and the case
            // itself read state 0.
            Assert.Equal("0", crm.Value("serviceappointment", appointment, "statecode"));
            Assert.Equal("0", crm.Value("incident", resolved, "statecode"));
        }
    }
}
