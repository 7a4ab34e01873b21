/*
 * Pins down the text form CRMProperties gives to each property kind its builders make, in two
 * shapes. One is the string arrays of retrievePropertyValue, and the other is the columns it fills
 * in a DataRow. It also checks the null builders, property lookup by name, and xmlToDataset.
 * EveryKind and the expected arrays are matched by index, so a new kind needs an entry at the same
 * position in both.
 */
using System;
using System.Data;
using Microsoft.Crm.Sdk;
using Xunit;

namespace SyvoNia.Tests
{
    public class PropertiesTests
    {
        private static readonly Guid Id = new Guid("6f1c9a52-3d7e-4b0a-9c11-2a5e8f0d4b33");
        private static readonly Guid Other = new Guid("0a2b3c4d-5e6f-4711-8899-aabbccddeeff");

        // One property of every kind, as the builders make them.
        private static Property[] EveryKind()
        {
            // The order here fixes the order of expected in the first test. The last entry is
            // built by hand rather than through a CRMProperties builder.
            return new Property[]
            {
                CRMProperties.CreateCrmStringProperty("name", "Contoso"),
                CRMProperties.CreateCrmBooleanProperty("donotfax", true),
                CRMProperties.CreateCrmPicklistProperty("industrycode", 3),
                CRMProperties.CreateCrmCustomerProperty("customerid", Id, "account"),
                CRMProperties.CreateCrmActivityPartyTypeProperty("to", new[] { Id, Other }, new[] { "contact", "account" }),
                CRMProperties.CreateCrmDateTimeProperty("scheduledstart", "2026-03-01T14:30:00"),
                CRMProperties.CreateCrmLookupProperty("parentaccountid", Id, "account"),
                CRMProperties.CreateCrmKeyProperty("accountid", Id),
                CRMProperties.CreateCrmStatusProperty("statuscode", 2),
                CRMProperties.CreateCrmStateProperty("statecode", "Active"),
                CRMProperties.CreateCrmOwnerProperty("ownerid", Id, "systemuser"),
                CRMProperties.CreateCrmMoneyProperty("revenue", "12.5"),
                CRMProperties.CreateCrmNumberProperty("numberofemployees", "42"),
                CRMProperties.CreateCrmDecimalProperty("exchangerate", "2.25"),
                CRMProperties.CreateCrmFloatProperty("latitude", "1.5"),
                CRMProperties.CreateCrmEntityNameReferenceProperty("objecttypecode", "account"),
                new UniqueIdentifierProperty { Name = "stageid", Value = new UniqueIdentifier { Value = Other } }
            };
        }

        [Fact]
        public void retrievePropertyValue_gives_name_type_and_value_of_every_kind()
        {
            string id = Id.ToString(), other = Other.ToString();
            // Each array is name, type name, then value. Kinds with a name or type part add
            // elements, which are null when nothing was set. Array properties join each party's
            // id, name and type with ## after every entry, so two parties without names give ####.
            // Dates become month/day/year, then !, then hours and minutes, dropping the seconds.
            string[][] expected =
            {
                new[] { "name", "StringProperty", "Contoso" },
                new[] { "donotfax", "CrmBooleanProperty", null },
                new[] { "industrycode", "PicklistProperty", "3", null },
                new[] { "customerid", "CustomerProperty", id, null, "account" },
                new[] { "to", "DynamicEntityArrayProperty", id + "##" + other + "##", "####", "contact##account##" },
                new[] { "scheduledstart", "CrmDateTimeProperty", "03/01/2026!14:30" },
                new[] { "parentaccountid", "LookupProperty", id, null, "account" },
                new[] { "accountid", "KeyProperty", id },
                new[] { "statuscode", "StatusProperty", "2", null },
                new[] { "statecode", "StateProperty", "Active" },
                new[] { "ownerid", "OwnerProperty", id, null },
                new[] { "revenue", "CrmMoneyProperty", "12.5" },
                new[] { "numberofemployees", "CrmNumberProperty", "42" },
                new[] { "exchangerate", "CrmDecimalProperty", "2.25" },
                new[] { "latitude", "CrmFloatProperty", "1.5" },
                new[] { "objecttypecode", "EntityNameReferenceProperty", "account" },
                new[] { "stageid", "UniqueIdentifierProperty", other }
            };
            Property[] properties = EveryKind();
            for (int i = 0; i < properties.Length; i++)
            {
                // Array equality also compares length, so an extra trailing element fails just as
                // a wrong value does.
                Assert.Equal(expected[i], CRMProperties.retrievePropertyValue(properties[i]));
            }
        }

        [Fact]
        public void retrievePropertyValue_writes_every_kind_into_its_columns_of_a_row()
        {
            DataTable table = new DataTable();
            foreach (Property p in EveryKind()) table.Columns.Add(p.Name);
            // Only these four extra columns exist, so the call must not fail when other parts,
            // such as customerid's name, have no column to go into.
            foreach (string extra in new[] { "customerid_type", "to_name", "to_type", "parentaccountid_type" }) table.Columns.Add(extra);
            DataRow row = table.NewRow();

            // The row is passed in and taken back on each call, gathering one property's columns
            // at a time.
            foreach (Property p in EveryKind()) row = CRMProperties.retrievePropertyValue(p, row);

            string id = Id.ToString();
            Assert.Equal("Contoso", row["name"]);
            // The boolean, whose value is null in the array form, leaves its column as DBNull.
            Assert.Equal(DBNull.Value, row["donotfax"]);
            Assert.Equal("3", row["industrycode"]);
            Assert.Equal(id, row["customerid"]);
            Assert.Equal("account", row["customerid_type"]);
            Assert.Equal(id + "##" + Other + "##", row["to"]);
            Assert.Equal("contact##account##", row["to_type"]);
            Assert.Equal("####", row["to_name"]);
            Assert.Equal("03/01/2026!14:30", row["scheduledstart"]);
            Assert.Equal(id, row["parentaccountid"]);
            Assert.Equal("account", row["parentaccountid_type"]);
            Assert.Equal(id, row["accountid"]);
            Assert.Equal("2", row["statuscode"]);
            Assert.Equal("Active", row["statecode"]);
            Assert.Equal(id, row["ownerid"]);
            Assert.Equal("12.5", row["revenue"]);
            Assert.Equal("42", row["numberofemployees"]);
            Assert.Equal("2.25", row["exchangerate"]);
            Assert.Equal("1.5", row["latitude"]);
            Assert.Equal("account", row["objecttypecode"]);
            Assert.Equal(Other.ToString(), row["stageid"]);
        }

        private static void AssertNull<T>(CrmValue<T> value)
        {
            // Both flags must be set; IsNull alone does not pass.
            Assert.True(value.IsNull && value.IsNullSpecified);
        }

        [Fact]
        public void The_null_builders_set_IsNull()
        {
            AssertNull(CRMProperties.CreateCrmNullPicklistProperty("p").Value);
            AssertNull(CRMProperties.CreateCrmNullCustomerProperty("c").Value);
            AssertNull(CRMProperties.CreateCrmNullDateTimeProperty("d").Value);
            AssertNull(CRMProperties.CreateCrmNullLookupProperty("l").Value);
            AssertNull(CRMProperties.CreateCrmNullMoneyProperty("m").Value);
            AssertNull(CRMProperties.CreateCrmNullNumberProperty("n").Value);
            AssertNull(CRMProperties.CreateCrmNullDecimalProperty("e").Value);
            AssertNull(CRMProperties.CreateCrmNullFloatProperty("f").Value);
            // The null activity party is an array holding exactly one null element, not an empty
            // array.
            Assert.Null(Assert.Single(CRMProperties.CreateNullActivityParty()));
        }

        [Fact]
        public void Properties_are_found_by_name_and_null_when_missing()
        {
            DynamicEntity entity = new DynamicEntity { Name = "account" };
            Property name = CRMProperties.CreateCrmStringProperty("name", "Contoso");
            entity.Properties.Add(name);

            // Lookup ignores case, since Name finds the name property, and a missing name gives
            // null rather than throwing.
            Assert.Same(name, CRMProperties.getDynamicEntityProperty(entity, "Name"));
            Assert.Null(CRMProperties.getDynamicEntityProperty(entity, "city"));
            Assert.Same(name, CRMProperties.getProperty("Name", entity.Properties));
            Assert.Null(CRMProperties.getProperty("city", entity.Properties));
            DataRow row = new DataTable().NewRow();
            // A null property leaves the row as it was and returns the same row, while the array
            // form gives null.
            Assert.Same(row, CRMProperties.retrievePropertyValue(CRMProperties.getProperty("city", entity.Properties), row));
            Assert.Null(CRMProperties.retrievePropertyValue(CRMProperties.getProperty("city", entity.Properties)));
            // getProperty also accepts a plain array of properties, not only an entity's
            // collection.
            Assert.Same(name, CRMProperties.getProperty("name", new[] { name }));
            Assert.Null(CRMProperties.getProperty("city", new[] { name }));
        }

        [Fact]
        public void xmlToDataset_reads_a_document_with_a_DOCTYPE()
        {
            // The document carries an internal DTD, which xmlToDataset must still load. It must
            // make one table per repeated element, here with two account rows.
            DataSet data = CRMProperties.xmlToDataset(
                "<!DOCTYPE accounts [<!ELEMENT accounts ANY>]><accounts><account><name>Contoso</name></account><account><name>Fabrikam</name></account></accounts>");
            Assert.Equal(2, data.Tables["account"].Rows.Count);
            Assert.Equal("Fabrikam", data.Tables["account"].Rows[1]["name"]);
        }
    }
}
