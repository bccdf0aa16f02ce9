using System;
using System.Linq;
using System.Xml.Linq;
using FenriRix;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

/// <summary>The plug-in jobs, each started by a record event in the Dynamics stand-in.</summary>
public class PluginJobTests
{
    /// <summary>
    /// Namespace of the submitted document XML, needed to find its Metadata and Parameter elements
    /// in what host.JalnoTro recorded.
    /// </summary>
    private static readonly XNamespace Submit = "https://www.jalnotro.net/Services/DocumentNOW/Submit";

    /// <summary>
    /// Only the pre-create plug-in is registered, so the submission is checked without any
    /// post-create or refresh step changing the record afterwards.
    /// </summary>
    [Fact]
    public void DocumentCreateSubmitsTheDocument()
    {
        using Host host = new Host(new PreJalnoTroDocumentCreate());
        Entity document = host.NewDocument();
        document["asign_templateparameters"] = "<Parameter Name=\"FirstName\" Value=\"Ada\" />";
        // The password holds a quote, an ampersand and a less-than sign, so reading it back
        // unchanged from the Metadata attribute shows it went into the submitted XML as valid
        // attribute text.
        document["asign_completeddocumentpassword"] = "s3\"c&<t";
        document["asign_ordernumberorinformation"] = "PO-17";
        // Expiration is given in days and must reach the request as a date: 5 becomes today's
        // local date plus five days, written yyyy-MM-dd.
        document["asign_expirationdays"] = 5;
        document["asign_submitdocumentannotationid"] = null;

        Entity stored = host.Get("asign_jalnotrodocuments", host.Service.Create(document));

        Assert.Equal("Submitted", stored["asign_jalnotrostatus"]);
        Assert.Equal("Not Queried", stored["asign_documenthistory"]);
        // The record's asign_documentid is the key under which host.JalnoTro stored the
        // submission, and the auth token it handed back must be saved on the record.
        var submitted = host.JalnoTro.Documents[(string)stored["asign_documentid"]];
        Assert.Equal(submitted.AuthToken, stored["asign_authtoken"]);
        XElement metadata = submitted.Submitted.Element(Submit + "Metadata");
        Assert.Equal("s3\"c&<t", (string)metadata.Attribute("Password"));
        Assert.Equal("PO-17", (string)metadata.Attribute("OrderNumber"));
        Assert.Equal(DateTime.Now.AddDays(5).ToString("yyyy-MM-dd"), (string)metadata.Attribute("ExpirationDate"));
        // The single Parameter element comes from the asign_templateparameters fragment set above.
        Assert.Equal("Ada", (string)submitted.Submitted.Descendants(Submit + "Parameter").Single().Attribute("Value"));
    }

    [Fact]
    public void DocumentPostCreateFlagsItForRefresh()
    {
        using Host host = new Host(new PreJalnoTroDocumentCreate(), new PostJalnoTroDocumentCreate());
        // With the post-create plug-in added but no refresh plug-in, nothing clears the flag, so
        // it is still 1 when read back.
        Entity stored = host.Get("asign_jalnotrodocuments", host.Service.Create(host.NewDocument()));
        Assert.Equal(1, stored["asign_refresh"]);
    }

    [Fact]
    public void DocumentRefreshStoresStatusHistoryAndTheSignedFileOnce()
    {
        using Host host = new Host();
        Entity document = host.NewDocument();
        document["asign_storecompleteddocumentasnote"] = true;
        document["asign_completeddocumentpassword"] = "s3\"c&<t";
        Guid id = host.Service.Create(document);
        Assert.Equal("In Progress", host.Get("asign_jalnotrodocuments", id)["asign_jalnotrostatus"]);

        host.Sign(host.Get("asign_jalnotrodocuments", id));
        // Refresh, ask again to store the completed file as a note, then refresh again; the count
        // below must stay 1, so a second refresh may not add a second note.
        host.Service.Update(new Entity("asign_jalnotrodocuments", id) { ["asign_refresh"] = 1 });
        host.Service.Update(new Entity("asign_jalnotrodocuments", id) { ["asign_storecompleteddocumentasnote"] = true });
        host.Service.Update(new Entity("asign_jalnotrodocuments", id) { ["asign_refresh"] = 1 });

        Entity refreshed = host.Get("asign_jalnotrodocuments", id);
        Assert.Equal("Completed", refreshed["asign_jalnotrostatus"]);
        Assert.Contains("Type=\"Signed\"", (string)refreshed["asign_documenthistory"]);
        // The refresh resets its own trigger flag to 0 once it is done.
        Assert.Equal(0, refreshed["asign_refresh"]);
        Assert.Equal(1, host.Count("annotation", "objectid", id));
        QueryExpression notes = new QueryExpression("annotation") { ColumnSet = new ColumnSet("filename", "documentbody") };
        Entity note = host.Service.RetrieveMultiple(notes).Entities.Single();
        Assert.Equal("Signed.PDF", note["filename"]);
        // The note body is base64; decoded, it must begin with the PDF header.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String((string)note["documentbody"])));
    }

    [Fact]
    public void SignerValuesReachLinkedRecordsByTypeAndPath()
    {
        using Host host = new Host();
        // The account starts with a name that the signer's entry must replace by following the
        // contact's parentcustomerid lookup.
        Guid account = host.Service.Create(new Entity("account") { ["name"] = "Old name" });
        Guid contact = host.Service.Create(new Entity("contact")
        {
            ["telephone1"] = "555-0100",
            ["numberofchildren"] = 0,
            ["parentcustomerid"] = new EntityReference("account", account),
        });
        Entity document = host.NewDocument();
        // This flag allows values the signer entered to be written back to the linked records.
        document["asign_allowupdatebyentereddata"] = true;
        document["asign_contactid"] = new EntityReference("contact", contact);
        Guid id = host.Service.Create(document);

        // Plain paths set a column on the linked contact; a ":int" or ":decimal" suffix converts
        // the text, so "3" becomes int 3 and "1.25" becomes 1.25m;
        // "account[contact.parentcustomerid].name" follows a lookup to another record. The contact
        // has no asign_spousecontactid, so the last path leads to no record, and the refresh must
        // still finish.
        host.Sign(host.Get("asign_jalnotrodocuments", id), ("contact.telephone1", "555-0199"),
            ("contact.numberofchildren:int", "3"), ("contact.exchangerate:decimal", "1.25"), ("account[contact.parentcustomerid].name", "Analytical Engines"),
            ("account[contact[asign_spousecontactid>contactid].parentcustomerid].name", "Empty lookup, so no account"));
        host.Service.Update(new Entity("asign_jalnotrodocuments", id) { ["asign_refresh"] = 1 });

        Entity updated = host.Get("contact", contact);
        Assert.Equal("555-0199", updated["telephone1"]);
        Assert.Equal(3, updated["numberofchildren"]);
        Assert.Equal(1.25m, updated["exchangerate"]);
        Assert.Equal("Analytical Engines", host.Get("account", account)["name"]);
        // The signer's values are also kept as text on the document.
        Assert.Contains("JotBlockInfo", (string)host.Get("asign_jalnotrodocuments", id)["asign_documentvalues"]);
    }

    [Fact]
    public void EnvelopeCreateCreatesItAtJalnoTro()
    {
        using Host host = new Host(new PreJalnoTroEnvelopeCreate());
        Entity created = host.NewEnvelope();
        // The optional password and redirect URL are sent as explicit nulls, which the Target
        // passes on to the plug-in.
        created["asign_completedenvelopepassword"] = null;
        created["asign_redirecturl"] = null;
        Entity stored = host.Get("asign_jalnotroenvelopes", host.Service.Create(created));

        Assert.Equal("Created", stored["asign_jalnotrostatus"]);
        var envelope = host.JalnoTro.Envelopes[(string)stored["asign_envelopeid"]];
        Assert.Equal(envelope.AuthToken, stored["asign_authtoken"]);
        // These values are read from the request host.JalnoTro recorded, not from the Dynamics
        // record.
        Assert.Equal("Parallel", (string)envelope.Request.Attribute("WorkflowType"));
        Assert.Equal("DeclineAll", (string)envelope.Request.Attribute("DeclineBehavior"));
    }

    [Fact]
    public void EnvelopePostCreateFlagsItForRefresh()
    {
        using Host host = new Host(new PreJalnoTroEnvelopeCreate(), new PostJalnoTroEnvelopeCreate());
        Entity stored = host.Get("asign_jalnotroenvelopes", host.Service.Create(host.NewEnvelope()));
        Assert.Equal(1, stored["asign_refresh"]);
    }

    [Fact]
    public void EnvelopeUpdateClosesAndRefreshesItAndItsDocuments()
    {
        using Host host = new Host();
        Guid envelope = host.Service.Create(host.NewEnvelope());
        Entity document = host.NewDocument();
        // Linking the document to an envelope keeps it waiting until the envelope is sent, as the
        // next assertion shows.
        document["asign_jalnotroenvelopesid"] = new EntityReference("asign_jalnotroenvelopes", envelope);
        Guid documentId = host.Service.Create(document);
        Assert.Equal("In Progress: Waiting for the envelope to be sent", host.Get("asign_jalnotrodocuments", documentId)["asign_jalnotrostatus"]);

        // Setting asign_close to 1 closes the envelope; both the envelope and its linked document
        // then move to In Progress, and the envelope history records a Closed event.
        host.Service.Update(new Entity("asign_jalnotroenvelopes", envelope) { ["asign_close"] = 1 });
        Entity closed = host.Get("asign_jalnotroenvelopes", envelope);
        Assert.Equal("In Progress", closed["asign_jalnotrostatus"]);
        Assert.Contains("Type=\"Closed\"", (string)closed["asign_envelopehistory"]);
        Assert.Equal("In Progress", host.Get("asign_jalnotrodocuments", documentId)["asign_jalnotrostatus"]);

        host.Sign(host.Get("asign_jalnotrodocuments", documentId));
        // A refresh started on the envelope also brings its signed document to Completed.
        host.Service.Update(new Entity("asign_jalnotroenvelopes", envelope) { ["asign_refresh"] = 1 });
        Assert.Equal("Completed", host.Get("asign_jalnotroenvelopes", envelope)["asign_jalnotrostatus"]);
        Assert.Equal("Completed", host.Get("asign_jalnotrodocuments", documentId)["asign_jalnotrostatus"]);
    }

    [Fact]
    public void CommunicationProxyRelaysTheEnvelopeAndClearsOlderProxies()
    {
        using Host host = new Host();
        Entity document = host.Get("asign_jalnotrodocuments", host.Service.Create(host.NewDocument()));
        // A SOAP CheckStatus call for the stored document, built from that document's id and auth
        // token, for the proxy to relay.
        string query = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>"
            + "<CheckStatus xmlns=\"https://www.jalnotro.net/Services/DocumentNOW/CheckStatus\"><DocumentStatusChecks>"
            + $"<DocumentStatusCheck ContextIdentifier=\"CTX-1\" Id=\"{document["asign_documentid"]}\" AuthToken=\"{document["asign_authtoken"]}\"/>"
            + "</DocumentStatusChecks></CheckStatus></s:Body></s:Envelope>";
        Entity proxy = new Entity("asign_jalnotrocommunicationproxy")
        {
            ["asign_jalnotrositerooturl"] = host.JalnoTro.RootUrl,
            ["asign_methodendpoint"] = "/Services/DocumentNOW/v2/DocumentNOW.svc/CheckStatus/text",
            ["asign_soapaction"] = "https://www.jalnotro.net/Services/DocumentNOW/CheckStatus/ICheckStatusService/CheckStatus",
            ["asign_envelope"] = query,
        };
        host.Service.Create(proxy);
        Guid latest = host.Service.Create(proxy);

        // Single() proves that creating the newer proxy removed the older one, and the survivor
        // carries the relayed CheckStatus response.
        Entity stored = host.Service.RetrieveMultiple(new QueryExpression("asign_jalnotrocommunicationproxy") { ColumnSet = new ColumnSet(true) }).Entities.Single();
        Assert.Equal(latest, stored.Id);
        Assert.Contains("StatusType=\"SigningStepInProgress\"", (string)stored["asign_response"]);
    }
}
