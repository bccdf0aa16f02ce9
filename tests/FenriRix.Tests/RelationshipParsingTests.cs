/*
 * A theory that runs parseEntityRelationships on path strings and compares its links, flattened to
 * "from.field>to.field" and joined by " | ".
 */
using System.Collections.Generic;
using System.Linq;
using FenriRix;
using Microsoft.Xrm.Sdk;
using Xunit;

public class RelationshipParsingTests
{
    private class Tracer : ITracingService
    {
        public void Trace(string format, params object[] args) { }
    }

    private static string Parse(string path)
    {
        ITracingService tracer = new Tracer();
        List<JalnoTroLinkEntity> links = new List<JalnoTroLinkEntity>();
        // The links list is filled by the call; an empty list means no link was parsed.
        JalnoTroUtilities.parseEntityRelationships(ref tracer, ref links, path);
        return string.Join(" | ", links.Select(l => $"{l.fromentityname}.{l.fromfield}>{l.toentityname}.{l.tofield}"));
    }

    [Theory]
    [InlineData("contact", ".>contact.contactid")]
    [InlineData("contact[account.parentcustomerid]", "account.parentcustomerid>contact.contactid")]
    [InlineData("contact[parentcustomerid>accountid]", ".parentcustomerid>contact.accountid")]
    [InlineData("contact[account[asign_jalnotrodocuments.asign_accountid].primarycontactid]",
        "account.primarycontactid>contact.contactid | asign_jalnotrodocuments.asign_accountid>account.accountid")]
    public void ParsesEachFormOfAPath(string path, string expected)
    {
        Assert.Equal(expected, Parse(path));
    }
}
