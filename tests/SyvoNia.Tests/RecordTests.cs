/*
 * Exercises the record helpers in CRMProperties and SoltazoCRMFunctions against a Crm object and
 * its Service, covering create, update, delete, single and multiple retrieval, DataTable
 * conversion and query building. Each fact builds records through crm.Create or a helper and then
 * reads them back through crm.Value, crm.Get or the helpers themselves. Values are compared as the
 * strings the helpers produce, so the assertions also record the text formats used for booleans,
 * date-times, lookups and activity parties.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Threading;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Metadata;
using Microsoft.Crm.Sdk.Query;
using Xunit;

namespace SyvoNia.Tests
{
    public class RecordTests
    {
        /// <summary>
        /// xUnit creates a new test class instance for each fact, so every test gets its own Crm
        /// object and does not see records made by the others.
        /// </summary>
        private readonly Crm crm = new Crm();

        [Fact]
        public void A_created_record_holds_the_properties_sent()
        {
            Guid account = Guid.NewGuid(), contact = Guid.NewGuid();
            // Sends one property of each helper type, so the assertions below can show how each
            // type comes back as a string through crm.Value.
            Guid id = crm.Create("opportunity",
                CRMProperties.CreateCrmStringProperty("name", "Big deal"),
                CRMProperties.CreateCrmNumberProperty("closeprobability", "70"),
                CRMProperties.CreateCrmMoneyProperty("estimatedvalue", "1000.5"),
                CRMProperties.CreateCrmLookupProperty("campaignid", account, "campaign"),
                CRMProperties.CreateCrmCustomerProperty("customerid", account, "account"),
                CRMProperties.CreateCrmPicklistProperty("opportunityratingcode", 2),
                CRMProperties.CreateCrmBooleanProperty("isrevenuesystemcalculated", false),
                CRMProperties.CreateCrmDateTimeProperty("estimatedclosedate", "2026-05-04T09:15:00"),
                CRMProperties.CreateCrmActivityPartyTypeProperty("to", new[] { contact }, new[] { "contact" }));
            // The second create path takes an ArrayList of properties plus the service, and its
            // record is checked by name at the end of the test.
            Guid other = SoltazoCRMFunctions.CreateRecordinCRM("opportunity", new ArrayList { CRMProperties.CreateCrmStringProperty("name", "Small deal") }, crm.Service);

            Assert.NotEqual(Guid.Empty, id);
            Assert.Equal("Big deal", crm.Value("opportunity", id, "name"));
            Assert.Equal("70", crm.Value("opportunity", id, "closeprobability"));
            Assert.Equal("1000.5", crm.Value("opportunity", id, "estimatedvalue"));
            // A lookup reads back as the bare Guid string, and the entity name passed with it is
            // not part of the value.
            Assert.Equal(account.ToString(), crm.Value("opportunity", id, "campaignid"));
            Assert.Equal(account.ToString(), crm.Value("opportunity", id, "customerid"));
            Assert.Equal("2", crm.Value("opportunity", id, "opportunityratingcode"));
            // A false boolean reads back as "No"; the DataTable test shows true as "Yes".
            Assert.Equal("No", crm.Value("opportunity", id, "isrevenuesystemcalculated"));
            // The ISO input comes back as month/day/year, then "!", then hours:minutes, with the
            // seconds dropped.
            Assert.Equal("05/04/2026!09:15", crm.Value("opportunity", id, "estimatedclosedate"));
            // One activity party of type contact reads back as its Guid followed by "##".
            Assert.Equal(contact + "##", crm.Value("opportunity", id, "to"));
            // The primary key attribute can be read even though it was never sent.
            Assert.Equal(id.ToString(), crm.Value("opportunity", id, "opportunityid"));
            Assert.Equal("Small deal", crm.Value("opportunity", other, "name"));
        }

        [Fact]
        public void An_update_changes_the_record()
        {
            Guid id = crm.Create("account", CRMProperties.CreateCrmStringProperty("name", "Contoso"), CRMProperties.CreateCrmStringProperty("city", "Oslo"));

            // The entity name is given capitalised here and the call still succeeds; the key
            // property names the record to change.
            Assert.True(CRMProperties.updateRecord("Account", new ArrayList { CRMProperties.CreateCrmKeyProperty("accountid", id), CRMProperties.CreateCrmStringProperty("name", "Contoso Ltd") }, crm.Service));
            Assert.True(SoltazoCRMFunctions.UpdateRecordinCRM("account", new ArrayList { CRMProperties.CreateCrmKeyProperty("accountid", id), CRMProperties.CreateCrmNumberProperty("numberofemployees", "12") }, crm.Service));

            Assert.Equal("Contoso Ltd", crm.Value("account", id, "name"));
            Assert.Equal("12", crm.Value("account", id, "numberofemployees"));
            // City is in neither update, so it keeps its value and updates touch only the
            // properties sent.
            Assert.Equal("Oslo", crm.Value("account", id, "city"));
            // With an empty property list and a null service, updateRecord returns false rather
            // than throwing.
            Assert.False(CRMProperties.updateRecord("account", new ArrayList(), null));
        }

        [Fact]
        public void A_deleted_record_is_gone_and_an_unknown_one_throws()
        {
            // Records with no properties are enough here, because only their ids are used.
            Guid first = crm.Create("account"), second = crm.Create("account");

            // deleteRecord takes the id as a string, while deleteRecordFromCRM takes a Guid.
            SoltazoCRMFunctions.deleteRecord("account", first.ToString(), crm.Service);
            SoltazoCRMFunctions.deleteRecordFromCRM("account", second, crm.Service);

            Assert.Null(crm.Get("account", first));
            Assert.Null(crm.Get("account", second));
            // A second delete of an id that is already gone throws, through either helper.
            Assert.ThrowsAny<Exception>(() => SoltazoCRMFunctions.deleteRecord("account", first.ToString(), crm.Service));
            Assert.ThrowsAny<Exception>(() => SoltazoCRMFunctions.deleteRecordFromCRM("account", second, crm.Service));
        }

        [Fact]
        public void A_record_is_retrieved_with_the_columns_asked_and_null_when_unknown()
        {
            Guid id = crm.Create("account", CRMProperties.CreateCrmStringProperty("name", "Contoso"), CRMProperties.CreateCrmStringProperty("city", "Oslo"));

            // retrieveRecord returns object, so the result is cast, and the capitalised entity
            // name still resolves.
            DynamicEntity some = (DynamicEntity)SoltazoCRMFunctions.retrieveRecord("Account", id.ToString(), SoltazoCRMFunctions.createColumnSet(new[] { "city" }), crm.Service);
            DynamicEntity all = SoltazoCRMFunctions.retrieveDynamicRecord("account", id.ToString(), new AllColumns(), crm.Service);

            // Asking for only "city" returns that column plus the key attribute.
            Assert.Equal(new[] { "accountid", "city" }, some.Properties.Select(p => p.Name).OrderBy(n => n));
            // AllColumns also returns createdon, which is set when the record is made even though
            // it was not sent.
            Assert.Equal(new[] { "accountid", "city", "createdon", "name" }, all.Properties.Select(p => p.Name).OrderBy(n => n));
            // An unknown id gives null, and so does an existing id under the wrong entity name on
            // the next line.
            Assert.Null(SoltazoCRMFunctions.retrieveRecord("account", Guid.NewGuid().ToString(), new AllColumns(), crm.Service));
            Assert.Null(SoltazoCRMFunctions.retrieveDynamicRecord("contact", id.ToString(), new AllColumns(), crm.Service));
        }

        [Fact]
        public void A_record_id_is_found_by_an_attribute_value_and_empty_when_none_matches()
        {
            crm.Create("account", CRMProperties.CreateCrmStringProperty("name", "Fabrikam"));
            Guid id = crm.Create("account", CRMProperties.CreateCrmStringProperty("name", "Contoso"));
            // Unlike the static helpers, the attribute lookup is an instance method.
            SoltazoCRMFunctions functions = new SoltazoCRMFunctions();

            // The attribute name and value both differ in case from what was stored, yet the
            // Contoso id is still found.
            Assert.Equal(id, functions.retrieveEntityGuidusingAttributeValue("account", "Name", "contoso", crm.Service));
            Assert.Equal(Guid.Empty, functions.retrieveEntityGuidusingAttributeValue("account", "name", "Litware", crm.Service));
        }

        [Fact]
        public void Records_are_queried_into_a_DataTable_whose_columns_come_from_the_metadata()
        {
            // Declares the contact attributes and their types, and retrieveRecords builds its
            // DataTable columns from this metadata.
            crm.Entity("contact", ("lastname", AttributeType.String), ("parentcustomerid", AttributeType.Customer), ("managerid", AttributeType.Lookup), ("donotemail", AttributeType.Boolean));
            Guid account = Guid.NewGuid();
            crm.Create("contact", CRMProperties.CreateCrmStringProperty("lastname", "Parker"), CRMProperties.CreateCrmCustomerProperty("parentcustomerid", account, "account"));
            // The 20 ms pauses keep the creation times apart, so the newest-first order checked
            // below is fixed.
            Thread.Sleep(20);
            crm.Create("contact", CRMProperties.CreateCrmStringProperty("lastname", "Smith"), CRMProperties.CreateCrmLookupProperty("managerid", account, "contact"));
            Thread.Sleep(20);
            crm.Create("contact", CRMProperties.CreateCrmStringProperty("lastname", "Jones"), CRMProperties.CreateCrmBooleanProperty("donotemail", true));

            DataTable all = SoltazoCRMFunctions.retrieveRecords("contact", crm.Service, crm.Metadata, null, 10);
            // A count of 2 keeps only the two newest rows, Jones and Smith.
            DataTable newest = SoltazoCRMFunctions.retrieveRecords("contact", crm.Service, crm.Metadata, null, 2);
            DataTable parker = SoltazoCRMFunctions.retrieveRecords("contact", crm.Service, crm.Metadata,
                SoltazoCRMFunctions.createFilterExpression(new[] { new ConditionExpression("lastname", ConditionOperator.Equal, "Parker") }), 10);
            // Only managerid is requested, so lastname exists as a column (from metadata) but
            // holds DBNull.
            DataTable smith = new SoltazoCRMFunctions().RetrieveRecordsbyAttributeValue("contact", "lastname", "Smith", SoltazoCRMFunctions.createColumnSet(new[] { "managerid" }), crm.Service, crm.Metadata);

            Assert.Equal(new[] { "Jones", "Smith", "Parker" }, all.Rows.Cast<DataRow>().Select(r => r["lastname"]));
            Assert.Equal(new[] { "Jones", "Smith" }, newest.Rows.Cast<DataRow>().Select(r => r["lastname"]));
            Assert.Equal("Yes", all.Rows[0]["donotemail"]);
            // A customer or lookup attribute fills two columns: the Guid string under its own name
            // and the entity name under name + "_type".
            Assert.Equal(account.ToString(), Assert.Single(parker.Rows.Cast<DataRow>())["parentcustomerid"]);
            Assert.Equal("account", parker.Rows[0]["parentcustomerid_type"]);
            Assert.Equal("contact", Assert.Single(smith.Rows.Cast<DataRow>())["managerid_type"]);
            Assert.Equal(DBNull.Value, smith.Rows[0]["lastname"]);
            // No lead records or lead metadata exist in this test, and the result is null rather
            // than an empty table.
            Assert.Null(SoltazoCRMFunctions.retrieveRecords("lead", crm.Service, crm.Metadata, null, 10));
        }

        [Fact]
        public void Every_page_of_more_than_5000_records_comes_back()
        {
            crm.Entity("lead", ("subject", AttributeType.String));
            // 5003 records are more than 5000, so the retrieval must cover more than one page.
            for (int i = 0; i < 5003; i++) crm.Create("lead", CRMProperties.CreateCrmStringProperty("subject", i.ToString()));

            // A count of -1 asks for every row, and the Distinct count below checks that no page
            // is lost or repeated.
            DataTable leads = SoltazoCRMFunctions.retrieveRecords("lead", crm.Service, crm.Metadata, null, -1);

            Assert.Equal(5003, leads.Rows.Cast<DataRow>().Select(r => r["subject"]).Distinct().Count());
        }

        [Fact]
        public void The_query_helpers_give_the_matching_records()
        {
            crm.Create("account", CRMProperties.CreateCrmStringProperty("name", "Contoso"), CRMProperties.CreateCrmStringProperty("city", "Oslo"));
            Guid fabrikam = crm.Create("account", CRMProperties.CreateCrmStringProperty("name", "Fabrikam"), CRMProperties.CreateCrmStringProperty("city", "Oslo"));
            crm.Create("account", CRMProperties.CreateCrmStringProperty("name", "Litware"), CRMProperties.CreateCrmStringProperty("city", "Bergen"));
            crm.Create("contact", CRMProperties.CreateCrmLookupProperty("parentcustomerid", fabrikam, "account"));
            ColumnSet names = SoltazoCRMFunctions.createColumnSet(new[] { "name" });
            // The condition value "oslo" matches accounts stored with city "Oslo", namely Contoso
            // and Fabrikam.
            ConditionExpression oslo = SoltazoCRMFunctions.createConditionExpression("city", ConditionOperator.Equal, new object[] { "oslo" });
            ConditionExpression named = SoltazoCRMFunctions.createConditionExpression("name", ConditionOperator.Equal, new object[] { "Litware" });
            // The run helper executes the query, takes each "name" and sorts the names, so the
            // checks that use it do not depend on result order.
            Func<QueryExpression, string[]> run = query => SoltazoCRMFunctions.executeRetrieveMultipleQuery(query, crm.Service).BusinessEntityCollection.BusinessEntities
                .Select(e => ((StringProperty)((DynamicEntity)e).Properties["name"]).Value).OrderBy(n => n).ToArray();

            Assert.Equal(new[] { "Contoso", "Fabrikam" }, run(SoltazoCRMFunctions.createQueryExpression("account", names, SoltazoCRMFunctions.createFilterExpression(new[] { oslo }))));
            // The AND of city Oslo and name Litware matches nothing, because Litware's city is
            // Bergen.
            Assert.Empty(run(SoltazoCRMFunctions.createQueryExpression("account", names, SoltazoCRMFunctions.createFilterExpression(new[] { oslo, named }, LogicalOperator.And))));
            Assert.Equal(new[] { "Contoso", "Fabrikam", "Litware" }, run(SoltazoCRMFunctions.createQueryExpression("account", names, SoltazoCRMFunctions.createFilterExpression(new[] { oslo, named }, LogicalOperator.Or))));
            // Joins account.accountid to contact.parentcustomerid with the default join, so only
            // Fabrikam, the one account with a contact, comes back.
            Assert.Equal(new[] { "Fabrikam" }, run(SoltazoCRMFunctions.createQueryExpression("account", names, null, true, "name", OrderType.Ascending, "accountid", "contact", "parentcustomerid")));
            // The same join with LeftOuter keeps all three accounts.
            Assert.Equal(3, run(SoltazoCRMFunctions.createQueryExpression("account", names, null, true, "name", OrderType.Ascending, "accountid", "contact", "parentcustomerid", JoinOperator.LeftOuter)).Length);
            QueryExpression linked = SoltazoCRMFunctions.createQueryExpression("account", names, true);
            // Builds the same join by hand; note that createLinkEntity takes the from-attribute
            // and from-entity first, then the to-attribute and to-entity.
            linked.LinkEntities.Add(SoltazoCRMFunctions.createLinkEntity("accountid", "account", "parentcustomerid", "contact"));
            Assert.Equal(new[] { "Fabrikam" }, run(linked));
            // This query bypasses run, so the descending order by name is checked as the query
            // returned it.
            QueryExpression ordered = SoltazoCRMFunctions.createQueryExpression("account", names, false, "name", OrderType.Descending);
            Assert.Equal(new[] { "Litware", "Fabrikam", "Contoso" }, SoltazoCRMFunctions.executeRetrieveMultipleQuery(ordered, crm.Service).BusinessEntityCollection.BusinessEntities
                .Select(e => ((StringProperty)((DynamicEntity)e).Properties["name"]).Value));
            Assert.Equal(3, run(SoltazoCRMFunctions.createQueryExpression("account", names)).Length);
            // QueryByAttribute pairs the attribute and value arrays by position, so both the Oslo
            // city and the Fabrikam name must match, and only city is requested as a column.
            DynamicEntity byAttribute = (DynamicEntity)Assert.Single(crm.Service.RetrieveMultiple(
                SoltazoCRMFunctions.createQueryByAttribute("account", new[] { "city", "name" }, new[] { "Oslo", "Fabrikam" }, new[] { "city" })).BusinessEntities);
            Assert.Equal(new[] { "accountid", "city" }, byAttribute.Properties.Select(p => p.Name).OrderBy(n => n));
        }
    }
}
