/*
 * Implements workflow steps and helpers for a document and envelope integration on the
 * organization service. Each CodeActivity gets tracing, the workflow context and a service for the
 * calling user, then writes a value of 1 into a flag column on one or more records. CheckStatus
 * flags only the record the workflow runs on. CheckAllStatus flags that record and then up to 50
 * pending asign_jalnotrodocuments records. CloseEnvelope flags an envelope given as an input
 * argument, and JalnoTroUtilities holds a SOAP POST helper and a recursive parser that turns a
 * bracketed entity path into a chain of JalnoTroLinkEntity links.
 */
using System;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;
using Microsoft.Xrm.Sdk.Query;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FenriRix
{
    class JalnoTroUtilities
    {
        /// <summary>
        /// Posts the envelope as UTF-8 and returns the full response body as a string. Every
        /// failure is traced first. With attempt above 1 the exception is rethrown; with 1 or less,
        /// null is returned, so callers must treat null as a failed call.
        /// </summary>
        public static string JalnoTroAction(ITracingService tracingService, string envelope, string serviceURL, string soapAction, int attempt)
        {
            try
            {
                byte[] envelopeBytes = Encoding.UTF8.GetBytes(envelope);
                tracingService.Trace("invoking HttpWebRequest.Create(serviceURL).");
                // ServicePointManager is process-wide, so enabling TLS 1.0 through 1.2 here also
                // applies to every later request made in the same process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                var request = WebRequest.Create(serviceURL) as HttpWebRequest;
                // The executing assembly must carry JalnoTroAssemblyAttribute. Without it, reading
                // CRMSolutionVersion throws before anything is sent.
                request.UserAgent = string.Format("JalnoTro.CRMSolution/{0}", Assembly.GetExecutingAssembly().GetCustomAttribute<JalnoTroAssemblyAttribute>().CRMSolutionVersion);
                request.Headers.Add("SOAPAction", soapAction);
                request.ContentType = "text/xml;charset=\"utf-8\"";
                request.Accept = "text/xml";
                request.Method = "POST";
                request.AllowAutoRedirect = true;
                // 120000 ms gives GetRequestStream and GetResponse two minutes each before a
                // timeout WebException is raised.
                request.Timeout = 120000;
                // ContentLength must be set before GetRequestStream and must be the byte count,
                // not the character count; non-ASCII characters in the envelope make the two
                // differ.
                request.ContentLength = envelopeBytes.Length;
                // Sends Connection: close, so the connection is not kept for reuse after this
                // call.
                request.KeepAlive = false;
                tracingService.Trace("invoking request.GetRequestStream().");
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(envelopeBytes, 0, envelopeBytes.Length);
                }
                tracingService.Trace("invoking request.GetResponse().");
                // A non-success HTTP status, such as a SOAP fault returned with 500, surfaces here
                // as a WebException handled below.
                var response = request.GetResponse();
                string responseEnvelope = null;

                tracingService.Trace("invoking request.GetResponseStream().");
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader responseReader = new StreamReader(stream))
                    {
                        tracingService.Trace("invoking responseReader.ReadToEnd().");
                        // StreamReader decodes with its default UTF-8, honouring a byte-order
                        // mark, whatever charset the response declares.
                        responseEnvelope = responseReader.ReadToEnd();
                    }
                }

                tracingService.Trace("returning responseEnvelope.");
                return responseEnvelope;
            }
            catch (WebException e)
            {
                tracingService.Trace("A WebException occured in JalnoTroUtilities: {0}", e.Message);
                // Errors while reading the error body are swallowed so they cannot replace the
                // original WebException.
                try
                {
                    // The error body is traced only when the server sent a positive
                    // Content-Length; a chunked response reports -1 and its body is skipped.
                    if (e.Response != null && e.Response.ContentLength > 0)
                    {
                        using (var stream = e.Response.GetResponseStream())
                        {
                            if (stream != null)
                            {
                                using (var sr = new StreamReader(stream))
                                {
                                    if (sr != null)
                                    {
                                        tracingService.Trace(sr.ReadToEnd());
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }
                // With attempt of 1 or less, control falls through to the final return null
                // instead of throwing.
                if (attempt > 1)
                {
                    throw e;
                }
            }
            catch (Exception ex)
            {
                // Non-HTTP errors follow the same attempt rule, but only the message is traced,
                // without the stack.
                tracingService.Trace(ex.Message);
                if (attempt > 1)
                {
                    throw ex;
                }
            }
            // Reached only when a failure was swallowed because attempt was 1 or less.
            return null;
        }

        /// <summary>
        /// Appends one JalnoTroLinkEntity per entity in the expression, outermost first, and
        /// recurses into nested brackets. When a new entry is added, its name is written back as
        /// the previous entry's fromentityname. Example: "contact[account.parentcustomerid]" yields
        /// to=contact, tofield=contactid, from=account, fromfield=parentcustomerid. Errors are
        /// traced and swallowed, so the list may be left partly filled.
        /// </summary>
        public static void parseEntityRelationships(ref ITracingService tracingService, ref List<JalnoTroLinkEntity> entities, string toparse)
        {
            try
            {
                //are there field relationships.  they will be in the form [enitity.Field>targetentityfield]
                int index = toparse.IndexOf('[');
                string entityname = string.Empty;
                // Text before the first '[' is the entity name. Without a bracket, the whole
                // string is the name and no field details are set.
                if (index >= 0)
                {
                    entityname = toparse.Substring(0, index);
                }
                else
                {
                    entityname = toparse;
                }
                if (entities.Count > 0)
                {
                    entities[entities.Count - 1].fromentityname = entityname;
                }
                // tofield defaults to the entity name plus "id", so contact gives contactid;
                // bracket contents below may overwrite it.
                var entity = new JalnoTroLinkEntity()
                {
                    toentityname = entityname,
                    tofield = entityname + "id"
                };
                entities.Add(entity);
                if (index >= 0)
                {
                    // The pattern is anchored and greedy: the text from the first '[' must end in
                    // ']', and the group takes everything between the outermost brackets, nested
                    // ones included. If it does not end in ']', nothing matches and the entry
                    // keeps its defaults.
                    string brackPattern = "^\\[(.*)\\]$";
                    var matches = Regex.Matches(toparse.Substring(index), brackPattern);
                    if (matches.Count.Equals(1))
                    {
                        if (matches[0].Groups.Count.Equals(2))
                        {
                            string inner = matches[0].Groups[1].Value;
                            int lastDot = inner.LastIndexOf('.');
                            // A dot must appear after the first character. No dot, or a dot at
                            // position 0, goes to the else branch that only understands "from>to".
                            if (lastDot > 0)
                            {
                                // Example: "contact[account[systemuser.ownerid].parentcustomerid]"
                                // splits at the last dot. The contact entry gets fromfield
                                // parentcustomerid, and the recursive call on
                                // "account[systemuser.ownerid]" writes account into it as
                                // fromentityname, then adds account with from systemuser.ownerid.
                                if (inner.Contains("["))
                                {
                                    //this has three entity refs chained together
                                    //process inner, there will be on more layer of ['s
                                    string lastpart = inner.Substring(lastDot + 1);
                                    inner = inner.Substring(0, lastDot);
                                    // A final segment in brackets after the last dot, such as
                                    // "[x>y]", sets fromfield and tofield from its inside; "[x]"
                                    // sets only fromfield.
                                    if (lastpart.Contains("["))
                                    {
                                        var matches2 = Regex.Matches(lastpart, brackPattern);
                                        if (matches2.Count.Equals(1))
                                        {
                                            if (matches2[0].Groups.Count.Equals(2))
                                            {
                                                string inner2 = matches2[0].Groups[1].Value;
                                                if (inner2.Contains(">"))
                                                {
                                                    string[] parts = inner2.Split('>');
                                                    entity.fromfield = parts[0];
                                                    entity.tofield = parts[1];
                                                }
                                                else
                                                {
                                                    entity.fromfield = inner2;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        entity.fromfield = lastpart;
                                    }
                                    // The recursion adds the next entry and, through the
                                    // write-back near the top, fills this entry's fromentityname.
                                    parseEntityRelationships(ref tracingService, ref entities, inner);
                                }
                                else
                                {
                                    // '>' is checked before '.', so "account.x>y" gives fromfield
                                    // "account.x" and tofield "y", leaving fromentityname unset.
                                    // "entity.field" names the source entity directly, so no later
                                    // call is needed.
                                    if (inner.Contains(">"))
                                    {
                                        string[] parts = inner.Split('>');
                                        entity.fromfield = parts[0];
                                        entity.tofield = parts[1];
                                    }
                                    else if (inner.Contains("."))
                                    {
                                        string[] parts = inner.Split('.');
                                        entity.fromentityname = parts[0];
                                        entity.fromfield = parts[1];
                                    }
                                }
                            }
                            else
                            {
                                // Plain text without a dot or '>', such as "ownerid", leaves the
                                // entry unchanged.
                                if (inner.Contains(">"))
                                {
                                    string[] parts = inner.Split('>');
                                    entity.fromfield = parts[0];
                                    entity.tofield = parts[1];
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                tracingService.Trace("An error occurred checking for entiy reference for {0}: {1}", toparse, ex.Message);
            }
        }
    }

    /// <summary>
    /// One link in a parsed chain. toentityname and tofield give the entity and its join field, and
    /// fromentityname and fromfield give where it is reached from. Fields start as empty strings
    /// rather than null, so unset parts read as "".
    /// </summary>
    class JalnoTroLinkEntity
    {
        public string fromentityname = "";
        public string fromfield = "";
        public string toentityname = "";
        public string tofield = "";
    }

    public sealed class CheckAllStatus : CodeActivity
    {
        protected override void Execute(CodeActivityContext executionContext)
        {
            // Obtain the tracing service from the service provider.
            ITracingService tracingService = executionContext.GetExtension<ITracingService>();
            if (tracingService == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve tracing service.");
            }
            tracingService.Trace("Entered CheckAllStatus.Execute(), Activity Instance Id: {0}, Workflow Instance Id: {1}",
                executionContext.ActivityInstanceId, executionContext.WorkflowInstanceId);
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            if (context == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve workflow context.");
            }
            tracingService.Trace("CheckAllStatus.Execute(), Correlation Id: {0}, Initiating User: {1}",
                context.CorrelationId,
                context.InitiatingUserId);
            IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            // Starts as Guid.Empty and takes the primary id below. The bulk loop compares against
            // it to skip the current record, which has already been flagged.
            Guid entityId = new Guid();

            try
            {

                string entityName = context.PrimaryEntityName;
                entityId = context.PrimaryEntityId;

                Entity entity = new Entity(entityName);
                entity.Id = entityId;
                entity.Attributes.Add("asign_refresh", 1);
                service.Update(entity);

            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                // A fault on this first update is only traced, so the bulk refresh below still
                // runs.
                tracingService.Trace("Exception: {0}", e.ToString());
            }


            // Plug-in business logic goes here.
            try
            {

                QueryExpression qe = new QueryExpression();
                qe.EntityName = "asign_jalnotrodocuments";
                qe.ColumnSet = new ColumnSet("asign_jalnotrodocumentsid");
                // At most 50 records are taken, oldest createdon first. With more than 50 pending,
                // the newer ones are not flagged in this run.
                qe.TopCount = 50;
                qe.AddOrder("createdon", OrderType.Ascending);
                // The Or group matches a status exactly "Submitted" or "Created", or any value
                // starting with "In Progress".
                FilterExpression filter = qe.Criteria.AddFilter(LogicalOperator.Or);
                filter.AddCondition("asign_jalnotrostatus", ConditionOperator.Equal, "Submitted");
                filter.AddCondition("asign_jalnotrostatus", ConditionOperator.Equal, "Created");
                filter.AddCondition("asign_jalnotrostatus", ConditionOperator.BeginsWith, "In Progress");


                EntityCollection ec = service.RetrieveMultiple(qe);

                for (int i = 0; i < ec.Entities.Count; i++)
                {
                    // Each update has its own try with an empty catch, so one failing record
                    // neither stops the rest nor leaves a trace.
                    try
                    {
                        // The id column is in the ColumnSet, so it is present. A missing value
                        // would read as Guid.Empty and still be updated.
                        Guid id = ec.Entities[i].GetAttributeValue<Guid>("asign_jalnotrodocumentsid");
                        if (!entityId.Equals(id))
                        {

                            Entity entity = new Entity("asign_jalnotrodocuments");
                            entity.Id = id;
                            entity.Attributes.Add(new KeyValuePair<string, object>("asign_refresh", 1));
                            service.Update(entity);
                        }

                    }
                    catch (Exception)
                    {

                    }
                }

            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                // Only organization-service faults from the query are traced and rethrown here;
                // other exception types propagate untraced.
                tracingService.Trace("Exception: {0}", e.ToString());
                throw;
            }

            tracingService.Trace("Exiting CheckAllStatus.Execute(), Correlation Id: {0}", context.CorrelationId);
        }
    }

    /// <summary>
    /// Sets asign_refresh to 1 on the record the workflow runs on.
    /// </summary>
    public sealed class CheckStatus : CodeActivity
    {
        protected override void Execute(CodeActivityContext executionContext)
        {
            // Obtain the tracing service from the service provider.
            ITracingService tracingService = executionContext.GetExtension<ITracingService>();
            if (tracingService == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve tracing service.");
            }
            tracingService.Trace("Entered CheckStatus.Execute(), Activity Instance Id: {0}, Workflow Instance Id: {1}",
                executionContext.ActivityInstanceId, executionContext.WorkflowInstanceId);
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            if (context == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve workflow context.");
            }
            tracingService.Trace("CheckStatus.Execute(), Correlation Id: {0}, Initiating User: {1}",
                context.CorrelationId,
                context.InitiatingUserId);
            IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            try
            {

                string entityName = context.PrimaryEntityName;
                Guid entityId = context.PrimaryEntityId;

                Entity entity = new Entity(entityName);
                entity.Id = entityId;
                entity.Attributes.Add("asign_refresh", 1);
                service.Update(entity);
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                tracingService.Trace("Exception: {0}", e.ToString());
                // Unlike the first update in CheckAllStatus, a fault here is rethrown after
                // tracing and propagates out of Execute.
                throw;
            }
            tracingService.Trace("Exiting CheckStatus.Execute(), Correlation Id: {0}", context.CorrelationId);
        }
    }

    public sealed class CloseEnvelope : CodeActivity
    {
        /// <summary>
        /// Required input that the workflow designer limits to asign_jalnotroenvelopes records.
        /// </summary>
        [Input("JalnoTro Envelope to Close")]
        [ReferenceTarget("asign_jalnotroenvelopes")]
        [RequiredArgument]
        public InArgument<EntityReference> JalnoTroEnvelopeReference { get; set; }

        protected override void Execute(CodeActivityContext executionContext)
        {
            // Obtain the tracing service from the service provider.
            ITracingService tracingService = executionContext.GetExtension<ITracingService>();
            if (tracingService == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve tracing service.");
            }
            tracingService.Trace("Entered ExecuteTemplate.Execute(), Activity Instance Id: {0}, Workflow Instance Id: {1}",
                executionContext.ActivityInstanceId, executionContext.WorkflowInstanceId);
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            if (context == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve workflow context.");
            }
            tracingService.Trace("ExecuteTemplate.Execute(), Correlation Id: {0}, Initiating User: {1}",
                context.CorrelationId,
                context.InitiatingUserId);
            IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            // Plug-in business logic goes here.            
            try
            {
                EntityReference targetEnvelope = JalnoTroEnvelopeReference.Get(executionContext);

                // Only asign_close is retrieved, so the Update below sends just that column along
                // with the id.
                Entity entity = service.Retrieve(targetEnvelope.LogicalName, targetEnvelope.Id, new ColumnSet("asign_close"));

                if (entity != null)
                {
                    entity["asign_close"] = 1;

                    service.Update(entity);
                }
                else
                {
                    tracingService.Trace("Envelope entity was not found.");
                    // This plain Exception is not a FaultException, so the catch below lets it
                    // pass without a second trace.
                    throw new Exception("Envelope entity was not found.");
                }

            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                tracingService.Trace("Exception: {0}", e.ToString());
                throw;
            }
            tracingService.Trace("Exiting CloseEnvelope.Execute(), Correlation Id: {0}", context.CorrelationId);
        }
    }
}
