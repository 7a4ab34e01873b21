// Stand-in for the CRM 4.0 SDK (Microsoft.Crm.Sdk): written from what SyvoNia calls, not Microsoft's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Crm.Sdk.Query;

namespace Microsoft.Crm.Sdk
{
    public abstract class CrmValue<T>
    {
        public T Value;
        public bool IsNull;
        public bool IsNullSpecified;
    }

    public class CrmBoolean : CrmValue<bool>
    {
        public string name;
        public CrmBoolean() { }
        public CrmBoolean(bool value) { Value = value; }
    }

    public class CrmNumber : CrmValue<int>
    {
        public CrmNumber() { }
        public CrmNumber(int value) { Value = value; }
    }

    public class CrmMoney : CrmValue<decimal>
    {
        public CrmMoney() { }
        public CrmMoney(decimal value) { Value = value; }
    }

    public class CrmDecimal : CrmValue<decimal> { }
    public class CrmFloat : CrmValue<double> { }
    public class Picklist : CrmValue<int> { public string name; }
    public class UniqueIdentifier : CrmValue<Guid> { }
    public class EntityNameReference : CrmValue<string> { }

    public class Status : CrmValue<int>
    {
        public string name;
        public Status() { }
        public Status(int value) { Value = value; }
    }

    public class Key : CrmValue<Guid>
    {
        public Key() { }
        public Key(Guid value) { Value = value; }
    }

    public class CrmReference : CrmValue<Guid>
    {
        public string type;
        public string name;
    }

    public class Lookup : CrmReference
    {
        public Lookup() { }
        public Lookup(string type, Guid value) { this.type = type; Value = value; }
    }

    public class Customer : CrmReference { }
    public class Owner : CrmReference { }

    public class CrmDateTime : CrmValue<string>
    {
        public CrmDateTime() { }
        public CrmDateTime(string value) { Value = value; }

        // The user's date and time, worked out from Value as the server reads it, whatever the client's culture.
        public string date { get { return Format("d"); } }
        public string time { get { return Format("t"); } }

        /// <summary>
        /// Here date and time are computed from Value with invariant formats and are null when
        /// Value does not parse, whereas in the CRM SDK they are plain fields that the server fills
        /// in the user's own format.
        /// </summary>
        private string Format(string format)
        {
            DateTime parsed;
            return DateTime.TryParse(Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? parsed.ToString(format, CultureInfo.InvariantCulture) : null;
        }
    }

    public abstract class Property { public string Name; }
    public class StringProperty : Property { public string Value; }
    public class CrmBooleanProperty : Property { public CrmBoolean Value; }
    public class PicklistProperty : Property { public Picklist Value; }
    public class CustomerProperty : Property { public Customer Value; }
    public class LookupProperty : Property { public Lookup Value; }
    public class OwnerProperty : Property { public Owner Value; }
    public class DynamicEntityArrayProperty : Property { public DynamicEntity[] Value; }
    public class CrmDateTimeProperty : Property { public CrmDateTime Value; }
    public class KeyProperty : Property { public Key Value; }
    public class StatusProperty : Property { public Status Value; }
    public class StateProperty : Property { public string Value; }
    public class CrmMoneyProperty : Property { public CrmMoney Value; }
    public class CrmNumberProperty : Property { public CrmNumber Value; }
    public class CrmDecimalProperty : Property { public CrmDecimal Value; }
    public class CrmFloatProperty : Property { public CrmFloat Value; }
    public class EntityNameReferenceProperty : Property { public EntityNameReference Value; }
    public class UniqueIdentifierProperty : Property { public UniqueIdentifier Value; }

    // Properties by name; adding one of a name already held replaces it.
    public class PropertyCollection : IEnumerable<Property>
    {
        private readonly List<Property> items = new List<Property>();

        public void Add(Property property)
        {
            items.RemoveAll(p => p.Name == property.Name);
            items.Add(property);
        }

        public bool Contains(string name) { return this[name] != null; }
        public Property this[string name] { get { return items.Find(p => p.Name == name); } }
        public IEnumerator<Property> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public abstract class BusinessEntity { }

    public class DynamicEntity : BusinessEntity
    {
        public string Name;
        public PropertyCollection Properties = new PropertyCollection();
    }

    public class BusinessEntityCollection
    {
        public List<BusinessEntity> BusinessEntities = new List<BusinessEntity>();
        public bool MoreRecords;
        public string PagingCookie;
    }

    public class Moniker
    {
        public Guid Id;
        public string Name;
        public Moniker() { }
        public Moniker(string name, Guid id) { Name = name; Id = id; }
    }

    public enum SecurityPrincipalType { User, Team }

    public class SecurityPrincipal
    {
        public SecurityPrincipalType Type;
        public Guid PrincipalId;
    }

    [Flags]
    public enum AccessRights
    {
        None = 0, ReadAccess = 1, WriteAccess = 2, AppendAccess = 4, AppendToAccess = 16, CreateAccess = 32,
        DeleteAccess = 65536, ShareAccess = 262144, AssignAccess = 524288
    }

    public enum PrivilegeDepth { Basic = 1, Local = 2, Deep = 4, Global = 8 }

    public class RolePrivilege
    {
        public Guid PrivilegeId;
        public PrivilegeDepth Depth;
    }

    /// <summary>
    /// Only Related is defined here, whereas the SDK's RollupType also has None and Extended.
    /// </summary>
    public enum RollupType { Related }

    public class CrmAuthenticationToken
    {
        public int AuthenticationType;
        public string OrganizationName;
        public string CrmTicket;
    }

    public class TargetCreateDynamic { public DynamicEntity Entity; }
    public class TargetUpdateDynamic { public DynamicEntity Entity; }

    public class TargetDynamic
    {
        public string EntityName;
        public Guid EntityId;
    }

    public class TargetDeleteDynamic : TargetDynamic { }
    public class TargetRetrieveDynamic : TargetDynamic { }
    public class TargetOwnedDynamic : TargetDynamic { }
    public class TargetRollupDynamic : TargetDynamic { public QueryBase Query; }
}
