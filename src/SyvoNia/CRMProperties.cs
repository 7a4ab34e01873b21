/*
 * Builds CRM SDK property objects from plain values, sends them to a CrmService as dynamic
 * entities, and reads properties back out as strings. The Create... factories each return one
 * typed Property; a caller gathers them in an ArrayList and hands that to CreateDynamicEntity or
 * updateRecord. Those methods nest the properties into a DynamicEntity, a target and a request,
 * then run one Execute call. Going the other way, the two retrievePropertyValue overloads branch
 * on the property's runtime type name and write into DataRow columns or return a string array. The
 * getProperty helpers find a property by name, and xmlToDataset parses XML into a DataSet. Every
 * member is static and no state is shared between calls.
 */
using System;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.Sdk;
using System.Data;
using System.Xml;
using System.IO;
using System.Collections;
using PropertyCollection = Microsoft.Crm.Sdk.PropertyCollection;

namespace SyvoNia
{
    /// <summary>
    /// Has no fields, so every helper depends only on its arguments and the service passed in.
    /// </summary>
    public class CRMProperties
    {       
        /// <summary>
        /// The string factory is the simplest case: the value is stored directly, with no wrapper
        /// object, and a null value is kept as null.
        /// </summary>
        public static StringProperty CreateCrmStringProperty(string name, string value)
        {
            StringProperty propStr = new StringProperty();
            propStr.Name = name;
            propStr.Value = value;
            return propStr;
        }        

        /// <summary>
        /// The property's Value is a CrmBoolean object rather than a bool, so the wrapper is
        /// created before its inner Value is set. Reversing those two lines would throw a
        /// NullReferenceException.
        /// </summary>
        public static CrmBooleanProperty CreateCrmBooleanProperty(string name, bool value)
        {
            CrmBooleanProperty propBool = new CrmBooleanProperty();
            propBool.Name = name;
            propBool.Value = new CrmBoolean();
            propBool.Value.Value = value;
            return propBool;
        }

        /// <summary>
        /// Stores the integer option value in a new Picklist wrapper. No label is set here, and
        /// nothing checks the number against the options of the field.
        /// </summary>
        public static PicklistProperty CreateCrmPicklistProperty(string name, int value)
        {
            PicklistProperty propPicklist = new PicklistProperty();
            propPicklist.Name = name;
            propPicklist.Value = new Picklist();
            propPicklist.Value.Value = value;
            return propPicklist;
        }

        /// <summary>
        /// Sets no value at all. Both flags are set because, under the XmlSerializer convention,
        /// IsNull is only written when its IsNullSpecified companion is true. The other
        /// CreateCrmNull... methods repeat this pattern.
        /// </summary>
        public static PicklistProperty CreateCrmNullPicklistProperty(string name)
        {
            PicklistProperty propPicklist = new PicklistProperty();
            propPicklist.Name = name;
            propPicklist.Value = new Picklist();
            propPicklist.Value.IsNull = true;
            propPicklist.Value.IsNullSpecified = true;
            return propPicklist;
        }

        /// <summary>
        /// The type string names the kind of entity that the Guid refers to. The same
        /// type-plus-Guid pair is used by the lookup and owner factories below.
        /// </summary>
        public static CustomerProperty CreateCrmCustomerProperty(string name, Guid value, string type)
        {
            CustomerProperty propCustomer = new CustomerProperty();
            propCustomer.Name = name;
            propCustomer.Value = new Customer();
            propCustomer.Value.type = type;
            propCustomer.Value.Value = value;

            return propCustomer;
        }

        public static CustomerProperty CreateCrmNullCustomerProperty(string name)
        {
            CustomerProperty propCustomer = new CustomerProperty();
            propCustomer.Name = name;
            propCustomer.Value = new Customer();
            propCustomer.Value.IsNull = true;
            propCustomer.Value.IsNullSpecified = true;

            return propCustomer;
        }

        /// <summary>
        /// The value and type arrays are parallel: entry i uses value[i] and type[i], so type must
        /// be at least as long as value or an IndexOutOfRangeException is thrown. An empty value
        /// array gives a property with an empty entity array, and a null value array throws at the
        /// first access.
        /// </summary>
        public static DynamicEntityArrayProperty CreateCrmActivityPartyTypeProperty(string name, Guid[] value, string[] type)
        {
            DynamicEntityArrayProperty p = new DynamicEntityArrayProperty();
            p.Name = name;
            // The result array is sized from value.Length alone, so any extra type entries are
            // ignored.
            p.Value = new DynamicEntity[value.Length];

            for (int i = 0; i < value.Length; i++)
            {
                LookupProperty partyType = new LookupProperty();
                // The fixed name "partyid" is the same name that both retrievePropertyValue
                // overloads look for when turning such an array back into strings.
                partyType.Name = "partyid";
                partyType.Value = new Lookup();
                partyType.Value.type = type[i];
                partyType.Value.Value = value[i];
                p.Value[i] = new DynamicEntity();
                // The enum's ToString yields its member name, so each element is an activityparty
                // dynamic entity holding exactly one lookup.
                p.Value[i].Name = EntityName.activityparty.ToString();
                p.Value[i].Properties.Add(partyType);
            }

            return p;

        }

        /// <summary>
        /// The date is passed through as a string, without parsing, so its format is whatever the
        /// caller supplies.
        /// </summary>
        public static CrmDateTimeProperty CreateCrmDateTimeProperty(string name, string value)
        {
            CrmDateTimeProperty propDate = new CrmDateTimeProperty();
            propDate.Name = name;
            propDate.Value = new CrmDateTime();
            propDate.Value.Value = value;

            return propDate;


        }
        public static CrmDateTimeProperty CreateCrmNullDateTimeProperty(string name)
        {
            CrmDateTimeProperty propDate = new CrmDateTimeProperty();
            propDate.Name = name;
            propDate.Value = new CrmDateTime();
            propDate.Value.IsNull = true;
            propDate.Value.IsNullSpecified = true;

            return propDate;


        }

        /// <summary>
        /// Builds a reference to another record from its Guid and entity type. Compare
        /// CreateCrmNullLookupProperty, which clears such a reference.
        /// </summary>
        public static LookupProperty CreateCrmLookupProperty(string name, Guid value, string type)
        {
            LookupProperty propLookup = new LookupProperty();
            propLookup.Name = name;
            propLookup.Value = new Lookup();
            propLookup.Value.type = type;
            propLookup.Value.Value = value;

            return propLookup;
        }

        public static LookupProperty CreateCrmNullLookupProperty(string name)
        {
            LookupProperty propLookup = new LookupProperty();
            propLookup.Name = name;
            propLookup.Value = new Lookup();
            propLookup.Value.IsNull = true;
            propLookup.Value.IsNullSpecified = true;

            return propLookup;
        }

        /// <summary>
        /// The update request built in updateRecord carries no separate record id, so the record to
        /// change can only be identified from the passed properties, such as a key made here.
        /// </summary>
        public static KeyProperty CreateCrmKeyProperty(string name, Guid value)
        {
            KeyProperty propKey = new KeyProperty();
            propKey.Name = name;
            propKey.Value = new Key();
            propKey.Value.Value = value;
            return propKey;
        }

        /// <summary>
        /// Status takes an integer code, while state, below, takes a string.
        /// </summary>
        public static StatusProperty CreateCrmStatusProperty(string name, int value)
        {
            StatusProperty propStat = new StatusProperty();
            propStat.Name = name;
            propStat.Value = new Status();
            propStat.Value.Value = value;
            return propStat;
        }

        public static StateProperty CreateCrmStateProperty(string name, string value)
        {
            StateProperty propState = new StateProperty();
            propState.Name = name;
            propState.Value = value;
            return propState;
        }

        /// <summary>
        /// Returns a typed activityparty array rather than a dynamic property, and it always holds
        /// exactly one party.
        /// </summary>
        public static activityparty[] CreateActivityParty(Guid value, string type)
        {
            activityparty activityParty = new activityparty();
            activityParty.partyid = new Lookup();
            activityParty.partyid.type = type;
            activityParty.partyid.Value = value;
            activityparty[] activityparty = { activityParty };

            return activityparty;
        }

        /// <summary>
        /// The returned array has one slot, and that slot is null: no activityparty object is
        /// created.
        /// </summary>
        public static activityparty[] CreateNullActivityParty()
        {
            activityparty[] activityparty = new activityparty[1];

            return activityparty;
        }

        /// <summary>
        /// Owner takes the same type-plus-Guid pair as a lookup but is wrapped in an Owner object.
        /// </summary>
        public static OwnerProperty CreateCrmOwnerProperty(string name, Guid value, string type)
        {
            OwnerProperty propOwner = new OwnerProperty();
            propOwner.Name = name;
            propOwner.Value = new Owner();
            propOwner.Value.type = type;
            propOwner.Value.Value = value;
            return propOwner;
        }

        public static CrmMoneyProperty CreateCrmMoneyProperty(string name, string value)
        {
            CrmMoneyProperty propMoney = new CrmMoneyProperty();
            propMoney.Name = name;
            propMoney.Value = new CrmMoney();
            // Convert.ToDecimal parses using the current culture. For example, "12.50" gives 12.50
            // where the decimal separator is a period. A null string gives 0, and text that isn't
            // a number throws a FormatException.
            propMoney.Value.Value = Convert.ToDecimal(value);
            return propMoney;
        }

        public static CrmMoneyProperty CreateCrmNullMoneyProperty(string name)
        {
            CrmMoneyProperty propMoney = new CrmMoneyProperty();
            propMoney.Name = name;
            propMoney.Value = new CrmMoney();
            propMoney.Value.IsNull = true;
            propMoney.Value.IsNullSpecified = true;
            return propMoney;
        }

        public static CrmNumberProperty CreateCrmNumberProperty(string name, string value)
        {
            CrmNumberProperty propNumber = new CrmNumberProperty();
            propNumber.Name = name;
            propNumber.Value = new CrmNumber();

            // Convert.ToInt32 turns a null string into 0 and throws a FormatException on text such
            // as "3.7". Values outside the int range throw an OverflowException.
            propNumber.Value.Value = Convert.ToInt32(value);
            return propNumber;
        }

        public static CrmNumberProperty CreateCrmNullNumberProperty(string name)
        {
            CrmNumberProperty propNumber = new CrmNumberProperty();
            propNumber.Name = name;
            propNumber.Value = new CrmNumber();
            propNumber.Value.IsNull = true;
            propNumber.Value.IsNullSpecified = true;
            
            return propNumber;
        }

        public static CrmDecimalProperty CreateCrmDecimalProperty(string name, string value)
        {
            CrmDecimalProperty propDecimal = new CrmDecimalProperty();
            propDecimal.Name = name;
            propDecimal.Value = new CrmDecimal();
            // Parsing is the same as in the money factory: current culture, null becomes 0, and
            // bad text throws.
            propDecimal.Value.Value = Convert.ToDecimal(value);
            return propDecimal;
        }

        public static CrmDecimalProperty CreateCrmNullDecimalProperty(string name)
        {
            CrmDecimalProperty propDecimal = new CrmDecimalProperty();
            propDecimal.Name = name;
            propDecimal.Value = new CrmDecimal();
            propDecimal.Value.IsNull = true;
            propDecimal.Value.IsNullSpecified = true;
            
            return propDecimal;
        }

        public static CrmFloatProperty CreateCrmFloatProperty(string name, string value)
        {
            CrmFloatProperty propFloat = new CrmFloatProperty();
            propFloat.Name = name;
            propFloat.Value = new CrmFloat();
            // Convert.ToSingle keeps only about seven significant digits, so an input such as
            // "0.1" is stored as the nearest float.
            propFloat.Value.Value = Convert.ToSingle(value);            
            return propFloat;
        }

        public static CrmFloatProperty CreateCrmNullFloatProperty(string name)
        {
            CrmFloatProperty propFloat = new CrmFloatProperty();
            propFloat.Name = name;
            propFloat.Value = new CrmFloat();
            propFloat.Value.IsNull = true;
            propFloat.Value.IsNullSpecified = true;
            return propFloat;
        }

        /// <summary>
        /// The value is an entity name given as a string and is stored without any check.
        /// </summary>
        public static EntityNameReferenceProperty CreateCrmEntityNameReferenceProperty(string name, string value)
        {
            EntityNameReferenceProperty propEntity = new EntityNameReferenceProperty();
            propEntity.Name = name;
            propEntity.Value = new EntityNameReference();
            propEntity.Value.Value = value;
            return propEntity;
        }


        /// <summary>
        /// Returns the id of the new record, or Guid.Empty when service is null, in which case
        /// nothing is sent. Any exception from Execute passes straight to the caller.
        /// </summary>
        public static Guid CreateDynamicEntity(String entityName, ArrayList properties, CrmService service)
        {
            Guid entityId = Guid.Empty;

            if (service != null)
            {
                //Create the dynamic entity.
                DynamicEntity DEntity = new DynamicEntity();
                // Unlike updateRecord, the entity name is used exactly as given, without
                // lowercasing.
                DEntity.Name = entityName;

                //Iterate through the PropertyCollection and add each property to the dynamic entity.
                for (int i = 0; i < properties.Count; i++)
                {
                    // Each ArrayList element is cast to Property, so an element of any other type
                    // throws an InvalidCastException before anything is sent.
                    DEntity.Properties.Add((Property)properties[i]);
                }

                //Create the TargetCreatecreate object and set the properties of the dynamic entity.
                TargetCreateDynamic target = new TargetCreateDynamic();
                // The entity is placed in a target, and the target in the request. Execute only
                // sees the request, so all three links are needed.
                target.Entity = DEntity;

                //Create the request object and set the target.
                CreateRequest create = new CreateRequest();
                create.Target = target;

                //Get the response.
                CreateResponse response = (CreateResponse)service.Execute(create);
                entityId = response.id;
            }

            return entityId;

        }

        /// <summary>
        /// Returns true once Execute returns without throwing, and false only when service is null.
        /// Errors from the service are thrown, not turned into false.
        /// </summary>
        public static bool updateRecord(String entityName, ArrayList properties, CrmService service)
        {
            if (service != null)
            {
                //Create the dynamic entity.
                DynamicEntity DEntity = new DynamicEntity();
                // The name is lowercased before sending, so any casing of the entity name works
                // here. A null name throws a NullReferenceException.
                DEntity.Name = entityName.ToLower();

                //Iterate through the PropertyCollection and add each property to the dynamic entity.

                for (int i = 0; i < properties.Count; i++)
                {

                    // As in CreateDynamicEntity, every element must be a Property, or the cast
                    // throws before the request is built.
                    DEntity.Properties.Add((Property)properties[i]);
                }

                //Create the TargetUpdate object and set the properties of the dynamic entity.
                TargetUpdateDynamic target = new TargetUpdateDynamic();
                target.Entity = DEntity;

                //Create the request object and set the target.
                UpdateRequest update = new UpdateRequest();

                update.Target = target;
                
                // The update response is discarded, since there is no id to return.
                service.Execute(update);
                
                return true;
            }

            return false;
        }

        /// <summary>
        /// DTDs are ignored and the XmlResolver is null, so parsing fetches no external resources.
        /// ReadXml infers tables and columns from the element structure. A null xml string throws
        /// an ArgumentNullException in the StringReader constructor.
        /// </summary>
        public static DataSet xmlToDataset(string xml)
        {
            DataSet result = new DataSet();
            StringReader reader = new StringReader(xml);

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            result.ReadXml(XmlReader.Create(reader, settings));
            return result;
        }

        /// <summary>
        /// Writes the property's value into the given row and returns that same row. A null
        /// property, an unknown type name or a null Value leaves the row unchanged. The row must
        /// already have a column named after the property, plus "_name" and "_type" columns where a
        /// branch writes them, or the indexer throws an ArgumentException.
        /// </summary>
        public static DataRow retrievePropertyValue(Property p, DataRow row)
        {
            string pName = p == null ? null : p.Name;
            if (p != null)
            {
                // Types are matched by exact runtime type name. Each name can match at most one of
                // these ifs, so the missing else-ifs only cost extra comparisons.
                if (p.GetType().Name.ToString() == "StringProperty")
                {
                    StringProperty pStr = (StringProperty)p;
                    if (pStr.Value != null)
                    {
                        row[pName] = pStr.Value;
                    }
                }

                if (p.GetType().Name.ToString() == "CrmBooleanProperty")
                {
                    CrmBooleanProperty pStr = (CrmBooleanProperty)p;
                    if (pStr.Value != null)
                    {
                        // Writes the value's name text, not the underlying bool.
                        row[pName] = pStr.Value.name;
                    }
                }

                if (p.GetType().Name.ToString() == "CrmMoneyProperty")
                {
                    CrmMoneyProperty pStr = (CrmMoneyProperty)p;
                    if (pStr.Value != null)
                    {
                        // The decimal is turned into text using the current culture.
                        row[pName] = pStr.Value.Value.ToString();
                    }
                }

                if (p.GetType().Name.ToString() == "CrmDateTimeProperty")
                {
                    CrmDateTimeProperty pStr = (CrmDateTimeProperty)p;
                    if (pStr.Value != null)
                    {
                        // The date and time parts are joined with "!", so they can be split apart
                        // again at that character.
                        row[pName] = pStr.Value.date.ToString() + "!" + pStr.Value.time.ToString();
                    }
                }

                if (p.GetType().Name.ToString() == "CustomerProperty")
                {
                    CustomerProperty pStr = (CustomerProperty)p;
                    if (pStr.Value != null)
                    {
                        // Assigns the Guid itself rather than its string form, unlike the lookup
                        // branch. The name and type columns are written only when those parts are
                        // present.
                        row[pName] = pStr.Value.Value;
                        if (pStr.Value.name != null)
                        {
                            row[pName + "_name"] = pStr.Value.name;
                        }
                        if (pStr.Value.type != null)
                        {
                            row[pName + "_type"] = pStr.Value.type;
                        }
                    }

                }

                if (p.GetType().Name.ToString() == "OwnerProperty")
                {
                    OwnerProperty pStr = (OwnerProperty)p;
                    if (pStr.Value != null)
                    {
                        // For owners only a "_name" column is written; the owner type is never
                        // copied into the row.
                        row[pName] = pStr.Value.Value;
                        if (pStr.Value.name != null)
                        {
                            row[pName + "_name"] = pStr.Value.name;
                        }
                       
                    }

                }

                if (p.GetType().Name.ToString() == "LookupProperty")
                {
                    LookupProperty pStr = (LookupProperty)p;
                    if (pStr.Value != null)
                    {
                        // The Guid is stored as text, and the name and type go into their own
                        // suffixed columns when they are present.
                        row[pName] = pStr.Value.Value.ToString();
                        if (pStr.Value.name != null)
                        {
                            row[pName + "_name"] = pStr.Value.name;
                        }
                        if (pStr.Value.type != null)
                        {
                            row[pName + "_type"] = pStr.Value.type;
                        }
                    }
                }
                if (p.GetType().Name.ToString() == "PicklistProperty")
                {
                    PicklistProperty pStr = (PicklistProperty)p;
                    if (pStr.Value != null)
                    {
                        // Stores the integer option value as is, with its label in the "_name"
                        // column when it has one.
                        row[pName] = pStr.Value.Value;
                        if (pStr.Value.name != null)
                        {
                            row[pName + "_name"] = pStr.Value.name;
                        }
                    }


                }

                if (p.GetType().Name.ToString() == "CrmNumberProperty")
                {
                    CrmNumberProperty pStr = (CrmNumberProperty)p;
                    if (pStr.Value != null)
                    {
                        // Stores the number as text. The key, decimal, float, entity-name and
                        // unique-identifier branches below do the same with their values.
                        row[pName] = pStr.Value.Value.ToString();

                    }
                }

                if (p.GetType().Name.ToString() == "KeyProperty")
                {
                    KeyProperty pStr = (KeyProperty)p;
                    if (pStr.Value != null)
                    {
                        row[pName] = pStr.Value.Value.ToString();

                    }
                }

                if (p.GetType().Name.ToString() == "CrmDecimalProperty")
                {
                    CrmDecimalProperty pStr = (CrmDecimalProperty)p;
                    if (pStr.Value != null)
                    {
                        row[pName] = pStr.Value.Value.ToString();

                    }
                }

                if (p.GetType().Name.ToString() == "CrmFloatProperty")
                {
                    CrmFloatProperty pStr = (CrmFloatProperty)p;
                    if (pStr.Value != null)
                    {
                        row[pName] = pStr.Value.Value.ToString();

                    }
                }

                if (p.GetType().Name.ToString() == "StatusProperty")
                {
                    StatusProperty pStr = (StatusProperty)p;
                    if (pStr.Value != null)
                    {
                        // The status code is stored as text, and its label goes into "_name" when
                        // it is present.
                        row[pName] = pStr.Value.Value.ToString();
                        if (pStr.Value.name != null)
                        {
                            row[pName + "_name"] = pStr.Value.name;
                        }
                    }
                }

                if (p.GetType().Name.ToString() == "StateProperty")
                {
                    StateProperty pStr = (StateProperty)p;
                    if (pStr.Value != null)
                    {
                        // State is already a string here, so ToString changes nothing.
                        row[pName] = pStr.Value.ToString();
                    }
                }

                if (p.GetType().Name.ToString() == "EntityNameReferenceProperty")
                {
                    EntityNameReferenceProperty pStr = (EntityNameReferenceProperty)p;
                    if (pStr.Value != null)
                    {
                        row[pName] = pStr.Value.Value.ToString();

                    }
                }


                if (p.GetType().Name.ToString() == "DynamicEntityArrayProperty")
                {
                    DynamicEntityArrayProperty pStr = (DynamicEntityArrayProperty)p;
                    if (pStr.Value != null)
                    {
                        // Builds three parallel lists of ids, names and types. Each entry is
                        // followed by "##", including the last: two parties give "a##b##". A null
                        // name or type adds only the "##" separator, so the positions stay
                        // aligned.
                        string pIDS = "";
                        string pNames = "";
                        string pTypes = "";
                        for (int i = 0; i < pStr.Value.Length; i++)
                        {
                            foreach (Property pp in pStr.Value[i].Properties)
                            {
                                if (pp.Name == "partyid")
                                {
                                    // Assumes the partyid property is a lookup, as
                                    // CreateCrmActivityPartyTypeProperty makes it. Any other type
                                    // throws an InvalidCastException.
                                    LookupProperty lookup = (LookupProperty)pp;
                                    if (lookup.Value != null)
                                    {
                                        pIDS += lookup.Value.Value + "##";
                                        pNames += lookup.Value.name + "##";
                                        pTypes += lookup.Value.type + "##";
                                    }
                                }
                            }
                        }

                        // All three columns are written even when no party had a lookup, in which
                        // case each gets an empty string.
                        row[pName] = pIDS;
                        row[pName + "_type"] = pTypes;
                        row[pName + "_name"] = pNames;
                    }
                }

                if (p.GetType().Name.ToString() == "UniqueIdentifierProperty")
                {
                    UniqueIdentifierProperty pStr = (UniqueIdentifierProperty)p;
                    if (pStr.Value != null)
                    {
                        row[pName] = pStr.Value.Value.ToString();
                    }
                }
            }
            return row;
        }

        /// <summary>
        /// Returns an array whose [0] is the property name and [1] is its runtime type name, then
        /// the value. Customer, lookup and party arrays add the name at [3] and the type at [4].
        /// Owner, picklist and status add only the name at [3]. The result is null for a null
        /// property, a null Value or an unrecognized type.
        /// </summary>
        public static String[] retrievePropertyValue(Property p)
        {
            string pName = p == null ? null : p.Name;
            string tName = p == null ? null : p.GetType().Name.ToString();
            String[] result = null;
            if (p != null)
            {

                switch (tName)
                {

                    #region Property Objects
                    case "StringProperty":
                        {
                            StringProperty pStr = (StringProperty)p;
                            if (pStr.Value != null)
                            {
                                result = new string[] { pName, tName, pStr.Value };
                            }
                        }

                        break;

                    case "CrmBooleanProperty":
                        {
                            CrmBooleanProperty pStr = (CrmBooleanProperty)p;
                            if (pStr.Value != null)
                            {
                                // As in the row version, a boolean is returned as its name text.
                                result = new string[] { pName, tName, pStr.Value.name };
                            }
                        }

                        break;

                    case "CrmMoneyProperty":
                        {
                            CrmMoneyProperty pStr = (CrmMoneyProperty)p;
                            if (pStr.Value != null)
                            {
                                result = new string[] { pName, tName, pStr.Value.Value.ToString() };
                            }
                        }

                        break;

                    case "CrmDateTimeProperty":
                        {
                            CrmDateTimeProperty pStr = (CrmDateTimeProperty)p;
                            if (pStr.Value != null)
                            {
                                // Uses the same "!" joining of the date and time parts as the row
                                // version.
                                result = new string[] { pName, tName, pStr.Value.date.ToString() + "!" + pStr.Value.time.ToString() };
                            }
                        }

                        break;
                    case "CustomerProperty":
                        {
                            CustomerProperty pStr = (CustomerProperty)p;
                            if (pStr.Value != null)
                            {
                                // Either trailing entry may be null when the customer has no name
                                // or type.
                                result = new string[] { pName, tName, pStr.Value.Value.ToString(), pStr.Value.name, pStr.Value.type };

                            }
                        }

                        break;

                    case "OwnerProperty":
                        {
                            OwnerProperty pStr = (OwnerProperty)p;
                            if (pStr.Value != null)
                            {
                                // Owner results have four entries, because no type is returned.
                                result = new string[] { pName, tName, pStr.Value.Value.ToString(), pStr.Value.name };
                            }
                        }

                        break;

                    case "LookupProperty":
                        {
                            LookupProperty pStr = (LookupProperty)p;
                            if (pStr.Value != null)
                            {
                                // The lookup's Guid is turned into text, while name and type may
                                // come back as null entries.
                                result = new string[] { pName, tName, pStr.Value.Value.ToString(), pStr.Value.name, pStr.Value.type };

                            }
                        }

                        break;

                    case "KeyProperty":
                        {
                            KeyProperty pStr = (KeyProperty)p;
                            if (pStr.Value != null)
                            {
                                result = new string[] { pName, tName, pStr.Value.Value.ToString() };
                            }
                        }

                        break;

                    case "PicklistProperty":
                        {
                            PicklistProperty pStr = (PicklistProperty)p;
                            if (pStr.Value != null)
                            {
                                // The picklist's integer value is turned into text, and its label,
                                // possibly null, goes at [3].
                                result = new string[] { pName, tName, pStr.Value.Value.ToString(), pStr.Value.name };
                            }
                        }
                        break;
                    case "CrmNumberProperty":
                        {
                            CrmNumberProperty pStr = (CrmNumberProperty)p;
                            if (pStr.Value != null)
                            {
                                result = new string[] { pName, tName, pStr.Value.Value.ToString() };

                            }
                        }
                        break;
                    case "CrmDecimalProperty":
                        {
                            CrmDecimalProperty pStr = (CrmDecimalProperty)p;
                            if (pStr.Value != null)
                            {
                                result = new string[] { pName, tName, pStr.Value.Value.ToString() };

                            }
                        }
                        break;

                    case "CrmFloatProperty":
                        {
                            CrmFloatProperty pStr = (CrmFloatProperty)p;
                            if (pStr.Value != null)
                            {
                                result = new string[] { pName, tName, pStr.Value.Value.ToString() };

                            }
                        }
                        break;

                    case "StatusProperty":
                        {
                            StatusProperty pStr = (StatusProperty)p;
                            if (pStr.Value != null)
                            {
                                result = new string[] { pName, tName, pStr.Value.Value.ToString(), pStr.Value.name };

                            }
                        }
                        break;

                    case "StateProperty":
                        {
                            StateProperty pStr = (StateProperty)p;
                            if (pStr.Value != null)
                            {
                                // A state value is a plain string, returned as is.
                                result = new string[] { pName, tName, pStr.Value.ToString() };

                            }
                        }
                        break;

                    case "EntityNameReferenceProperty":
                        {
                            EntityNameReferenceProperty pStr = (EntityNameReferenceProperty)p;
                            if (pStr.Value != null)
                            {
                                result = new string[] { pName, tName, pStr.Value.Value.ToString() };


                            }
                        }
                        break;

                    case "DynamicEntityArrayProperty":
                        {
                            DynamicEntityArrayProperty pStr = (DynamicEntityArrayProperty)p;
                            if (pStr.Value != null)
                            {
                                string pIDS = "";
                                string pNames = "";
                                string pTypes = "";
                                for (int i = 0; i < pStr.Value.Length; i++)
                                {
                                    foreach (Property pp in pStr.Value[i].Properties)
                                    {
                                        if (pp.Name == "partyid")
                                        {
                                            LookupProperty lookup = (LookupProperty)pp;
                                            if (lookup.Value != null)
                                            {
                                                pIDS += lookup.Value.Value + "##";
                                                pNames += lookup.Value.name + "##";
                                                pTypes += lookup.Value.type + "##";
                                            }
                                        }
                                    }
                                }

                                // The entries stay in the same order as for customer and lookup:
                                // ids at [2], names at [3] and types at [4], each "##"-terminated
                                // as in the row version.
                                result = new string[] { pName, tName, pIDS, pNames, pTypes };
                            }
                        }
                        break;

                    case "UniqueIdentifierProperty":
                        {
                            UniqueIdentifierProperty pStr = (UniqueIdentifierProperty)p;
                            if (pStr.Value != null)
                            {
                                // The Guid is returned as text.
                                result = new string[] { pName, tName, pStr.Value.Value.ToString() };
                            }
                        }
                        break;
                    #endregion
                }
            }

            return result;
        }

        /// <summary>
        /// Lowercases the requested name before both the check and the fetch, so "AccountId" finds
        /// "accountid". Returns null when no such property exists. A null entity or name throws a
        /// NullReferenceException.
        /// </summary>
        public static Property getDynamicEntityProperty(DynamicEntity dynamicEntity, string property)
        {
            if (dynamicEntity.Properties.Contains(property.ToLower()))
            {
                return dynamicEntity.Properties[property.ToLower()];
            }
            else
            {
                return null;
            }
        }


        public static Property getProperty(string textToCheck, PropertyCollection properties)
        {
            // Works the same way as getDynamicEntityProperty, but on a bare PropertyCollection.
            if (properties.Contains(textToCheck.ToLower()))
                return (Property)properties[textToCheck.ToLower()];
            else
                return null;
        }

        /// <summary>
        /// Unlike the two lookups above, this one compares names exactly, with case, and returns
        /// the first match when names repeat. A null array, or a null element reached before a
        /// match, throws a NullReferenceException.
        /// </summary>
        public static Property getProperty(string textToCheck, Property[] properties)
        {
            foreach (Property p in properties)
            {
                //we have found the one thats being asked for
                //just return it.
                if (p.Name == textToCheck)
                {
                    return p;
                }
            }

            //we didnt find the property.
            return null;
        }//end getProperty()
        
    }
}
