/*
 * Wraps the Dynamics CRM SDK web service in helpers that build a request, send it through the
 * CrmService passed in, and return the result as an id, a bool, an entity or a DataTable. Create,
 * update, delete, retrieve, association and ownership calls sit beside sales and service
 * operations such as winning opportunities and quotes, cancelling orders and contracts, and
 * closing, cancelling or reopening cases. Every method that returns a DataTable asks for dynamic
 * entities and hands the collection to prepareDataTablefromBEC. That method builds the columns
 * from entity metadata on first use through prepareDataTableforEntity, then appends one row per
 * record. The query builders at the end put together filters and query expressions for callers.
 * Failure handling differs by method: some throw, while others return false or null.
 */
using System;
using System.Data;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.SdkTypeProxy.Metadata;
using Microsoft.Crm.Sdk.Query;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;

namespace SyvoNia
{
    /// <summary>
    /// Keeps no state of its own: every method receives the CrmService, and where rows become
    /// DataTables the MetadataService, from the caller. Most members are static, but
    /// retrieveEntityGuidusingAttributeValue and RetrieveRecordsbyAttributeValue are instance
    /// methods, so calling them needs an object of this class.
    /// </summary>
    public class SoltazoCRMFunctions
    {
        /// <summary>
        /// Builds an untyped DynamicEntity of the named type from the property list, sends it in a
        /// CreateRequest and returns the id the server assigned. When oService is null, nothing is
        /// sent and Guid.Empty comes back, so callers should read Guid.Empty as "not created".
        /// Unlike the update method below, the entity name is passed exactly as given, not
        /// lower-cased.
        /// </summary>
        public static Guid CreateRecordinCRM(string entityName, ArrayList oArr, CrmService oService)
        {
            Guid CreatedGuid = Guid.Empty;

            if (oService != null)
            {
                DynamicEntity entityCreated = new DynamicEntity();
                entityCreated.Name = entityName;

                #region Copy values for property

                // Every item in oArr must be a Property subclass; any other object stops the loop
                // with an InvalidCastException before any request is sent. An empty list still
                // sends a create that carries no property values.
                for (int count = 0; count < oArr.Count; count++)
                {
                    entityCreated.Properties.Add((Property)oArr[count]);
                }
                #endregion

                TargetCreateDynamic target = new TargetCreateDynamic();
                target.Entity = entityCreated;

                CreateRequest create = new CreateRequest();
                create.Target = target;

                // Server errors are not caught here and reach the caller; only a null service is
                // turned into the Guid.Empty result.
                CreateResponse createresponse = (CreateResponse)oService.Execute(create);

                CreatedGuid = createresponse.id;
            }

            return CreatedGuid;
        }

        /// <summary>
        /// Sends the given properties as an update to a record of the named entity. Returns true
        /// once Execute returns, and false only when oService is null. Nothing here sets an id, so
        /// the record to change is identified only through the properties in oArr, and the key of
        /// the target record has to be among them.
        /// </summary>
        public static bool UpdateRecordinCRM(string entityName, ArrayList oArr, CrmService oService)
        {
            if (oService != null)
            {
                DynamicEntity entityUpdated = new DynamicEntity();
                entityUpdated.Name = entityName.ToLower();

                #region Copy values for property

                for (int count = 0; count < oArr.Count; count++)
                {
                    entityUpdated.Properties.Add((Property)oArr[count]);
                }
                #endregion

                TargetUpdateDynamic target = new TargetUpdateDynamic();
                target.Entity = entityUpdated;

                UpdateRequest update = new UpdateRequest();
                update.Target = target;

                // The response is discarded, and a failed update throws instead of returning
                // false, so false always means "no service" and never "update rejected".
                oService.Execute(update);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Deletes through the CrmService.Delete shortcut. crmId must be a Guid string the Guid
        /// constructor accepts; otherwise a FormatException is thrown before any call. The entity
        /// name is not lower-cased here.
        /// </summary>
        public static void deleteRecord(string entityName, string crmId, CrmService oService)
        {
            oService.Delete(entityName, new Guid(crmId));
        }


        /// <summary>
        /// Has the same effect as deleteRecord, but goes through a DeleteRequest with a dynamic
        /// target and takes the id already parsed as a Guid, so no parsing can fail here.
        /// </summary>
        public static void deleteRecordFromCRM(string entityName, Guid crmId, CrmService oService)
        {
            TargetDeleteDynamic target = new TargetDeleteDynamic();
            target.EntityId = crmId;
            target.EntityName = entityName;

            DeleteRequest delete = new DeleteRequest();
            delete.Target = target;

            oService.Execute(delete);
        }


        /// <summary>
        /// Returns the record with the requested columns, or null when anything fails. A malformed
        /// EntityId, a missing record and a service error are all swallowed alike, so a null result
        /// does not tell the caller which one happened.
        /// </summary>
        public static BusinessEntity retrieveRecord(string entityName, string EntityId, ColumnSetBase oColumnSet, CrmService oService)
        {
            BusinessEntity Entity = null;
            try
            {
                Entity = oService.Retrieve(entityName.ToLower(), new Guid(EntityId), oColumnSet);
            }
            catch
            {
            }

            return Entity;
        }


        /// <summary>
        /// Like retrieveRecord, but asks for a DynamicEntity so the result can be read property by
        /// property through its Properties collection. Any failure, including a malformed id,
        /// yields null.
        /// </summary>
        public static DynamicEntity retrieveDynamicRecord(string entityName, string EntityId, ColumnSetBase oColumnSet, CrmService oService)
        {
            DynamicEntity Entity = null;
            try
            {

                TargetRetrieveDynamic target = new TargetRetrieveDynamic();
                target.EntityId = new Guid(EntityId);
                target.EntityName = entityName.ToLower();

                RetrieveRequest retrieve = new RetrieveRequest();
                retrieve.Target = target;
                retrieve.ColumnSet = oColumnSet;
                // Without this flag the response would carry a typed entity, and the cast to
                // DynamicEntity below would fail inside the try, giving null.
                retrieve.ReturnDynamicEntities = true;

                RetrieveResponse response = (RetrieveResponse)oService.Execute(retrieve);
                Entity = (DynamicEntity)response.BusinessEntity;
            }
            catch
            {
            }

            return Entity;
        }

        /// <summary>
        /// Finds the first record of entityName whose attribute equals attributevalue and returns
        /// its primary key, or Guid.Empty when nothing matches. The key is read from the property
        /// named entityName + "id"; for example, entityName "contact" reads the property
        /// "contactid". The attribute name is lower-cased before querying, but the entity name is
        /// used as given.
        /// </summary>
        public Guid retrieveEntityGuidusingAttributeValue(string entityName, string attribute, string attributevalue, CrmService oService)
        {
            // Create the query object.
            Microsoft.Crm.Sdk.Query.QueryByAttribute query = new Microsoft.Crm.Sdk.Query.QueryByAttribute();
            // All columns are requested, although only the primary key is read from the result.
            query.ColumnSet = new Microsoft.Crm.Sdk.Query.AllColumns();

            // Define the entity to return.
            query.EntityName = entityName;

            // Set the attribute, and value to search.
            // The search value must match the attribute type. 
            // For example, for the lastname attribute, 
            // it must match a string such as "Parker", as shown here.
            query.Attributes = new string[] { attribute.ToLower() };
            query.Values = new object[] { attributevalue };

            // Execute the query.

            RetrieveMultipleRequest req = new RetrieveMultipleRequest();
            req.Query = query;
            req.ReturnDynamicEntities = true;
            // Errors from the service are not caught; they propagate to the caller rather than
            // producing Guid.Empty.
            RetrieveMultipleResponse response = (RetrieveMultipleResponse)oService.Execute(req);
            BusinessEntityCollection entityCollection = response.BusinessEntityCollection;

            int cntValCollection = entityCollection.BusinessEntities.Count;
            // The loop returns on its first pass, so when several records match, only the first
            // one the server lists is used. No order is set on the query, so which record that is
            // depends on the server.
            for (int i = 0; i < cntValCollection; i++)
            {
                DynamicEntity oEntity = (DynamicEntity)entityCollection.BusinessEntities[i];
                KeyProperty crmId = (KeyProperty)CRMProperties.getDynamicEntityProperty(oEntity, entityName + "id");
                // KeyProperty.Value is a Key whose own Value is the Guid returned.
                return crmId.Value.Value;

            }
            return Guid.Empty;
        }

        /// <summary>
        /// Runs a query on one attribute value and turns the matching records, with the columns in
        /// oColumnSet, into a DataTable laid out from the entity's metadata. Returns null rather
        /// than an empty table when nothing matches. Unlike retrieveEntityGuidusingAttributeValue,
        /// the attribute name is used without lower-casing.
        /// </summary>
        public DataTable RetrieveRecordsbyAttributeValue(string entityName, string attribute, string attributevalue, ColumnSet oColumnSet, CrmService oService, MetadataService oMetadata)
        {
            DataTable entityDataTable = null;
            // Create the query object.
            QueryByAttribute query = new QueryByAttribute();

            // Define the entity to return.
            query.EntityName = entityName;

            // Set the attribute, and value to search.
            // The search value must match the attribute type. 
            // For example, for the lastname attribute, 
            // it must match a string such as "Parker", as shown here.
            query.Attributes = new string[] { attribute };
            query.Values = new object[] { attributevalue };


            query.ColumnSet = oColumnSet;

            RetrieveMultipleRequest req = new RetrieveMultipleRequest();
            req.Query = query;
            req.ReturnDynamicEntities = true;
            RetrieveMultipleResponse response = (RetrieveMultipleResponse)oService.Execute(req);
            BusinessEntityCollection entityCollection = response.BusinessEntityCollection;

            int cntValCollection = entityCollection.BusinessEntities.Count;
            // The loop body runs at most once. prepareDataTablefromBEC converts the whole
            // collection in one call, so the loop only serves to skip that call, and the metadata
            // lookup it triggers, when the collection is empty.
            for (int i = 0; i < cntValCollection; i++)
            {
                entityDataTable = prepareDataTablefromBEC(entityName, entityCollection, entityDataTable, oMetadata);
                break;
            }
            return entityDataTable;
        }

        /// <summary>
        /// Reads records of entityName that match oCriteria, with all columns and the newest
        /// createdon first, into one DataTable. pageSize chooses between one page and every page. A
        /// value of -1 or anything above 5000 fetches every page, 5000 records at a time, so
        /// pageSize 12000 returns all matches, not 12000. Any other value fetches a single page of
        /// that size, so 200 returns at most the newest 200. Returns null when no record is found.
        /// </summary>
        public static DataTable retrieveRecords(string entityName, CrmService oService, MetadataService oMetadata, FilterExpression oCriteria, int pageSize)
        {
            DataTable entityDataTable = null;
            QueryExpression query = new QueryExpression();
            query.ColumnSet = new AllColumns();
            query.EntityName = entityName.ToLower();
            // With createdon descending, a single-page call returns the most recently created
            // records rather than an arbitrary slice.
            query.AddOrder("createdon", OrderType.Descending);

            // With null criteria the query has no filter and matches every record of the entity.
            if (oCriteria != null)
                query.Criteria = oCriteria;
            bool iterateAllRecords = false;


            int recordsToRetrieve = pageSize;

            if (pageSize == -1)
            {
                iterateAllRecords = true;
            }
            else if (pageSize > 5000)
            {
                iterateAllRecords = true;
            }

            if (iterateAllRecords)
            {
                // 5000 is the page size used whenever every page is fetched, regardless of how
                // large the requested pageSize was.
                recordsToRetrieve = 5000;
            }

            // pageNumber doubles as the loop control: the loop runs again while it is non-zero,
            // and each branch below sets it to 0 to stop.
            string pagingCookie = null;
            int pageNumber = 1;
            do
            {
                PagingInfo pInfo = new PagingInfo();
                pInfo.Count = recordsToRetrieve;
                pInfo.PageNumber = pageNumber;
                // The cookie is null on the first request; after that, the cookie from the
                // previous response is sent back together with the next page number.
                pInfo.PagingCookie = pagingCookie;

                query.PageInfo = pInfo;

                RetrieveMultipleResponse result = executeRetrieveMultipleQuery(query, oService);

                BusinessEntityCollection pBECollection = result.BusinessEntityCollection;

                if (iterateAllRecords)
                {
                    // When MoreRecords is true, the next page number and the returned cookie are
                    // kept for the next pass; when false, the loop ends after this page is
                    // converted.
                    bool queryMoreRecords = result.BusinessEntityCollection.MoreRecords;

                    if (queryMoreRecords)
                    {
                        pageNumber += 1;
                        pagingCookie = result.BusinessEntityCollection.PagingCookie;
                    }
                    else
                    {
                        pageNumber = 0;
                    }

                }
                else
                {
                    // Single-page mode stops after the first request, even if the server reports
                    // that more records exist.
                    pageNumber = 0;
                }

                int cntValCollection = pBECollection.BusinessEntities.Count;
                // At most one pass. The call converts the whole page and is handed the table from
                // earlier pages, so rows from every page build up in the same DataTable, whose
                // columns are created on the first non-empty page.
                for (int i = 0; i < cntValCollection; i++)
                {
                    entityDataTable = prepareDataTablefromBEC(entityName, pBECollection, entityDataTable, oMetadata);
                    break;
                }


            }
            while (pageNumber != 0);

            return entityDataTable;
        }

        /// <summary>
        /// Used by retrieveRecords. It always asks for dynamic entities, which
        /// prepareDataTablefromBEC relies on when it casts each result to DynamicEntity. Service
        /// errors propagate.
        /// </summary>
        public static RetrieveMultipleResponse executeRetrieveMultipleQuery(QueryExpression oQuery, CrmService oService)
        {
            RetrieveMultipleRequest request = new RetrieveMultipleRequest();

            request.Query = oQuery;
            request.ReturnDynamicEntities = true;

            RetrieveMultipleResponse result = (RetrieveMultipleResponse)oService.Execute(request);

            return result;
        }


        /// <summary>
        /// Links two existing records through the named relationship. Both ids are parsed with the
        /// Guid constructor, so a malformed id throws FormatException before any request is sent.
        /// The entity and relationship names are lower-cased before sending, and server errors are
        /// not caught.
        /// </summary>
        public static void associateRecords(string relationshipname, string record1Id, string record1EntityName, string record2Id, string record2EntityName, CrmService oService)
        {
            // Create a reference to the first record (a.k.a. Moniker)
            Moniker moniker1 = new Moniker();
            moniker1.Id = new Guid(record1Id);
            moniker1.Name = record1EntityName.ToLower();

            // Create a reference to the second record
            Moniker moniker2 = new Moniker();
            moniker2.Id = new Guid(record2Id);
            moniker2.Name = record2EntityName.ToLower();

            // Create the request object
            AssociateEntitiesRequest associate = new AssociateEntitiesRequest();

            // Set the properties of the request object
            associate.Moniker1 = moniker1;
            associate.Moniker2 = moniker2;
            associate.RelationshipName = relationshipname.ToLower();

            // Execute the request
            oService.Execute(associate);
        }

        /// <summary>
        /// The counterpart of associateRecords, with the same argument handling, but it sends a
        /// DisassociateEntitiesRequest to remove the link between the two records.
        /// </summary>
        public static void disAssociateRecords(string relationshipname, string recordId1, string recordEntityName1, string recordId2, string recordEntityName2, CrmService oService)
        {
            // Create a reference to the first record (a.k.a. Moniker)
            Moniker moniker1 = new Moniker();
            moniker1.Id = new Guid(recordId1);
            moniker1.Name = recordEntityName1.ToLower();

            // Create a reference to the second record
            Moniker moniker2 = new Moniker();
            moniker2.Id = new Guid(recordId2);
            moniker2.Name = recordEntityName2.ToLower();

            // Create the request object
            DisassociateEntitiesRequest disassociate = new DisassociateEntitiesRequest();

            // Set the properties of the request object
            disassociate.Moniker1 = moniker1;
            disassociate.Moniker2 = moniker2;
            disassociate.RelationshipName = relationshipname.ToLower();

            // Execute the request
            oService.Execute(disassociate);
        }

        /// <summary>
        /// Assigns the record to the principal userId. The target is a TargetOwnedTask, so recordId
        /// is sent as the id of a task record. The principal's Type is not set, so it keeps the
        /// SecurityPrincipal default value.
        /// </summary>
        public static void changeOwnerforaRecord(string recordId, string userId, CrmService oService)
        {

            SecurityPrincipal userIdvalue = new SecurityPrincipal();
            userIdvalue.PrincipalId = new Guid(userId);

            // Create the target
            TargetOwnedTask target = new TargetOwnedTask();
            target.EntityId = new Guid(recordId);

            AssignRequest assign = new AssignRequest();
            assign.Assignee = userIdvalue;
            assign.Target = target;

            // Failures are rethrown with their original stack, so callers see every service error,
            // including a rejected assignment.
            try
            {
                // Execute the request.
                AssignResponse response = (AssignResponse)oService.Execute(assign);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the server's answer about the identity the service connection runs as, such as
        /// its user id, for callers to read. Errors propagate.
        /// </summary>
        public static WhoAmIResponse executeWhoAmIRequest(CrmService oService)
        {
            // Create the request.
            WhoAmIRequest whoAmIRequest = new WhoAmIRequest();

            // Execute the request.
            WhoAmIResponse response = (WhoAmIResponse)
                oService.Execute(whoAmIRequest);
            return response;
        }

        #region crmutil

        /// <summary>
        /// Locks pricing on the invoice and reports the outcome only as a bool. Every failure,
        /// including a malformed invoiceId, becomes false with no detail kept.
        /// </summary>
        public static bool lockInvoicePrice(string invoiceId, CrmService oService)
        {
            try
            {
                // Create the request
                LockInvoicePricingRequest lockInvoicePrice = new LockInvoicePricingRequest();

                // Set the properties of the request
                lockInvoicePrice.InvoiceId = new Guid(invoiceId);

                // Execute the request
                LockInvoicePricingResponse response = (LockInvoicePricingResponse)oService.Execute(lockInvoicePrice);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Passes the address string and the object type codes to the server's email resolution and
        /// returns the matching records. The type codes limit which record types the server
        /// searches. Errors propagate.
        /// </summary>
        public static Microsoft.Crm.Sdk.DynamicEntity[] ResolveEmailAddress(string emailAddress,
            int[] objectTypeCodes, CrmService oService)
        {
            // Create the request object
            ResolveEmailAddressRequest resolveEmailAddress = new ResolveEmailAddressRequest();

            // Set the properties of the request object
            resolveEmailAddress.EmailAddresses = emailAddress;
            resolveEmailAddress.ObjectTypeCodes = objectTypeCodes;

            // Execute the request
            ResolveEmailAddressResponse response = (ResolveEmailAddressResponse)
                oService.Execute(resolveEmailAddress);
            return response.Entities;
        }

        /// <summary>
        /// Reads the members of a team, with all their columns, into a DataTable laid out from the
        /// systemuser metadata. Returns null when the team has no members. The team id must parse
        /// as a Guid, or a FormatException is thrown.
        /// </summary>
        public static DataTable getMembersofTeam(string teamId, CrmService oService, MetadataService oMetaData)
        {
            DataTable dt = null;

            RetrieveMembersTeamRequest membersTeam = new RetrieveMembersTeamRequest();
            membersTeam.ReturnDynamicEntities = true;
            membersTeam.MemberColumnSet = new Microsoft.Crm.Sdk.Query.AllColumns();
            membersTeam.EntityId = new Guid(teamId);

            // Execute the request
            RetrieveMembersTeamResponse response = (RetrieveMembersTeamResponse)
                oService.Execute(membersTeam);

            // The loop runs at most once, only to skip the conversion when the team has no
            // members; the whole collection is converted in that one call.
            int cntValCollection = response.BusinessEntityCollection.BusinessEntities.Count;
            for (int i = 0; i < cntValCollection; i++)
            {
                dt = prepareDataTablefromBEC("systemuser", response.BusinessEntityCollection, dt, oMetaData);
                break;
            }
            return dt;
        }

        /// <summary>
        /// Asks what access rights the given user or team, chosen by principalType, holds on one
        /// record of targetEntity, and returns the raw response for the caller to read. Both ids go
        /// through the Guid constructor before the request is built.
        /// </summary>
        public static RetrievePrincipalAccessResponse retrievePermissionsOfUserorTeamonRecord(Microsoft.Crm.Sdk.SecurityPrincipalType principalType,
            string principalId, string targetEntity, string targetEntityId, CrmService oService)
        {
            SecurityPrincipal userIdvalue = new SecurityPrincipal();
            userIdvalue.Type = principalType;
            userIdvalue.PrincipalId = new Guid(principalId);

            // Create the target
            TargetOwnedDynamic target = new TargetOwnedDynamic();
            target.EntityId = new Guid(targetEntityId);
            target.EntityName = targetEntity;

            RetrievePrincipalAccessRequest retrieveAccess = new RetrievePrincipalAccessRequest();
            retrieveAccess.Principal = userIdvalue;
            retrieveAccess.Target = target;


            // Execute the request.
            RetrievePrincipalAccessResponse response =
                (RetrievePrincipalAccessResponse)oService.Execute(retrieveAccess);
            return response;
        }

        /// <summary>
        /// Returns the privileges the user holds through its roles, as the server lists them. A
        /// malformed UserId throws before the request is sent.
        /// </summary>
        public static RolePrivilege[] getUserPrevileges(string UserId, CrmService oService)
        {
            // Create the request.
            RetrieveUserPrivilegesRequest userPriv = new RetrieveUserPrivilegesRequest();
            userPriv.UserId = new Guid(UserId);

            // Execute the request.
            RetrieveUserPrivilegesResponse response = 
                (RetrieveUserPrivilegesResponse) oService.Execute(userPriv);
            return response.RolePrivileges;
        }

        /// <summary>
        /// Reads the settings record of one user with every column. Because ReturnDynamicEntities
        /// is set, the BusinessEntity returned is a DynamicEntity.
        /// </summary>
        public static Microsoft.Crm.Sdk.BusinessEntity getUserSettingsforUser(string userId, CrmService oService)
        {
            // Create the request.
            RetrieveUserSettingsSystemUserRequest request =
                new RetrieveUserSettingsSystemUserRequest();
            request.ColumnSet = new Microsoft.Crm.Sdk.Query.AllColumns();
            request.ReturnDynamicEntities = true;
            request.EntityId = new Guid(userId);


            // Execute the request.
            RetrieveUserSettingsSystemUserResponse response =
                (RetrieveUserSettingsSystemUserResponse)
                oService.Execute(request);
            return response.BusinessEntity;
        }

        /// <summary>
        /// Gathers records of QueryEntity that are related to the record entityId of type
        /// entityName, with all columns, and converts them into a DataTable. Unlike the other table
        /// readers, the conversion runs even for an empty result, so this returns a table with
        /// columns and no rows instead of null.
        /// </summary>
        public static DataTable targetRollupDynamic(string entityId, string entityName, string QueryEntity,
            CrmService oService, MetadataService oMetadata)
        {

            DataTable dt = null;

            QueryExpression query = new QueryExpression();
            // The name is lower-cased here and again when laying out the table, so the query and
            // the table layout use the same entity name.
            query.EntityName = QueryEntity.ToLower();
            query.ColumnSet = new Microsoft.Crm.Sdk.Query.AllColumns();

            TargetRollupDynamic target = new TargetRollupDynamic();
            target.EntityId = new Guid(entityId);
            target.EntityName = entityName;
            target.Query = query;

            RollupRequest roll = new RollupRequest();
            roll.Target = target;
            roll.ReturnDynamicEntities = true;
            roll.RollupType = Microsoft.Crm.Sdk.RollupType.Related;

            // Execute the request
            RollupResponse response = (RollupResponse)oService.Execute(roll);
            BusinessEntityCollection beCollection = response.BusinessEntityCollection;


            dt = prepareDataTablefromBEC(QueryEntity.ToLower(), beCollection, dt, oMetadata);
            return dt;
        }

        /// <summary>
        /// Runs the same rollup with a query built by the caller. Here QueryEntity only decides the
        /// table's columns through the metadata, while query alone decides which records come back,
        /// so the two should name the same entity for the properties to find their columns.
        /// </summary>
        public static DataTable targetRollupDynamic(string entityId, string entityName, string QueryEntity,
QueryExpression query, CrmService oService, MetadataService oMetadata)
        {

            DataTable dt = null;

            TargetRollupDynamic target = new TargetRollupDynamic();
            target.EntityId = new Guid(entityId);
            target.EntityName = entityName;
            target.Query = query;

            RollupRequest roll = new RollupRequest();
            roll.Target = target;
            roll.ReturnDynamicEntities = true;
            roll.RollupType = Microsoft.Crm.Sdk.RollupType.Related;

            // Execute the request
            RollupResponse response = (RollupResponse)oService.Execute(roll);
            BusinessEntityCollection beCollection = response.BusinessEntityCollection;

            dt = prepareDataTablefromBEC(QueryEntity.ToLower(), beCollection, dt, oMetadata);
            return dt;
        }

        /// <summary>
        /// Cancels the contract as of cancelTime. The date reaches CrmDateTime in the "s" pattern
        /// yyyy-MM-ddTHH:mm:ss, which carries no time-zone offset. A malformed crmId or a server
        /// error throws to the caller.
        /// </summary>
        public static void cancelContract(string crmId, DateTime cancelTime, CrmService oService)
        {
            CancelContractRequest request = new CancelContractRequest();
            request.CancelDate = new CrmDateTime(cancelTime.ToString("s"));
            request.ContractId = new Guid(crmId);
            request.Status = -1;
            oService.Execute(request);
        }

        /// <summary>
        /// Renews the contract and returns the new contract record, which is a DynamicEntity
        /// because ReturnDynamicEntities is set. includeCanceledLines is passed through to decide
        /// whether cancelled lines are included.
        /// </summary>
        public static Microsoft.Crm.Sdk.BusinessEntity renewContract(string crmId, bool includeCanceledLines, CrmService oService)
        {
            RenewContractRequest request = new RenewContractRequest();
            request.ContractId = new Guid(crmId);
            request.IncludeCanceledLines = includeCanceledLines;
            request.ReturnDynamicEntities = true;
            request.Status = -1;

            RenewContractResponse response = (RenewContractResponse)oService.Execute(request);
            return response.BusinessEntity;
        }

        /// <summary>
        /// Marks the opportunity as won by sending a completed opportunityclose activity that
        /// carries the revenue, end time and text. Returns true when the request goes through and
        /// false on any failure, including a malformed opportunityId, because parsing happens
        /// inside the try.
        /// </summary>
        public static bool WinOpportunity(string opportunityId,
            string subject, string description, decimal actualRevenue, Guid competitorId, DateTime actualEndtime, CrmService oService)
        {
            try
            {
                opportunityclose oppClose = new opportunityclose();
                oppClose.opportunityid = new Lookup("opportunity", new Guid(opportunityId));
                oppClose.statuscode = new Microsoft.Crm.Sdk.Status(-1);
                oppClose.subject = subject;
                oppClose.description = description;
                oppClose.actualrevenue = new CrmMoney(actualRevenue);
                // Guid.Empty means "no competitor": the lookup is then left unset instead of
                // pointing at an empty id.
                if (competitorId != Guid.Empty)
                {
                    oppClose.competitorid = new Lookup("competitor", competitorId);
                }
                // The "s" format gives yyyy-MM-ddTHH:mm:ss without an offset; this is the string
                // CrmDateTime is built from here and in the other close methods.
                oppClose.actualend = new CrmDateTime(actualEndtime.ToString("s"));

                //Set the State of the Opportunity close activity to Completed
                OpportunityCloseStateInfo stateInfo = new OpportunityCloseStateInfo();
                stateInfo.Value = OpportunityCloseState.Completed;
                oppClose.statecode = stateInfo;

                //Create Request object
                WinOpportunityRequest winOpp = new WinOpportunityRequest();
                winOpp.OpportunityClose = oppClose;
                winOpp.Status = -1;
                //Execute the Request
                oService.Execute(winOpp);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Marks the quote as won with a completed quoteclose activity that records the quote
        /// number, end time and text. Any failure, including a malformed quoteId, returns false.
        /// </summary>
        public static bool WinQuote(string quoteId, string quoteNumber,
            string subject, string description, DateTime actualEndtime, CrmService oService)
        {
            try
            {
                quoteclose quClose = new quoteclose();
                quClose.quoteid = new Lookup("quote", new Guid(quoteId));
                quClose.statuscode = new Microsoft.Crm.Sdk.Status(-1);
                quClose.subject = subject;
                quClose.description = description;
                quClose.quotenumber = quoteNumber;
                quClose.actualend = new CrmDateTime(actualEndtime.ToString("s"));

                //Set the State of the Quote close activity to Completed
                QuoteCloseStateInfo stateInfo = new QuoteCloseStateInfo();
                stateInfo.Value = QuoteCloseState.Completed;
                quClose.statecode = stateInfo;

                //Create Request object
                WinQuoteRequest winQu = new WinQuoteRequest();
                winQu.QuoteClose = quClose;
                winQu.Status = -1;
                //Execute the Request
                oService.Execute(winQu);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the same activity as WinQuote, but sends it as a CloseQuoteRequest with the close
        /// state chosen by the caller instead of always Completed. Any failure returns false.
        /// </summary>
        public static bool closeQuote(string quoteId, string quoteNumber,
            string subject, string description, DateTime actualEndtime, QuoteCloseState state, CrmService oService)
        {
            try
            {
                quoteclose quClose = new quoteclose();
                quClose.quoteid = new Lookup("quote", new Guid(quoteId));
                quClose.statuscode = new Microsoft.Crm.Sdk.Status(-1);
                quClose.subject = subject;
                quClose.description = description;
                quClose.quotenumber = quoteNumber;
                quClose.actualend = new CrmDateTime(actualEndtime.ToString("s"));

                //Set the State of the Quote close activity
                QuoteCloseStateInfo stateInfo = new QuoteCloseStateInfo();
                stateInfo.Value = state;
                quClose.statecode = stateInfo;

                //Create Request object
                CloseQuoteRequest winQu = new CloseQuoteRequest();
                winQu.QuoteClose = quClose;
                winQu.Status = -1;
                //Execute the Request
                oService.Execute(winQu);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Cancels the sales order through an orderclose activity in the Canceled state. There is
        /// no try block, so a malformed orderId or a server error throws to the caller.
        /// </summary>
        public static void cancelOrder(string orderId, string orderNumber,
            string subject, string description, DateTime actualEndtime, CrmService oService)
        {

            orderclose soClose = new orderclose();
            soClose.salesorderid = new Lookup("salesorder", new Guid(orderId));
            soClose.statuscode = new Microsoft.Crm.Sdk.Status(-1);
            soClose.subject = subject;
            soClose.description = description;
            soClose.ordernumber = orderNumber;
            soClose.actualend = new CrmDateTime(actualEndtime.ToString("s"));

            //Set the State of the Order close activity to Canceled
            OrderCloseStateInfo stateInfo = new OrderCloseStateInfo();
            stateInfo.Value = OrderCloseState.Canceled;
            soClose.statecode = stateInfo;

            //Create Request object
            CancelSalesOrderRequest cancelSo = new CancelSalesOrderRequest();
            cancelSo.OrderClose = soClose;
            cancelSo.Status = -1;
            //Execute the Request
            oService.Execute(cancelSo);
        }

        /// <summary>
        /// Resolves an incident/ case
        /// </summary>
        /// <param name="incidentId"></param>
        /// <param name="subject"></param>
        /// <param name="timeSpent"></param>
        /// <param name="description"></param>
        /// <param name="oService"></param>
        /// <returns></returns>
        public static bool resolveCase(string incidentId, string subject, int timeSpent, string description, CrmService oService)
        {
            // The resolution activity is built before the try, so a malformed incidentId throws
            // FormatException out of this method. Errors from the server, by contrast, are
            // swallowed and give false.
            incidentresolution oIncidentResolution = new incidentresolution();
            oIncidentResolution.incidentid = new Lookup("incident", new Guid(incidentId));
            oIncidentResolution.statuscode = new Microsoft.Crm.Sdk.Status(-1);
            oIncidentResolution.subject = subject;
            oIncidentResolution.timespent = new CrmNumber(timeSpent);
            oIncidentResolution.description = description;

            //Set the State of the Incident resolution to Completed
            IncidentResolutionStateInfo stateInfo = new IncidentResolutionStateInfo();
            stateInfo.Value = IncidentResolutionState.Completed;
            oIncidentResolution.statecode = stateInfo;

            //Create Request object
            CloseIncidentRequest ccCase = new CloseIncidentRequest();
            ccCase.IncidentResolution = oIncidentResolution;
            ccCase.Status = -1;

            try
            {
                //Execute the Request
                CloseIncidentResponse ccCaseResponse = (CloseIncidentResponse)oService.Execute(ccCase);
                return true;
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        /// <summary>
        /// Sets the incident to the Canceled state with the status value given below. The id is
        /// parsed before the try, so a malformed incidentId throws, while a failing request only
        /// returns false.
        /// </summary>
        public static bool cancelCase(string incidentId, CrmService oService)
        {
            //Code to Cancel a case
            SetStateIncidentRequest ccClosure = new SetStateIncidentRequest();
            ccClosure.EntityId = new Guid(incidentId);
            ccClosure.IncidentState = IncidentState.Canceled;
            ccClosure.IncidentStatus = 6;

            try
            {
                //Execute the request
                oService.Execute(ccClosure);
                return true;
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        /// <summary>
        /// Reopens a case by finding a service appointment that regards it and setting both that
        /// activity and the incident to state "0". If no service appointment regards the incident,
        /// nothing changes and no error is raised. The bool results of both state changes are
        /// ignored, so a failed reactivation is silent.
        /// </summary>
        public static void reactivateCase(string incidentId, CrmService oService)
        {
            //Activity for an Incident
            ConditionExpression conditionIncidentActivity = new ConditionExpression("regardingobjectid", ConditionOperator.Equal, incidentId);
            // This second condition matches on activity type only, so service appointments in any
            // state qualify.
            ConditionExpression conditionIncidentActivityNotCanceled = new ConditionExpression("activitytypecode", ConditionOperator.Equal, "serviceappointment");
            FilterExpression incidentActivityFilter = createFilterExpression(new ConditionExpression[] { conditionIncidentActivity, conditionIncidentActivityNotCanceled }, LogicalOperator.And);
            QueryExpression reactivateAllActivities = 
                createQueryExpression("activitypointer", new ColumnSet (new string[] {"activityid"}) , incidentActivityFilter);
            // RetrieveMultiple is called without the dynamic flag and returns typed entities,
            // which is why each result can be cast to activitypointer below.
            BusinessEntityCollection bec = oService.RetrieveMultiple(reactivateAllActivities);
            string activityId = "";

            //Retrieve the Activity ID that was set as Completed
            foreach (BusinessEntity oEntity in bec.BusinessEntities)
            {
                activitypointer row = (activitypointer)oEntity;
                activityId = row.activityid.Value.ToString();
                break;
            }

            if (activityId != "")
            {
                // The appointment is set first and the incident second. If the first call fails,
                // it returns false and the second call still runs.
                setRecordStateinCRM("serviceappointment", new Guid(activityId), "0", oService);
                setRecordStateinCRM("incident", new Guid(incidentId), "0", oService);
            }
        }

        /// <summary>
        /// Like resolveCase, but the resolution state is chosen by the caller. The same split
        /// applies: a malformed id throws, and a failing request returns false.
        /// </summary>
        public static bool closeIncident(string incidentId, string subject, int timeSpent, string description, 
            IncidentResolutionState state,  CrmService oService)
        {
            incidentresolution oIncidentResolution = new incidentresolution();
            oIncidentResolution.incidentid = new Lookup("incident", new Guid(incidentId));
            oIncidentResolution.statuscode = new Microsoft.Crm.Sdk.Status(-1);
            oIncidentResolution.subject = subject;
            oIncidentResolution.timespent = new CrmNumber(timeSpent);
            oIncidentResolution.description = description;

            //Set the State of the Incident resolution
            IncidentResolutionStateInfo stateInfo = new IncidentResolutionStateInfo();
            stateInfo.Value = state;
            oIncidentResolution.statecode = stateInfo;

            //Create Request object
            CloseIncidentRequest ccCase = new CloseIncidentRequest();
            ccCase.IncidentResolution = oIncidentResolution;
            ccCase.Status = -1;
            try
            {
                //Execute the Request
                CloseIncidentResponse ccCaseResponse = (CloseIncidentResponse)oService.Execute(ccCase);
                return true;
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        /// <summary>
        /// Moves any record to a new state by name through a dynamic set-state request, with the
        /// state string lower-cased before sending. Used by reactivateCase with state "0". Every
        /// failure, server errors included, becomes false.
        /// </summary>
        public static bool setRecordStateinCRM(string entityName, Guid recordId, string state, CrmService oService)
        {
            try
            {
                SetStateDynamicEntityRequest oRequest = new SetStateDynamicEntityRequest();
                oRequest.Entity = new Moniker(entityName.ToLower(), recordId);
                oRequest.State = state.ToLower();
                oRequest.Status = -1;
                SetStateDynamicEntityResponse oResponse = (SetStateDynamicEntityResponse)oService.Execute(oRequest);
                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion crmutil

        #region Methods required for the class
        /// <summary>
        /// This funtion is used to create a datatable for all the metadata attributes for a entity
        /// </summary>
        /// <param name="EntityName"></param>
        /// <param name="objMetaData"></param>
        /// <returns></returns>
        public static DataTable prepareDataTableforEntity(string EntityName, MetadataService objMetaData)
        {
            // Create a datatable instance
            DataTable entityDataTable = new DataTable(EntityName);

            // Create attributes to the datatable columns
            DataTable dtEntityAttributes = SoltazoMetadataFunctions.RetrieveEntityAttributes(EntityName, objMetaData);

            // Makes one pass over the attribute rows from
            // SoltazoMetadataFunctions.RetrieveEntityAttributes, reading their logical_name and
            // type columns. For example, a lookup attribute named primarycontactid yields the
            // columns primarycontactid, primarycontactid_name and primarycontactid_type.
            for (int iCount = 0; iCount < dtEntityAttributes.Rows.Count; iCount++)
            {
                // This column has to be added irrespective of an entity type 
                entityDataTable.Columns.Add(dtEntityAttributes.Rows[iCount]["logical_name"].ToString());

                // If the type is multi-select, create additional colum that will hold the text values
                if (dtEntityAttributes.Rows[iCount]["type"].ToString().ToLower() == "multiselectpicklist")
                {
                    entityDataTable.Columns.Add(dtEntityAttributes.Rows[iCount]["logical_name"].ToString() + "_text");

                    // The value column is only added when the entity has no attribute of that name
                    DataRow[] existingRows = dtEntityAttributes.Select("logical_name = '" + dtEntityAttributes.Rows[iCount]["logical_name"].ToString() + "_value'");
                    // DataTable refuses duplicate column names, so the _value column is skipped
                    // when the entity already has a real attribute with that name; that attribute
                    // gets its column in its own pass.
                    if (existingRows.Length == 0)
                    {
                        entityDataTable.Columns.Add(dtEntityAttributes.Rows[iCount]["logical_name"].ToString() + "_value");
                    }
                }
                // A lookup gets two additional columns for the text and the value that the crm id represents
                if (dtEntityAttributes.Rows[iCount]["type"].ToString().ToLower() == "lookup" || dtEntityAttributes.Rows[iCount]["type"].ToString().ToLower() == "customer")
                {
                    // The type is compared after ToLower, so the match ignores case. Both lookup
                    // and customer attributes get the extra _name and _type columns.
                    entityDataTable.Columns.Add(dtEntityAttributes.Rows[iCount]["logical_name"].ToString() + "_name");
                    entityDataTable.Columns.Add(dtEntityAttributes.Rows[iCount]["logical_name"].ToString() + "_type");
                }
            }
            return entityDataTable;
        }


        /// <summary>
        /// Appends one row per entity in the collection to entityTable and returns the table,
        /// creating it from metadata first when entityTable is null. Passing the result back in, as
        /// retrieveRecords does page by page, keeps adding rows to the same table. Each entity must
        /// be a DynamicEntity, so the query has to run with ReturnDynamicEntities set.
        /// </summary>
        public static DataTable prepareDataTablefromBEC(string entityName, Microsoft.Crm.Sdk.BusinessEntityCollection accCollection,
            DataTable entityTable, MetadataService objMetaData)
        {
            if (entityTable == null)
            {
                entityTable = prepareDataTableforEntity(entityName, objMetaData);
            }

            // Iterate the customer collection

            int cntValCollection = accCollection.BusinessEntities.Count;
            for (int i = 0; i < cntValCollection; i++)
            {
                DataRow dr = entityTable.NewRow();

                // Iterate thru the business entities from the collection returned
                DynamicEntity oEntity = (DynamicEntity)accCollection.BusinessEntities[i];
                // CRMProperties.retrievePropertyValue writes each property into the row. If one
                // property fails, the failure is logged to a file under the application's startup
                // folder with the entity name, message and time, and the row is still added with
                // the values that did succeed.
                foreach (Property oProperty in oEntity.Properties)
                {
                    try
                    {
                        dr = CRMProperties.retrievePropertyValue(oProperty, dr);
                    }
                    catch (Exception ex)
                    {
                        SoltazoFileOperations.WriteErrorLog(Application.StartupPath, "Error in Getting properties for " + entityName, ex.Message + ":" + DateTime.Now.ToString());
                    }
                }

                entityTable.Rows.Add(dr);
                // AcceptChanges after each row marks every row Unchanged, so the returned table
                // reports no pending additions to code that checks row states.
                entityTable.AcceptChanges();
            }

            return entityTable;
        }

        #endregion Methods required for the class



        #region create filter methods
        /// <summary>
        /// Builds a condition that compares attrName with the values using whichOperator. The
        /// number of values has to fit the chosen operator.
        /// </summary>
        public static ConditionExpression createConditionExpression(string attrName,
            ConditionOperator whichOperator, object[] values)
        {
            ConditionExpression condition = new ConditionExpression();
            condition.AttributeName = attrName;
            condition.Operator = whichOperator;
            condition.Values = values;

            return condition;
        }

        /// <summary>
        /// Adds the conditions in array order and joins them with oOpera, for example And so that a
        /// record must meet every condition.
        /// </summary>
        public static FilterExpression createFilterExpression(ConditionExpression[] condition, LogicalOperator oOpera)
        {
            FilterExpression oFilter = new FilterExpression();

            foreach (ConditionExpression condition1 in condition)
            {
                oFilter.AddCondition(condition1);
            }

            oFilter.FilterOperator = oOpera;

            return oFilter;
        }

        /// <summary>
        /// This filter expression is just an array. But also it is a replacement for the AND operator
        /// </summary>
        /// <param name="condition"></param>
        /// <returns></returns>
        public static FilterExpression createFilterExpression(ConditionExpression[] condition)
        {
            // This overload adds the whole array at once and leaves FilterOperator at the
            // FilterExpression default instead of setting it.
            FilterExpression oFilter = new FilterExpression();
            oFilter.Conditions.AddRange(condition);
            return oFilter;
        }

        /// <summary>
        /// Sets only the entity and the attribute on each side of the join; the join type and any
        /// link criteria keep their defaults.
        /// </summary>
        public static LinkEntity createLinkEntity(string fromAttribute, string fromEntity, string toAttribute, string toEntity)
        {
            LinkEntity oLink = new LinkEntity();

            oLink.LinkFromAttributeName = fromAttribute;
            oLink.LinkFromEntityName = fromEntity;
            oLink.LinkToAttributeName = toAttribute;
            oLink.LinkToEntityName = toEntity;

            return oLink;
        }

        /// <summary>
        /// Sets criteria but no ordering, and leaves Distinct at the QueryExpression default.
        /// reactivateCase builds its activity query with this overload.
        /// </summary>
        public static QueryExpression createQueryExpression(string entityname, ColumnSetBase columnSet, FilterExpression criteria)
        {
            QueryExpression query = new QueryExpression();
            query.EntityName = entityname;
            query.ColumnSet = columnSet;
            query.Criteria = criteria;
            return query;

        }

        /// <summary>
        /// This function creates a query expression with DISTINCT set as given
        /// </summary>
        /// <param name="entityname"></param>
        /// <param name="columnSet"></param>
        /// <param name="distinctBit"></param>
        /// <returns></returns>
        public static QueryExpression createQueryExpression(string entityname, ColumnSetBase columnSet, Boolean distinctBit)
        {
            // No criteria are set, so the query matches every record of the entity.
            QueryExpression query = new QueryExpression();
            query.EntityName = entityname;
            query.ColumnSet = columnSet;

            query.Distinct = distinctBit;
            return query;

        }

        /// <summary>
        /// Adds a single sort column and the distinct flag, with no criteria, so it matches every
        /// record of the entity in that order.
        /// </summary>
        public static QueryExpression createQueryExpression(string entityname, ColumnSetBase columnSet, Boolean distinctBit, string colToBeOrdered, OrderType orderType)
        {
            QueryExpression query = new QueryExpression();
            query.EntityName = entityname;
            query.ColumnSet = columnSet;
            query.AddOrder(colToBeOrdered, orderType);
            query.Distinct = distinctBit;
            return query;

        }

        /// <summary>
        /// The full form: criteria, distinct flag, one sort column, and one link from fromAttribut
        /// on this entity to toAttribute on toEntity with the given join operator.
        /// </summary>
        public static QueryExpression createQueryExpression(string entityname, ColumnSetBase columnSet, FilterExpression criteria, Boolean distinctBit, string colToBeOrdered, OrderType orderType,
            string fromAttribut, string toEntity, string toAttribute, Microsoft.Crm.Sdk.Query.JoinOperator joinOp)
        {
            QueryExpression query = new QueryExpression();
            query.EntityName = entityname;
            query.ColumnSet = columnSet;
            query.Criteria = criteria;
            query.Distinct = distinctBit;
            query.AddOrder(colToBeOrdered, orderType);
            query.AddLink(fromAttribut, toEntity, toAttribute, joinOp);
            return query;

        }

        /// <summary>
        /// Same as the previous overload, but AddLink is called without a join operator, so the
        /// link uses the default join.
        /// </summary>
        public static QueryExpression createQueryExpression(string entityname, ColumnSetBase columnSet, FilterExpression criteria, Boolean distinctBit, string colToBeOrdered, OrderType orderType,
            string fromAttribut, string toEntity, string toAttribute)
        {
            QueryExpression query = new QueryExpression();
            query.EntityName = entityname;
            query.ColumnSet = columnSet;
            query.Criteria = criteria;
            query.Distinct = distinctBit;
            query.AddOrder(colToBeOrdered, orderType);
            query.AddLink(fromAttribut, toEntity, toAttribute);
            return query;

        }

        /// <summary>
        /// Unlike the other overloads, this one turns Distinct on.
        /// </summary>
        public static QueryExpression createQueryExpression(string entityname, ColumnSetBase columnSet)
        {
            QueryExpression query = new QueryExpression();
            query.EntityName = entityname;
            query.ColumnSet = columnSet;
            query.Distinct = true;
            return query;
        }


        /// <summary>
        /// Creates a query based on two arrays one with the attributes to query against, and one with the values
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="attributes"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public static QueryByAttribute createQueryByAttribute(string entityName, string[] attributes, string[] values, string[] singleReturnAtrribute)
        {
            QueryByAttribute query = new QueryByAttribute();
            query.EntityName = entityName;
            // Attributes and values are paired by position, so values[i] is the value tested
            // against attributes[i], and the arrays need the same length.
            query.Attributes = attributes;
            query.Values = values;

            // A non-null singleReturnAtrribute limits the columns requested; for example, new[] {
            // "fullname" } asks only for fullname. Null asks for all columns.
            if (singleReturnAtrribute != null)
            {
                ColumnSet columns = new Microsoft.Crm.Sdk.Query.ColumnSet();
                columns.AddColumns(singleReturnAtrribute);
                query.ColumnSet = columns;
            }
            else
            {
                query.ColumnSet = new Microsoft.Crm.Sdk.Query.AllColumns();
            }

            return query;
        }

        /// <summary>
        /// Wraps AddColumns so that a ColumnSet can be built from an array of names in a single
        /// expression.
        /// </summary>
        public static ColumnSet createColumnSet(string[] columnNames)
        {
            ColumnSet columns = new Microsoft.Crm.Sdk.Query.ColumnSet();
            columns.AddColumns(columnNames);
            return columns;
        }
        #endregion

    }
}
