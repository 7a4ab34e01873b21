// The example: an organisation in the CRM stand-in (stubs/), reached through the discovery service, gets an
// entity and two records; the records are queried into a DataTable and written to a CSV file in the folder given.
using System;
using System.Collections;
using System.Data;
using System.IO;
using CrmStandIn;
using Microsoft.Crm.Sdk.Metadata;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.SdkTypeProxy.Metadata;
using SyvoNia;

public class Program
{
    public static void Main(string[] args)
    {
        // args[0] is the output folder; starting the program with no argument throws
        // IndexOutOfRangeException before anything is created.
        string folder = args[0];
        // The organisation is registered before any connection is opened, because both connections
        // below are given this same name and server URL.
        Organizations.Add("Contoso", "http://localhost:5555");

        CrmService service = SoltazoConnection.OpenCRMConnection("Contoso", "http://localhost:5555", "CONTOSO", "admin", "password", 2);
        MetadataService metadata = SoltazoConnection.OpenMetadataConnection("Contoso", "http://localhost:5555", "CONTOSO", "admin", "password", 2);

        StringAttributeMetadata name = new StringAttributeMetadata { SchemaName = "new_Name", DisplayName = SoltazoMetadataFunctions.CreateSingleLabel("Name", 1033) };
        SoltazoMetadataFunctions.createEntity("Bank", 1033, "Banks", "new_Bank", "Banks we work with", OwnershipTypes.UserOwned, name, false, false, metadata, service);
        // The attribute is added to the entity that createEntity made on the line before,
        // addressed by its lower-case name.
        SoltazoMetadataFunctions.createAttribute("new_bank", "City", 1033, "new_City", AttributeType.String, "", AttributeRequiredLevel.None, metadata);

        CRMProperties.CreateDynamicEntity("new_bank", new ArrayList { CRMProperties.CreateCrmStringProperty("new_name", "Nordea"), CRMProperties.CreateCrmStringProperty("new_city", "Oslo") }, service);
        // The second city value contains a comma, which the CSV output has to keep within one
        // field.
        CRMProperties.CreateDynamicEntity("new_bank", new ArrayList { CRMProperties.CreateCrmStringProperty("new_name", "Handelsbanken"), CRMProperties.CreateCrmStringProperty("new_city", "Stockholm, SE") }, service);

        DataTable banks = SoltazoCRMFunctions.retrieveRecords("new_bank", service, metadata, null, -1);
        SoltazoFileOperations.WriteDataTabletoFile(folder, "banks", banks);
        // The file is read back as banks.csv in the given folder, so this expects the writer to
        // add the .csv extension to the name "banks" it was passed.
        Console.Write(File.ReadAllText(Path.Combine(folder, "banks.csv")));
    }
}
