/*
 * Checks the metadata reading and writing functions of SoltazoMetadataFunctions. The first test
 * builds an account's metadata by hand through Crm.Entity and Crm.Attribute. It then checks what
 * the entity listing, attribute table, option lists and lookup targets derive from that metadata.
 * The second test creates an entity and an attribute through the library, checks that both are
 * listed, and then queries a record into columns taken from that metadata.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Metadata;
using Xunit;

namespace SyvoNia.Tests
{
    public class MetadataTests
    {
        private readonly Crm crm = new Crm();

        private static Option[] Options(params string[] labels)
        {
            // Option values run from 1 in label order, so the first label gets 1 and the second 2.
            return labels.Select((label, i) => new Option { Label = Crm.Label(label), Value = new CrmNumber(i + 1) }).ToArray();
        }

        private static string[] Column(DataTable table, string column)
        {
            return table.Rows.Cast<DataRow>().Select(r => r[column].ToString()).ToArray();
        }

        [Fact]
        public void Entity_metadata_is_read_into_tables_and_option_lists()
        {
            EntityMetadata account = crm.Entity("account", ("name", AttributeType.String), ("hidden", AttributeType.String));
            // Entity puts accountid and createdon at 0 and 1, then name at 2 and hidden at 3.
            // Making hidden unreadable must drop it from the attribute table.
            account.Attributes[3].ValidForRead = new CrmBoolean(false);
            account.Attributes = account.Attributes.Concat(new AttributeMetadata[]
            {
                Crm.Attribute(new PicklistAttributeMetadata { Options = Options("Hot", "Cold") }, "ratingcode", AttributeType.Picklist),
                Crm.Attribute(new StatusAttributeMetadata { Options = Options("Active", "Inactive") }, "statuscode", AttributeType.Status),
                Crm.Attribute(new StateAttributeMetadata { Options = Options("Open") }, "statecode", AttributeType.State),
                Crm.Attribute(new LookupAttributeMetadata { Targets = new ArrayList { "contact", "account" } }, "primarycontactid", AttributeType.Lookup)
            }).ToArray();
            // A second entity marked not importable, which RetrieveEntities must leave out, so
            // only account is listed.
            crm.Entity("plugintype").IsImportable = new CrmBoolean(false);
            // getPickListOptions and getLookupType are called on an instance, while the other
            // functions here are static.
            SoltazoMetadataFunctions functions = new SoltazoMetadataFunctions();

            DataTable entities = SoltazoMetadataFunctions.RetrieveEntities(crm.Metadata);
            DataTable attributes = SoltazoMetadataFunctions.RetrieveEntityAttributes("account", crm.Metadata);

            Assert.Equal(new[] { "account" }, Column(entities, "name"));
            Assert.Equal(new[] { "False" }, Column(entities, "is_primary"));
            // Rows come out sorted by logical name, not in the order the attributes were added,
            // where ratingcode, statuscode and statecode came before primarycontactid.
            Assert.Equal(new[] { "accountid", "createdon", "name", "primarycontactid", "ratingcode", "statecode", "statuscode" }, Column(attributes, "logical_name"));
            // The type column holds the AttributeType name for each attribute, in that same sorted
            // order.
            Assert.Equal(new[] { "PrimaryKey", "DateTime", "String", "Lookup", "Picklist", "State", "Status" }, Column(attributes, "type"));
            // RatingCode and Account are given in mixed case and still match, and the labels come
            // from the labelUSenglish column.
            Assert.Equal(new[] { "Hot", "Cold" }, Column(functions.getPickListOptions("RatingCode", "Account", crm.Metadata), "labelUSenglish"));
            Assert.Equal(new[] { "1", "2" }, Column(SoltazoMetadataFunctions.getStatusOptions("statuscode", "account", crm.Metadata), "value"));
            Assert.Equal(new[] { "Open" }, Column(SoltazoMetadataFunctions.getStateCodeOptions("statecode", "account", crm.Metadata), "labelUSenglish"));
            // The targets were set as contact then account but must come back as account then
            // contact, and ArrayList equality checks order.
            Assert.Equal(new ArrayList { "account", "contact" }, functions.getLookupType("account", "primarycontactid", crm.Metadata));
        }

        [Fact]
        public void A_created_entity_and_attribute_are_listed_and_its_records_query_into_those_columns()
        {
            StringAttributeMetadata primary = new StringAttributeMetadata { SchemaName = "new_Name", DisplayName = SoltazoMetadataFunctions.CreateSingleLabel("Name", 1033) };

            // The entity is created under the schema name new_Bank and the attribute is added to
            // new_bank, so the logical name is the lower-cased schema name. In the same way,
            // new_Name and new_Swift are listed below as new_name and new_swift.
            Guid entityId = SoltazoMetadataFunctions.createEntity("Bank", 1033, "Banks", "new_Bank", "A bank", OwnershipTypes.UserOwned, primary, false, true, crm.Metadata, crm.Service);
            Guid attributeId = SoltazoMetadataFunctions.createAttribute("new_bank", "Swift", 1033, "new_Swift", AttributeType.String, "", AttributeRequiredLevel.None, crm.Metadata);

            DataTable entities = SoltazoMetadataFunctions.RetrieveEntities(crm.Metadata);
            // The created entity must be the only entity listed. Its row holds the display name,
            // schema name, True for is_primary and the id createEntity returned, all as strings.
            Assert.Equal(new[] { "Bank", "new_Bank", "True", entityId.ToString() }, Assert.Single(entities.Rows.Cast<DataRow>()).ItemArray);
            DataTable attributes = SoltazoMetadataFunctions.RetrieveEntityAttributes("new_bank", crm.Metadata);
            Assert.Equal(new[] { "createdon", "new_bankid", "new_name", "new_swift" }, Column(attributes, "logical_name").OrderBy(n => n));
            // The metadataid column holds the id createAttribute returned, as a string.
            Assert.Equal(attributeId.ToString(), attributes.Select("logical_name = 'new_swift'")[0]["metadataid"]);

            crm.Create("new_bank", CRMProperties.CreateCrmStringProperty("new_name", "Nordea"), CRMProperties.CreateCrmStringProperty("new_swift", "NDEA"));
            // Called with no query and -1. The table gets one column per attribute, including
            // createdon and the key, which the record never set.
            DataTable banks = SoltazoCRMFunctions.retrieveRecords("new_bank", crm.Service, crm.Metadata, null, -1);
            Assert.Equal(new[] { "createdon", "new_bankid", "new_name", "new_swift" }, banks.Columns.Cast<DataColumn>().Select(c => c.ColumnName).OrderBy(n => n));
            Assert.Equal(new object[] { "Nordea", "NDEA" }, new[] { banks.Rows[0]["new_name"], banks.Rows[0]["new_swift"] });
        }
    }
}
