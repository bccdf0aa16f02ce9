// Plays the host's part with the two stand-ins: registers the plug-ins with the Dynamics stand-in,
// creates a user, a JalnoTro configuration, a template map and a contact, runs ExecuteTemplate on the
// contact, signs the document at the JalnoTro stand-in as a signer would, then runs CheckStatus.
// Usage: dotnet run --project example -- http://127.0.0.1:5080/
using System;
using System.Collections.Generic;
using System.Net.Http;
using Dynamics;
using FenriRix;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

// Runs one pass against an in-memory Dynamics organization and a JalnoTro server that must already
// be listening at the root URL given as the first argument, since this program does not start one.
// It first creates the records that ExecuteTemplate reads, then runs that activity on the contact.
// It then posts the signer's form straight to the server and runs CheckStatus on the document the
// first step returned, printing what each stage leaves behind. The exit code is 0 when all of it
// ran and 1 when an exception stopped it, after the collected traces are printed.
string root = (args.Length > 0 ? args[0] : "http://127.0.0.1:5080/").TrimEnd('/');
Organization crm = new Organization();
crm.Register(new PreJalnoTroDocumentCreate(), new PostJalnoTroDocumentCreate(), new PreJalnoTroDocumentUpdate(),
    new PreJalnoTroEnvelopeCreate(), new PostJalnoTroEnvelopeCreate(), new PreJalnoTroEnvelopeUpdate(),
    new PreJalnoTroCommunicationProxyCreate());
Guid user = crm.AddUser("pat@example.com", "pat@example.com", 85);
IOrganizationService service = crm.Service(user);

// The site root stored here is the same one the signer's POST uses below, so the documents the
// steps send and the one signed live on the same server.
Guid configuration = service.Create(new Entity("asign_jalnotroconfiguration")
{
    ["asign_jalnotrositerooturl"] = root,
    ["asign_contextid"] = "CTX-1",
    ["asign_jalnotrouserid"] = "pat.jalnotro",
    ["asign_storecompleteddocumentasnote"] = true,
});
// The parameter map is a JSON string whose tagmap paths all name contact fields, so the contact
// created next supplies each of them; asign_templateparameters, printed after ExecuteTemplate,
// shows the result.
Guid map = service.Create(new Entity("asign_jalnotrotemplatemap")
{
    ["asign_jalnotrotemplateid"] = "TPL-42",
    ["asign_jalnotroconfigurationid"] = new EntityReference("asign_jalnotroconfiguration", configuration),
    ["asign_parametermap"] = @"{""params"":[
        {""param"":""FirstName"",""tagmap"":""contact.firstname"",""required"":true,""default"":""""},
        {""param"":""LastName"",""tagmap"":""contact.lastname"",""required"":true,""default"":""""},
        {""param"":""BirthDate"",""tagmap"":""contact.birthdate#formatdate:{dd/mm/yyyy}"",""required"":false,""default"":""""},
        {""param"":""Phone"",""tagmap"":""contact.telephone1"",""required"":false,""default"":""none""}]}",
});
// A birth date at noon UTC stays on 10 December after any time zone shift of less than twelve
// hours.
Guid contact = service.Create(new Entity("contact")
{
    ["firstname"] = "Ada",
    ["lastname"] = "Lovelace",
    ["birthdate"] = new DateTime(1985, 12, 10, 12, 0, 0, DateTimeKind.Utc),
    ["telephone1"] = "555-0100",
});

try
{
    // The keys must match the activity's input property names; RunStep fills any input left out
    // that carries a [Default] with that default.
    IDictionary<string, object> outputs = crm.RunStep(new ExecuteTemplate(), new EntityReference("contact", contact), new Dictionary<string, object>
    {
        ["JalnoTroTemplateMapReference"] = new EntityReference("asign_jalnotrotemplatemap", map),
        ["JalnoTroDocumentRelatedEntityFieldName"] = "asign_contactid",
        ["AllowUpdate"] = true,
        ["DocumentName"] = "Membership agreement",
    }, user);
    // A missing or differently typed output throws here, and the catch below reports it.
    EntityReference documentReference = (EntityReference)outputs["JalnoTroDocument"];
    // All columns are fetched because the lines after it index several attributes, and any
    // attribute that is absent ends in the catch.
    Entity document = service.Retrieve(documentReference.LogicalName, documentReference.Id, new ColumnSet(true));
    Console.WriteLine("ExecuteTemplate created JalnoTro Document {0}", document.Id);
    Console.WriteLine("  JalnoTro id {0}, status: {1}", document["asign_documentid"], document["asign_jalnotrostatus"]);
    Console.WriteLine("  parameters: {0}", document["asign_templateparameters"]);

    using (HttpClient http = new HttpClient())
    {
        // The form carries the document's Id and AuthToken plus an entered value for
        // contact.telephone1 that differs from the contact's 555-0100; the last line prints the
        // contact's number, so a run shows whether the entered value came back. .Result blocks
        // until the server answers.
        HttpResponseMessage signed = http.PostAsync(root + "/Sign", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["Id"] = (string)document["asign_documentid"],
            ["AuthToken"] = (string)document["asign_authtoken"],
            ["contact.telephone1"] = "555-0199",
        })).Result;
        Console.WriteLine("Signer: {0}", signed.Content.ReadAsStringAsync().Result);
    }

    // This step runs on the document record, not the contact, with no inputs; RunStep turns null
    // into an empty set before applying defaults.
    crm.RunStep(new CheckStatus(), documentReference, null, user);
    document = service.Retrieve(documentReference.LogicalName, documentReference.Id, new ColumnSet(true));
    Console.WriteLine("After CheckStatus, status: {0}", document["asign_jalnotrostatus"]);
    Console.WriteLine("  history: {0}", document["asign_documenthistory"]);
    // Notes are matched by objectid to the document, and documentbody is base64, so decoding it
    // gives the stored file's size in bytes.
    QueryExpression notes = new QueryExpression("annotation") { ColumnSet = new ColumnSet("filename", "subject", "documentbody") };
    notes.Criteria.AddCondition("objectid", ConditionOperator.Equal, document.Id);
    foreach (Entity note in service.RetrieveMultiple(notes).Entities)
    {
        Console.WriteLine("  note: {0} \"{1}\", {2} bytes", note["filename"], note["subject"], Convert.FromBase64String((string)note["documentbody"]).Length);
    }
    Console.WriteLine("Contact telephone1: {0}", service.Retrieve("contact", contact, new ColumnSet("telephone1"))["telephone1"]);
}
catch (Exception e)
{
    Console.WriteLine("The step failed: {0}", e.Message);
    Console.WriteLine("Trace:");
    // Traces hold every line the plug-ins and activities wrote during both steps, in order.
    foreach (string line in crm.Traces) Console.WriteLine("  " + line);
    return 1;
}
return 0;
