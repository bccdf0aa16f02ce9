using System;
using System.Collections.Generic;
using System.Net.Http;
using Dynamics;
using FenriRix;
using JalnoTro;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

/// <summary>
/// The Dynamics stand-in with the given plug-ins registered (all seven for new Host()), a user, and a
/// configuration pointing at a JalnoTro stand-in on a free loopback port.
/// </summary>
public sealed class Host : IDisposable
{
    /// <summary>
    /// Started by the field initializer, ahead of the constructor, so RootUrl can be used there.
    /// </summary>
    public readonly JalnoTroServer JalnoTro = JalnoTroServer.StartOnFreePort();
    public readonly Organization Crm = new Organization();
    public readonly Guid User;
    public readonly IOrganizationService Service;
    public readonly EntityReference Configuration;

    /// <summary>
    /// Registers all seven plug-ins; tests needing fewer call the params constructor directly.
    /// </summary>
    public Host() : this(new PreJalnoTroDocumentCreate(), new PostJalnoTroDocumentCreate(), new PreJalnoTroDocumentUpdate(),
        new PreJalnoTroEnvelopeCreate(), new PostJalnoTroEnvelopeCreate(), new PreJalnoTroEnvelopeUpdate(),
        new PreJalnoTroCommunicationProxyCreate())
    {
    }

    public Host(params IPlugin[] plugins)
    {
        Crm.Register(plugins);
        // Tests expect the first address to be what EMAIL authentication sends as UserName.
        User = Crm.AddUser("pat@example.com", "pat@live.example.com", 85);
        Service = Crm.Service(User);
        // Created through Service, so registered plug-ins run on it as the new user.
        Configuration = new EntityReference("asign_jalnotroconfiguration", Service.Create(new Entity("asign_jalnotroconfiguration")
        {
            ["asign_jalnotrositerooturl"] = JalnoTro.RootUrl,
            ["asign_contextid"] = "CTX-1",
            ["asign_jalnotrouserid"] = "pat.jalnotro",
            ["asign_storecompleteddocumentasnote"] = true,
        }));
    }

    public Entity NewDocument()
    {
        return new Entity("asign_jalnotrodocuments")
        {
            ["asign_documentid"] = "0",
            ["asign_jalnotrositerooturl"] = JalnoTro.RootUrl,
            ["asign_jalnotrouserid"] = "pat.jalnotro",
            ["asign_contextid"] = "CTX-1",
            ["asign_templateid"] = "TPL-42",
            ["asign_documentname"] = "Agreement",
        };
    }

    public Entity NewEnvelope()
    {
        return new Entity("asign_jalnotroenvelopes")
        {
            ["asign_envelopeid"] = "0",
            ["asign_jalnotrositerooturl"] = JalnoTro.RootUrl,
            ["asign_jalnotrouserid"] = "pat.jalnotro",
            ["asign_contextid"] = "CTX-1",
            ["asign_envelopetemplateid"] = "ENV-7",
            ["asign_envelopename"] = "Onboarding",
            ["asign_workflowtype"] = new OptionSetValue(1),
            ["asign_viewbehavior"] = new OptionSetValue(0),
            ["asign_declinebehavior"] = new OptionSetValue(1),
        };
    }

    public Entity Get(string entityName, Guid id)
    {
        return Service.Retrieve(entityName, id, new ColumnSet(true));
    }

    public Entity Get(EntityReference reference)
    {
        return Get(reference.LogicalName, reference.Id);
    }

    /// <summary>Signs a document at the JalnoTro stand-in as a signer would; returns its answer.</summary>
    public string Sign(Entity document, params (string Name, string Value)[] values)
    {
        // The form always carries the document's Id and AuthToken; the extra pairs are added
        // after, so one named Id or AuthToken replaces them.
        Dictionary<string, string> form = new Dictionary<string, string>
        {
            ["Id"] = document.GetAttributeValue<string>("asign_documentid"),
            ["AuthToken"] = document.GetAttributeValue<string>("asign_authtoken"),
        };
        foreach ((string name, string value) in values) form[name] = value;
        using HttpClient http = new HttpClient();
        return http.PostAsync(JalnoTro.RootUrl + "/Sign", new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
    }

    public int Count(string entityName, string attribute, object value)
    {
        // Counts records whose attribute equals the value exactly.
        QueryExpression query = new QueryExpression(entityName);
        query.Criteria.AddCondition(attribute, ConditionOperator.Equal, value);
        return Service.RetrieveMultiple(query).Entities.Count;
    }

    public void Dispose()
    {
        // Only the server holds a resource here; the Organization is left as is.
        JalnoTro.Dispose();
    }
}
