using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using FenriRix;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

/// <summary>The workflow activities, each run as a process step by the Dynamics stand-in.</summary>
public class WorkflowJobTests
{
    /// <summary>
    /// Stores a template map with a fixed template id and the given JSON parameter map, links a
    /// configuration when one is given, and returns a reference to the new record.
    /// </summary>
    private static EntityReference TemplateMap(Host host, string parameterMap, EntityReference configuration)
    {
        Entity map = new Entity("asign_jalnotrotemplatemap") { ["asign_jalnotrotemplateid"] = "TPL-42", ["asign_parametermap"] = parameterMap };
        if (configuration != null) map["asign_jalnotroconfigurationid"] = configuration;
        return new EntityReference(map.LogicalName, host.Service.Create(map));
    }

    /// <summary>
    /// Builds one JSON parameter entry; required is lowercased to a JSON boolean, and the values go
    /// in unescaped, so they must hold no quote or backslash. Param("Phone", "contact.telephone1",
    /// false, "none") gives
    /// {"param":"Phone","tagmap":"contact.telephone1","required":false,"default":"none"}.
    /// </summary>
    private static string Param(string name, string tagmap, bool required = false, string fallback = "")
    {
        return $"{{\"param\":\"{name}\",\"tagmap\":\"{tagmap}\",\"required\":{required.ToString().ToLower()},\"default\":\"{fallback}\"}}";
    }

    [Fact]
    public void ExecuteTemplateBuildsTheParametersAndSubmitsTheDocument()
    {
        using Host host = new Host();
        Guid account = host.Service.Create(new Entity("account") { ["name"] = "Analytical Engines" });
        Guid contact = host.Service.Create(new Entity("contact")
        {
            ["firstname"] = "Ada",
            ["address1_composite"] = "12 St James's Square\nLondon",
            ["birthdate"] = new DateTime(1985, 12, 10, 23, 30, 0, DateTimeKind.Utc),
            ["numberofchildren"] = 2,
            ["parentcustomerid"] = new EntityReference("account", account),
        });
        // Each entry tests one tag-map feature: flatten turns the address line break into ", ",
        // formatdate with "yyyy-mm-dd" gives 1985-12-10 (mm gives the month 12 here, not the 30
        // minutes), D3 pads 2 to 002, a bracket path follows the account lookup, and the two
        // missing columns fall back to their defaults.
        EntityReference map = TemplateMap(host, "{\"params\":[" + string.Join(",",
            Param("FirstName", "contact.firstname", true),
            Param("Address", "contact.address1_composite#flatten:{, }"),
            Param("Born", "contact.birthdate#formatdate:{yyyy-mm-dd}"),
            Param("Children", "contact.numberofchildren#formatnumber:{D3}"),
            Param("Company", "account[contact.parentcustomerid].name"),
            Param("Phone", "contact.telephone1", false, "none"),
            Param("Straße", "contact.address1_line2", false, "n° 5")) + "]}", host.Configuration);

        IDictionary<string, object> outputs = host.Crm.RunStep(new ExecuteTemplate(), new EntityReference("contact", contact),
            new Dictionary<string, object> { ["JalnoTroTemplateMapReference"] = map }, host.User);

        Entity document = host.Get((EntityReference)outputs["JalnoTroDocument"]);
        // The apostrophe comes out as &apos;, while the non-ASCII name and the default "n° 5" pass
        // through unescaped.
        Assert.Equal("<Parameter Name=\"FirstName\" Value=\"Ada\" />"
            + "<Parameter Name=\"Address\" Value=\"12 St James&apos;s Square, London\" />"
            + "<Parameter Name=\"Born\" Value=\"1985-12-10\" />"
            + "<Parameter Name=\"Children\" Value=\"002\" />"
            + "<Parameter Name=\"Company\" Value=\"Analytical Engines\" />"
            + "<Parameter Name=\"Phone\" Value=\"none\" />"
            + "<Parameter Name=\"Straße\" Value=\"n° 5\" />", document["asign_templateparameters"]);
        Assert.Equal("In Progress", document["asign_jalnotrostatus"]);
        Assert.Equal("JalnoTro Document", document["asign_documentname"]);
        Assert.True(host.JalnoTro.Documents.ContainsKey((string)document["asign_documentid"]));
    }

    [Fact]
    public void SignerDataFromExecuteTemplateReachesTheContact()
    {
        using Host host = new Host();
        Guid contact = host.Service.Create(new Entity("contact") { ["firstname"] = "Ada", ["telephone1"] = "555-0100" });
        EntityReference map = TemplateMap(host, "{\"params\":[" + Param("FirstName", "contact.firstname") + "]}", host.Configuration);
        // Naming asign_contactid and setting AllowUpdate lets values entered when signing go back
        // to this contact.
        IDictionary<string, object> outputs = host.Crm.RunStep(new ExecuteTemplate(), new EntityReference("contact", contact), new Dictionary<string, object>
        {
            ["JalnoTroTemplateMapReference"] = map,
            ["JalnoTroDocumentRelatedEntityFieldName"] = "asign_contactid",
            ["AllowUpdate"] = true,
        }, host.User);
        EntityReference document = (EntityReference)outputs["JalnoTroDocument"];

        host.Sign(host.Get(document), ("contact.telephone1", "555-0199"));
        // Running CheckStatus on the document flags it for refresh, which lets the host's plug-ins
        // write the signed value back to the contact.
        host.Crm.RunStep(new CheckStatus(), document, null, host.User);

        Assert.Equal("555-0199", host.Get("contact", contact)["telephone1"]);
    }

    [Fact]
    public void CreateEnvelopeCreatesTheEnvelopeWithItsRedirectUrl()
    {
        using Host host = new Host();
        Guid contact = host.Service.Create(new Entity("contact"));
        // UseUsersConfig is false, so the configuration comes from the JalnoTroConfiguration
        // input; ViewBehavior 1 must reach the request as ViewSignatoryOnly.
        IDictionary<string, object> outputs = host.Crm.RunStep(new CreateEnvelope(), new EntityReference("contact", contact), new Dictionary<string, object>
        {
            ["UseUsersConfig"] = false,
            ["JalnoTroConfiguration"] = host.Configuration,
            ["JalnoTroDocumentRelatedEntityFieldName"] = "asign_contactid",
            ["ViewBehavior"] = new OptionSetValue(1),
            ["DeclineBehavior"] = new OptionSetValue(0),
            ["WorkflowType"] = new OptionSetValue(0),
            ["RedirectURL"] = "https://example.com/thanks",
        }, host.User);

        Entity envelope = host.Get((EntityReference)outputs["JalnoTroEnvelope"]);
        Assert.Equal("Created", envelope["asign_jalnotrostatus"]);
        Assert.Equal(contact, envelope.GetAttributeValue<EntityReference>("asign_contactid").Id);
        XElement request = host.JalnoTro.Envelopes[(string)envelope["asign_envelopeid"]].Request;
        Assert.Equal("https://example.com/thanks", (string)request.Attribute("RedirectUrl"));
        Assert.Equal("JalnoTro Envelope", (string)request.Attribute("EnvelopeName"));
        Assert.Equal("ViewSignatoryOnly", (string)request.Attribute("ViewBehavior"));
    }

    [Fact]
    public void CheckStatusFlagsTheRecord()
    {
        using Host host = new Host();
        Guid contact = host.Service.Create(new Entity("contact"));
        // CheckStatus needs no inputs; it only flags the primary record, as the assertion below
        // shows.
        host.Crm.RunStep(new CheckStatus(), new EntityReference("contact", contact), null, host.User);
        Assert.Equal(1, host.Get("contact", contact)["asign_refresh"]);
    }

    [Fact]
    public void CheckAllStatusFlagsTheRecordAndTheFiftyOldestOpenDocuments()
    {
        // Only the activity runs here, so the flags it sets stay on the records.
        using Host host = new Host(new IPlugin[0]);
        DateTime start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Cycled through with i % 3, so all three open statuses appear among the 51 documents.
        string[] open = { "Submitted", "Created", "In Progress: Waiting" };
        // The completed document is older than all the others, so if it stays unflagged, the
        // reason is its status, not its age.
        Guid completed = host.Service.Create(new Entity("asign_jalnotrodocuments") { ["asign_jalnotrostatus"] = "Completed", ["createdon"] = start });
        List<Guid> documents = Enumerable.Range(1, 51).Select(i => host.Service.Create(new Entity("asign_jalnotrodocuments")
        {
            ["asign_jalnotrostatus"] = open[i % 3],
            ["createdon"] = start.AddMinutes(i),
        })).ToList();
        Guid contact = host.Service.Create(new Entity("contact"));

        host.Crm.RunStep(new CheckAllStatus(), new EntityReference("contact", contact), null, host.User);

        Assert.Equal(1, host.Get("contact", contact)["asign_refresh"]);
        // Documents were created 1 to 51 minutes after start, so the first 50 are the oldest open
        // ones and get flagged; the 51st, the newest, is left alone.
        Assert.All(documents.Take(50), id => Assert.Equal(1, host.Get("asign_jalnotrodocuments", id)["asign_refresh"]));
        Assert.False(host.Get("asign_jalnotrodocuments", documents[50]).Contains("asign_refresh"));
        Assert.False(host.Get("asign_jalnotrodocuments", completed).Contains("asign_refresh"));
    }

    [Fact]
    public void CloseEnvelopeClosesItAtJalnoTro()
    {
        using Host host = new Host();
        Guid envelope = host.Service.Create(host.NewEnvelope());
        // The primary record is a contact id with no stored record; the activity finds the
        // envelope only through the JalnoTroEnvelopeReference input.
        host.Crm.RunStep(new CloseEnvelope(), new EntityReference("contact", Guid.NewGuid()), new Dictionary<string, object>
        {
            ["JalnoTroEnvelopeReference"] = new EntityReference("asign_jalnotroenvelopes", envelope),
        }, host.User);

        Entity closed = host.Get("asign_jalnotroenvelopes", envelope);
        Assert.Equal("In Progress", closed["asign_jalnotrostatus"]);
        // Closing resets the asign_close trigger to 0, and host.JalnoTro shows the envelope as
        // InProgress.
        Assert.Equal(0, closed["asign_close"]);
        Assert.Equal("InProgress", host.JalnoTro.Envelopes[(string)closed["asign_envelopeid"]].Status);
    }
}
