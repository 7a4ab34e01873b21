/*
 * Sets up one test organisation per instance. A GUID makes its name unique, Organizations.Add
 * registers it, and a CrmService and MetadataService are opened to it over Active Directory. The
 * static Label and Attribute helpers build the metadata objects that Entity assembles and adds to
 * Organization.Metadata. Create, Get and Value go through the library's own CRMProperties and
 * SoltazoCRMFunctions calls, so the tests exercise those calls whenever they make or read records.
 */
using System;
using System.Collections;
using System.Linq;
using CrmStandIn;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Metadata;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.SdkTypeProxy.Metadata;

namespace SyvoNia.Tests
{
    // A new organisation in the stand-in, connected to through Active Directory.
    internal class Crm
    {
        public const string Server = "http://localhost:5555";
        /// <summary>
        /// The N format gives 32 hex digits with no hyphens, so each instance gets a different
        /// organisation name.
        /// </summary>
        public readonly string Name = "org" + Guid.NewGuid().ToString("N");
        public readonly Organization Organization;
        public readonly CrmService Service;
        public readonly MetadataService Metadata;

        public Crm()
        {
            // The organisation must be registered before the connections below are opened against
            // its name.
            Organization = Organizations.Add(Name, Server);
            Service = SoltazoConnection.OpenCRMConnectionAD("user", "password", "domain", Name, Server + "/mscrmservices/2007/crmservice.asmx");
            Metadata = SoltazoConnection.OpenMetadataConnectionAD("user", "password", "domain", Name, Server + "/mscrmservices/2007/metadataservice.asmx");
        }

        public static CrmLabel Label(string text)
        {
            // Labels use locale 1033, and the same LocLabel is both the only entry and the user's
            // label.
            LocLabel label = new LocLabel(text, new CrmNumber(1033));
            return new CrmLabel { LocLabels = new[] { label }, UserLocLabel = label };
        }

        public static T Attribute<T>(T attribute, string name, AttributeType type) where T : AttributeMetadata
        {
            // Schema name, logical name and display label all take the given name, and each
            // attribute gets a new metadata id.
            attribute.SchemaName = attribute.LogicalName = name;
            attribute.AttributeType = new CrmAttributeType(type);
            attribute.DisplayName = Label(name);
            attribute.MetadataId = new Key(Guid.NewGuid());
            // Readable by default. MetadataTests clears this on one attribute to check that
            // unreadable attributes drop out of the attribute table.
            attribute.ValidForRead = new CrmBoolean(true);
            return attribute;
        }

        // Puts an entity's metadata into the organisation: its key, createdon and the attributes given.
        public EntityMetadata Entity(string name, params (string, AttributeType)[] attributes)
        {
            // Every entity starts with a primary key named after it and a createdon date, then the
            // caller's attributes. For example, Entity("account", ("name", String)) gives
            // accountid, createdon, name at indexes 0, 1, 2.
            EntityMetadata entity = new EntityMetadata
            {
                SchemaName = name, LogicalName = name, DisplayName = Label(name), MetadataId = new Key(Guid.NewGuid()),
                IsImportable = new CrmBoolean(true), IsCustomEntity = new CrmBoolean(false),
                Attributes = new[] { (name + "id", AttributeType.PrimaryKey), ("createdon", AttributeType.DateTime) }.Concat(attributes)
                    .Select(a => Attribute(new AttributeMetadata(), a.Item1, a.Item2)).ToArray()
            };
            Organization.Metadata.Add(entity);
            return entity;
        }

        public Guid Create(string entityName, params Property[] properties)
        {
            return CRMProperties.CreateDynamicEntity(entityName, new ArrayList(properties), Service);
        }

        public DynamicEntity Get(string entityName, Guid id)
        {
            return SoltazoCRMFunctions.retrieveDynamicRecord(entityName, id.ToString(), new Microsoft.Crm.Sdk.Query.AllColumns(), Service);
        }

        public string Value(string entityName, Guid id, string property)
        {
            Property p = CRMProperties.getDynamicEntityProperty(Get(entityName, id), property);
            // A property the record lacks gives null. Otherwise the result is element 2 of
            // retrievePropertyValue's array, which PropertiesTests shows is the value as text.
            return p == null ? null : CRMProperties.retrievePropertyValue(p)[2];
        }
    }
}
