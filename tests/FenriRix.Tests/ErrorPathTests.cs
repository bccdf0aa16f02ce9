using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Xml.Linq;
using FenriRix;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

/// <summary>The refusals and failures the jobs rest on.</summary>
public class ErrorPathTests
{
    /// <summary>
    /// Discards all trace output; JalnoTroAction needs a tracer, but these tests check only its
    /// result.
    /// </summary>
    private class Tracer : ITracingService
    {
        public void Trace(string format, params object[] args) { }
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port; stopping the listener before returning
    /// leaves nothing listening there, so a request to the URL gets a connection failure rather
    /// than an answer.
    /// </summary>
    private static string ClosedPortUrl()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}";
    }

    [Fact]
    public void EnvelopesRefuseDocumentsAndClosingOnceClosed()
    {
        using Host host = new Host();
        Guid envelope = host.Service.Create(host.NewEnvelope());
        // Setting asign_close to 1 closes the envelope; the document created next is linked to it
        // and so must be refused.
        host.Service.Update(new Entity("asign_jalnotroenvelopes", envelope) { ["asign_close"] = 1 });
        Entity document = host.NewDocument();
        document["asign_jalnotroenvelopesid"] = new EntityReference("asign_jalnotroenvelopes", envelope);

        var refused = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Create(document));
        Assert.Contains("is closed, and no more documents may be added to it", refused.Message);
        // The refused create must not leave a document record behind.
        Assert.Empty(host.Service.RetrieveMultiple(new QueryExpression("asign_jalnotrodocuments")).Entities);

        var reclose = Assert.Throws<FaultException<OrganizationServiceFault>>(() =>
            host.Service.Update(new Entity("asign_jalnotroenvelopes", envelope) { ["asign_close"] = 1 }));
        // A second close is refused as well, and the message quotes the envelope's current status.
        Assert.Contains("the current envelope status is In Progress", reclose.Message);
    }

    [Fact]
    public void FatalAnswerOnSubmitFailsTheCreate()
    {
        using Host host = new Host();
        Entity document = host.NewDocument();
        // The whitespace user id leads to the fatal answer checked below; the create's fault must
        // carry both the plug-in's own prefix and the answer's text.
        document["asign_jalnotrouserid"] = " ";

        var failed = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Create(document));
        Assert.Contains("Fatal error(s) occurred submitting to JalnoTro", failed.Message);
        Assert.Contains("The document's Metadata has no UserName.", failed.Message);
    }

    [Fact]
    public void StepsStopWithoutWhatTheyNeed()
    {
        using Host host = new Host();
        EntityReference contact = new EntityReference("contact", host.Service.Create(new Entity("contact") { ["firstname"] = "Ada" }));
        // Phone is required, has an empty default, and the contact has no telephone1, so the step
        // has no value for it.
        string map = "{\"params\":[{\"param\":\"Phone\",\"tagmap\":\"contact.telephone1\",\"required\":true,\"default\":\"\"}]}";
        Entity withConfiguration = new Entity("asign_jalnotrotemplatemap") { ["asign_jalnotrotemplateid"] = "TPL-1", ["asign_parametermap"] = map, ["asign_jalnotroconfigurationid"] = host.Configuration };
        // The same map without a configuration reference, to reach the configuration check
        // instead.
        Entity withoutConfiguration = new Entity("asign_jalnotrotemplatemap") { ["asign_jalnotrotemplateid"] = "TPL-1", ["asign_parametermap"] = map };

        var required = Assert.Throws<Exception>(() => host.Crm.RunStep(new ExecuteTemplate(), contact, new Dictionary<string, object>
        {
            ["JalnoTroTemplateMapReference"] = new EntityReference(withConfiguration.LogicalName, host.Service.Create(withConfiguration)),
        }, host.User));
        // The expected message is matched exactly, including its trailing space.
        Assert.Equal("Parameter [Phone] is marked required and has no value. ", required.Message);

        var noConfiguration = Assert.Throws<Exception>(() => host.Crm.RunStep(new ExecuteTemplate(), contact, new Dictionary<string, object>
        {
            ["JalnoTroTemplateMapReference"] = new EntityReference(withoutConfiguration.LogicalName, host.Service.Create(withoutConfiguration)),
        }, host.User));
        Assert.Equal("No valid JalnoTro Configuration exists to execute the process", noConfiguration.Message);

        // Option values are supplied but no configuration, so CreateEnvelope must stop before
        // creating anything.
        var noEnvelopeConfiguration = Assert.Throws<Exception>(() => host.Crm.RunStep(new CreateEnvelope(), contact, new Dictionary<string, object>
        {
            ["ViewBehavior"] = new OptionSetValue(0),
            ["DeclineBehavior"] = new OptionSetValue(0),
            ["WorkflowType"] = new OptionSetValue(0),
        }, host.User));
        Assert.StartsWith("No JalnoTro Configuration was specified.", noEnvelopeConfiguration.Message);
        // None of the three failing steps may have left a document record.
        Assert.Empty(host.Service.RetrieveMultiple(new QueryExpression("asign_jalnotrodocuments")).Entities);
    }

    [Fact]
    public void CommunicationProxyStoresTheErrorWhenJalnoTroCannotBeReached()
    {
        using Host host = new Host();
        Guid id = host.Service.Create(new Entity("asign_jalnotrocommunicationproxy")
        {
            ["asign_jalnotrositerooturl"] = ClosedPortUrl(),
            ["asign_methodendpoint"] = "/Services/DocumentNOW/v2/DocumentNOW.svc/CheckStatus/text",
            ["asign_soapaction"] = "CheckStatus",
            ["asign_envelope"] = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"/>",
        });
        // The proxy create itself does not fault; the connection error is written into
        // asign_response with this prefix.
        Assert.StartsWith("Error - A web exception occurred: ", (string)host.Get("asign_jalnotrocommunicationproxy", id)["asign_response"]);
    }

    [Fact]
    public void JalnoTroActionReturnsNullOnAFirstFailureAndThrowsOnASecond()
    {
        string url = ClosedPortUrl() + "/Services/DocumentNOW/v2/DocumentNOW.svc/CheckStatus/text";
        // The final argument counts the attempt: per these assertions, attempt 1 gives null and
        // attempt 2 throws the WebException.
        Assert.Null(JalnoTroUtilities.JalnoTroAction(new Tracer(), "<x/>", url, "CheckStatus", 1));
        Assert.Throws<WebException>(() => JalnoTroUtilities.JalnoTroAction(new Tracer(), "<x/>", url, "CheckStatus", 2));
    }

    [Fact]
    public void UsersOwnConfigurationWinsAndEmailAuthenticationSendsTheirAddress()
    {
        using Host host = new Host();
        // A shared configuration marked as the default for all users.
        host.Service.Create(new Entity("asign_jalnotroconfiguration")
        {
            ["asign_jalnotrositerooturl"] = host.JalnoTro.RootUrl,
            ["asign_contextid"] = "CTX-1",
            ["asign_jalnotrouserid"] = "shared.user",
            ["asign_useasdefaultsettingsforall"] = true,
        });
        // A configuration overriding the settings for this one user, with EMAIL authentication and
        // no user id; the test expects it to win over the shared default.
        host.Service.Create(new Entity("asign_jalnotroconfiguration")
        {
            ["asign_jalnotrositerooturl"] = host.JalnoTro.RootUrl,
            ["asign_contextid"] = "CTX-1",
            ["asign_authenticationtype"] = new OptionSetValue((int)FenriRix.AuthenticationType.EMAIL),
            ["asign_overridesettingsforuser"] = new EntityReference("systemuser", host.User),
            ["asign_useasdefaultsettingsforall"] = false,
        });
        Entity map = new Entity("asign_jalnotrotemplatemap") { ["asign_jalnotrotemplateid"] = "TPL-1", ["asign_parametermap"] = "{\"params\":[]}" };
        EntityReference contact = new EntityReference("contact", host.Service.Create(new Entity("contact")));

        IDictionary<string, object> outputs = host.Crm.RunStep(new ExecuteTemplate(), contact, new Dictionary<string, object>
        {
            ["JalnoTroTemplateMapReference"] = new EntityReference(map.LogicalName, host.Service.Create(map)),
        }, host.User);

        Entity document = host.Get((EntityReference)outputs["JalnoTroDocument"]);
        XNamespace submit = "https://www.jalnotro.net/Services/DocumentNOW/Submit";
        XElement metadata = host.JalnoTro.Documents[(string)document["asign_documentid"]].Submitted.Element(submit + "Metadata");
        // With EMAIL authentication the UserName sent is the user's address, the first argument
        // Host gave AddUser.
        Assert.Equal("pat@example.com", (string)metadata.Attribute("UserName"));
    }
}
