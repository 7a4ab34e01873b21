// Stand-in for the CRM 4.0 SDK's metadata classes and MetadataService: written from what SyvoNia calls,
// not Microsoft's code. MetadataService acts on an in-process organisation of CrmStandIn.Organizations.
using System.Collections;
using System.Net;
using CrmStandIn;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Metadata;

namespace Microsoft.Crm.Sdk.Metadata
{
    public class LocLabel
    {
        public string Label;
        public CrmNumber LanguageCode;
        public LocLabel() { }
        public LocLabel(string label, CrmNumber languageCode) { Label = label; LanguageCode = languageCode; }
    }

    public class CrmLabel
    {
        public LocLabel[] LocLabels;
        public LocLabel UserLocLabel;
    }

    public enum AttributeType
    {
        Boolean, Customer, DateTime, Decimal, Float, Integer, Lookup, Memo, Money, Owner, PartyList, Picklist,
        PrimaryKey, State, Status, String, UniqueIdentifier, EntityNameReference
    }

    public class CrmAttributeType
    {
        public AttributeType Value;
        public CrmAttributeType(AttributeType value) { Value = value; }
    }

    public enum AttributeRequiredLevel { None, SystemRequired, Required, Recommended, ReadOnly }

    public class CrmAttributeRequiredLevel
    {
        public AttributeRequiredLevel Value;
        public CrmAttributeRequiredLevel(AttributeRequiredLevel value) { Value = value; }
    }

    /// <summary>
    /// This stub defines only two ownership values, while the SDK enum has more, such as team- and
    /// business-owned.
    /// </summary>
    public enum OwnershipTypes { UserOwned = 1, OrgOwned = 8 }

    public class CrmOwnershipTypes
    {
        public OwnershipTypes Value;
        public CrmOwnershipTypes(OwnershipTypes value) { Value = value; }
    }

    /// <summary>
    /// Each of these enums has a single member here; the SDK versions also include values for
    /// relationships and for everything.
    /// </summary>
    public enum MetadataItems { EntitiesOnly }
    public enum EntityItems { IncludeAttributes }

    public abstract class CrmMetadata
    {
        public Key MetadataId;
        public string SchemaName;
        public string LogicalName;
        public CrmLabel DisplayName;
    }

    public class EntityMetadata : CrmMetadata
    {
        public CrmLabel DisplayCollectionName;
        public CrmLabel Description;
        public CrmOwnershipTypes OwnershipType;
        public CrmBoolean IsCustomEntity;
        public CrmBoolean IsImportable;
        public AttributeMetadata[] Attributes = new AttributeMetadata[0];
    }

    public class AttributeMetadata : CrmMetadata
    {
        public CrmAttributeType AttributeType;
        public CrmAttributeRequiredLevel RequiredLevel;
        public CrmBoolean IsCustomField;
        public CrmBoolean ValidForCreate;
        public CrmBoolean ValidForRead;
        public CrmBoolean ValidForUpdate;
        public AttributeMetadata() { }
        protected AttributeMetadata(AttributeType type) { AttributeType = new CrmAttributeType(type); }
    }

    public class Option
    {
        public CrmLabel Label;
        public CrmNumber Value;
    }

    public class StringAttributeMetadata : AttributeMetadata
    {
        /// <summary>
        /// Only the attribute type is set in this stub; the SDK class also has MaxLength and
        /// Format, which this one lacks.
        /// </summary>
        public StringAttributeMetadata() : base(Metadata.AttributeType.String) { }
    }

    public class LookupAttributeMetadata : AttributeMetadata
    {
        public ArrayList Targets = new ArrayList();
        public LookupAttributeMetadata() : base(Metadata.AttributeType.Lookup) { }
    }

    public class PicklistAttributeMetadata : AttributeMetadata
    {
        public Option[] Options;
        public PicklistAttributeMetadata() : base(Metadata.AttributeType.Picklist) { }
    }

    public class StatusAttributeMetadata : AttributeMetadata
    {
        public Option[] Options;
        public StatusAttributeMetadata() : base(Metadata.AttributeType.Status) { }
    }

    public class StateAttributeMetadata : AttributeMetadata
    {
        public Option[] Options;
        public StateAttributeMetadata() : base(Metadata.AttributeType.State) { }
    }
}

namespace Microsoft.Crm.SdkTypeProxy.Metadata
{
    public class MetadataService
    {
        public string Url;
        public ICredentials Credentials;
        public CrmAuthenticationToken CrmAuthenticationTokenValue;

        /// <summary>
        /// The organisation is found from CrmAuthenticationTokenValue, and Url and Credentials are
        /// never read; the real proxy posts each request to Url as a SOAP call.
        /// </summary>
        public MetadataServiceResponse Execute(MetadataServiceRequest request)
        {
            return Organizations.Find(CrmAuthenticationTokenValue).Execute(request);
        }
    }

    public abstract class MetadataServiceRequest { }
    public abstract class MetadataServiceResponse { }

    public class RetrieveAllEntitiesRequest : MetadataServiceRequest { public MetadataItems MetadataItems; }
    public class RetrieveAllEntitiesResponse : MetadataServiceResponse { public CrmMetadata[] CrmMetadata; }

    public class RetrieveEntityRequest : MetadataServiceRequest
    {
        public string LogicalName;
        public EntityItems EntityItems;
    }

    public class RetrieveEntityResponse : MetadataServiceResponse { public EntityMetadata EntityMetadata; }

    public class RetrieveAttributeRequest : MetadataServiceRequest
    {
        public string EntityLogicalName;
        public string LogicalName;
    }

    public class RetrieveAttributeResponse : MetadataServiceResponse { public AttributeMetadata AttributeMetadata; }

    public class CreateEntityRequest : MetadataServiceRequest
    {
        public EntityMetadata Entity;
        public StringAttributeMetadata PrimaryAttribute;
        public bool HasActivities;
        public bool HasNotes;
    }

    public class CreateEntityResponse : MetadataServiceResponse { public Key EntityId; }

    public class CreateAttributeRequest : MetadataServiceRequest
    {
        public string EntityName;
        public AttributeMetadata Attribute;
    }

    public class CreateAttributeResponse : MetadataServiceResponse { public Key AttributeId; }
}
