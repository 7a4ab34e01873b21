using System;
using System.Collections;
using System.Data;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Metadata;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.SdkTypeProxy.Metadata;

namespace SyvoNia
{
    public class SoltazoMetadataFunctions
    {
        public SoltazoMetadataFunctions()
        {}

        #region Methods that are modeled on SDK examples

        static public CrmLabel CreateSingleLabel(string value, int languageCode)
        {
            CrmNumber langCode = new CrmNumber();
            langCode.Value = languageCode;
            LocLabel locLabel = new LocLabel();
            locLabel.LanguageCode = langCode;
            locLabel.Label = value;
            CrmLabel label = new CrmLabel();

            label.LocLabels = new LocLabel[] { locLabel };
            return label;
        }

        #endregion

        #region New methods expand, including ones for picklists, status codes, and statecodes
        //  see http://www.microsoft.com/downloads/details.aspx?FamilyID=9D2B6A8F-5A10-448F-90BD-192E58974F78&displaylang=en
        //  topic Consuming Web Services/Metadata/Publishing Entity Customizations/Publishing All Entity Customizations See .NET sample

        static public void publishAllCustomizations(CrmService cs)
        {
            PublishAllXmlRequest req = new PublishAllXmlRequest();
            PublishAllXmlResponse res = (PublishAllXmlResponse)cs.Execute(req);
        }

        static public DataTable RetrieveEntities(MetadataService ms)
        // From http://msdn2.microsoft.com/en-us/library/bb509075.aspx#Y3400
        {
            //  Create a DataTable to hold the list of entities
            DataTable dtEntities = new DataTable();
            dtEntities.Columns.Add("display_name");
            dtEntities.Columns.Add("name");
            dtEntities.Columns.Add("is_primary");
            dtEntities.Columns.Add("metadataid");

            //  Create the request.  Pass EntitiesOnly for the MetadataItems
            //  member so that only the entities themselves are returned
            RetrieveAllEntitiesRequest initialRequest = new RetrieveAllEntitiesRequest();
            initialRequest.MetadataItems = MetadataItems.EntitiesOnly;

            //  Execute the Request
            RetrieveAllEntitiesResponse attributeResp =
                (RetrieveAllEntitiesResponse)ms.Execute(initialRequest);

            //  Get only the importable entities from the metadata array
            //  and add their display name, schema name, custom flag and id to the datatable
            for (int i = 0; i < attributeResp.CrmMetadata.Length; i++)
            {
                EntityMetadata entity =
                    (EntityMetadata)attributeResp.CrmMetadata[i];

                if (entity.IsImportable.Value)
                {
                    DataRowCollection dtERows = dtEntities.Rows;
                    object[] dtRow = new object[4];
                    dtRow[0] = entity.DisplayName.LocLabels[0].Label;
                    dtRow[1] = entity.SchemaName;
                    dtRow[2] = entity.IsCustomEntity.Value;
                    dtRow[3] = entity.MetadataId.Value;
                    dtERows.Add(dtRow);
                    dtEntities.AcceptChanges();
                }
            }
            dtEntities.DefaultView.Sort = "";
            return dtEntities.DefaultView.ToTable();
        }

        static public DataTable RetrieveEntityAttributes(String entityName, MetadataService ms)
        // From http://msdn2.microsoft.com/en-us/library/bb737191.aspx
        {
            //  Create a DataTable to hold the list of attributes
            DataTable dtAttributes = new DataTable(entityName);
            dtAttributes.Columns.Add("display_name");
            dtAttributes.Columns.Add("name");
            dtAttributes.Columns.Add("metadataid");
            dtAttributes.Columns.Add("type");
            dtAttributes.Columns.Add("logical_name");

            //  Create the request.  Pass the entity name and IncludeAttributes
            //  to indicate the entity and its attributes to return
            RetrieveEntityRequest initialRequest = new RetrieveEntityRequest();
            initialRequest.LogicalName = entityName;
            initialRequest.EntityItems = EntityItems.IncludeAttributes;

            //  Execute the RetrieveEntity Metadata Service Request
            RetrieveEntityResponse attributeResp =
                (RetrieveEntityResponse)ms.Execute(initialRequest);

            //  Get the attributes from the returned metadata
            AttributeMetadata[] entityAttributes = attributeResp.EntityMetadata.Attributes;

            //  Loop up the attributes and add them to the data table
            for (int i = 0; i < entityAttributes.Length; i++)
            {
                AttributeMetadata attributeData = entityAttributes[i];

                //  Get only the attributes that can logically be read.
                if (attributeData.ValidForRead.Value)
                {
                    DataRow newRow = dtAttributes.NewRow();
                    newRow["name"] = attributeData.SchemaName;
                    newRow["logical_name"] = attributeData.LogicalName;
                    newRow["metadataid"] = attributeData.MetadataId.Value;
                    newRow["type"] = attributeData.AttributeType.Value;

                    if (attributeData.DisplayName != null)
                    {
                        if (attributeData.DisplayName.UserLocLabel != null)
                        {
                            newRow["display_name"] = attributeData.DisplayName.UserLocLabel.Label;
                        }
                    }

                    dtAttributes.Rows.Add(newRow);
                }
            }
            DataView dvAttrs = dtAttributes.DefaultView;
            dvAttrs.Sort = "display_name";
            return dvAttrs.ToTable();
        }

        public DataTable getPickListOptions(string attributeName, string entityLogicalName, MetadataService ms)
//          from http://msdn2.microsoft.com/en-us/library/bb798811.aspx
        {
            DataTable dtOptions = new DataTable();
            dtOptions.Columns.Add("labelUSenglish");
            dtOptions.Columns.Add("value");

            RetrieveAttributeRequest req = new RetrieveAttributeRequest();
            req.EntityLogicalName = entityLogicalName.ToLower();
            req.LogicalName = attributeName.ToLower();
            RetrieveAttributeResponse res = (RetrieveAttributeResponse)ms.Execute(req);
            AttributeMetadata attr = res.AttributeMetadata;
            PicklistAttributeMetadata plam = (PicklistAttributeMetadata)attr;

            foreach (Option o in plam.Options)
            {
                DataRow r = dtOptions.NewRow();
                r["labelUSenglish"] = o.Label.UserLocLabel.Label.ToString();
                r["value"] = o.Value.Value;
                dtOptions.Rows.Add(r);
            }
            return dtOptions;
        }

        static public DataTable getStatusOptions(string attributeName, string entityLogicalName, MetadataService ms)
        {
            DataTable dtOptions = new DataTable();
            dtOptions.Columns.Add("labelUSenglish");
            dtOptions.Columns.Add("value");

            RetrieveAttributeRequest req = new RetrieveAttributeRequest();
            req.EntityLogicalName = entityLogicalName.ToLower();
            req.LogicalName = attributeName.ToLower();
            RetrieveAttributeResponse res = (RetrieveAttributeResponse)ms.Execute(req);
            AttributeMetadata attr = res.AttributeMetadata;
            StatusAttributeMetadata stam = (StatusAttributeMetadata)attr;

            foreach (Option o in stam.Options)
            {
                DataRow r = dtOptions.NewRow();
                r["labelUSenglish"] = o.Label.UserLocLabel.Label.ToString();
                r["value"] = o.Value.Value;
                dtOptions.Rows.Add(r);
            }

            return dtOptions;
        }

        static public DataTable getStateCodeOptions(string attributeName, string entityLogicalName, MetadataService ms)
        {
            DataTable dtOptions = new DataTable();
            dtOptions.Columns.Add("labelUSenglish");
            dtOptions.Columns.Add("value");

            RetrieveAttributeRequest req = new RetrieveAttributeRequest();
            req.EntityLogicalName = entityLogicalName.ToLower();
            req.LogicalName = attributeName.ToLower();
            RetrieveAttributeResponse res = (RetrieveAttributeResponse)ms.Execute(req);
            AttributeMetadata attr = res.AttributeMetadata;
            StateAttributeMetadata stam = (StateAttributeMetadata)attr;

            foreach (Option o in stam.Options)
            {
                DataRow r = dtOptions.NewRow();
                r["labelUSenglish"] = o.Label.UserLocLabel.Label.ToString();
                r["value"] = o.Value.Value;
                dtOptions.Rows.Add(r);
            }

            return dtOptions;
        }

        public ArrayList getLookupType(string entityLogicalName, string attrName, MetadataService ms)
        {
            RetrieveAttributeRequest req = new RetrieveAttributeRequest();
            req.EntityLogicalName = entityLogicalName;
            req.LogicalName = attrName;
            RetrieveAttributeResponse res = (RetrieveAttributeResponse)ms.Execute(req);
            AttributeMetadata attr = res.AttributeMetadata;
            ArrayList list = ((LookupAttributeMetadata)attr).Targets;
            ArrayList arrayList = new ArrayList();
            foreach (object item in list)
            {
                arrayList.Add(item);
            }
            // Actually sorts, does not reverse.
            arrayList.Sort();
            return arrayList;
        }

        #endregion

        #region Additional new methods, for custom entities and attributes
        //  For the "official" samples, see http://www.microsoft.com/downloads/details.aspx?FamilyID=64BC75C9-76FB-41F3-8F8C-1CCA85E95FA9&displaylang=en
        //  The CustomEntities sample includes several ways to create attributes as well as entities

        /// <summary> full featured method to create an attribute corrospondent to a database emtry, one method detail seen as
        /// UI detail hidden from the client</summary>
        /// <param name="entityName">logical column name of the entity (table) in the database 'organization' to contain a new column</param>
        /// <param name="attrDisplayName">user friendly name of the attribute (column) as it should display within the CRM UI</param>
        /// <param name="languageCode">language code indicating the locale ID associated with the display name</param>
        /// <param name="attrSchemaName">logical name of the attribute (column) such as could be coordinated with a SQL equivalent</param>
        /// <param name="attrType">desired attribute data type when considering how this data could best be sub-divided as a CRM attribute  </param>
        /// <param name="attrRequiredLevel">options of no preference, required, recommended or read-only </param>
        static public Guid createAttribute(string entityName, string attrDisplayName, int languageCode, string attrSchemaName, 
            AttributeType attrType, string attr_Req_Level, AttributeRequiredLevel attrRequiredLevel, MetadataService metadataService)
        {
            AttributeMetadata attribute = new AttributeMetadata();

            //  Set the type of the new column
            attribute.AttributeType = new CrmAttributeType(attrType);


            //  Display name of the column
            CrmLabel attributeDisplayName = new CrmLabel();
            attributeDisplayName.UserLocLabel =
                new LocLabel(attrDisplayName, new CrmNumber(languageCode));
            attribute.DisplayName = attributeDisplayName;


            //  Is this a custom column?
            attribute.IsCustomField = new CrmBoolean(true);

            //  If this column required?
            attribute.RequiredLevel = new CrmAttributeRequiredLevel(attrRequiredLevel);

            // Specify a meaningful schema name, not just a default name, to distinguish data columns with higher level  
            // granularity detail from the more generic 'custom' identifier
            attribute.SchemaName = attrSchemaName;

            //  Is this column available for Create and Read and Update?
            attribute.ValidForCreate = new CrmBoolean(true);
            attribute.ValidForRead = new CrmBoolean(true);
            attribute.ValidForUpdate = new CrmBoolean(true);

            //  Create the request
            CreateAttributeRequest createAttRequest = new CreateAttributeRequest();
            createAttRequest.EntityName = entityName;
            createAttRequest.Attribute = attribute;

            // Execute the request
            CreateAttributeResponse createAttResponse =
                (CreateAttributeResponse)metadataService.Execute(createAttRequest);

            return (createAttResponse.AttributeId.Value);
        }


        static public Guid createEntity(string entityDisplayName,
            int languageCode, string entityCollectionName, string entityName, string entityDescription,
            OwnershipTypes entityOwnershipType, StringAttributeMetadata entityPrimaryAttribute, Boolean hasActivity, Boolean hasNotes,
            MetadataService metadataService, CrmService crmService)
        {
            //  Create a new entity
            EntityMetadata metadata = new EntityMetadata();


            //  Set the display (singular) name of the entity
            metadata.DisplayName = CreateSingleLabel(entityDisplayName, languageCode);


            //  Set the plural name of the entity
            metadata.DisplayCollectionName =
                CreateSingleLabel(entityCollectionName, languageCode);

            
            //  Set the description of the entity
            metadata.Description =
                CreateSingleLabel(entityDescription, languageCode);

                metadata.SchemaName = entityName;

            //  Set the ownership of the entity
            metadata.OwnershipType =
                new CrmOwnershipTypes(entityOwnershipType);


            //  Create the request
            CreateEntityRequest createEntity = new CreateEntityRequest();
            createEntity.Entity = metadata;

            //  Whether the entity will have activities
            createEntity.HasActivities = hasActivity;

            //  Whether the entity will have notes
            createEntity.HasNotes = hasNotes;

            //  Assign the primary attribute to the request
            createEntity.PrimaryAttribute = entityPrimaryAttribute;

            CreateEntityResponse createEntityResponse = (CreateEntityResponse)metadataService.Execute(createEntity);


            //  Publish all customizations
            publishAllCustomizations(crmService);


            return (createEntityResponse.EntityId.Value);
        }



        #endregion

    }
}
