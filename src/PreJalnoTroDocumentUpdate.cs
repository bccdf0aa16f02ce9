/*
 * Keeps an asign_jalnotrodocuments record in step with a remote document service by calling its
 * SOAP operations while an Update of that record is processed. The handler reads the stored
 * record, then QueryStatus asks for the status of documents not yet finished, and only when it
 * returns true does QueryHistory fetch the event history. Both write into the Target of the
 * update, so their results are saved with it and need no separate Update call. When the document
 * has just become Completed, or was Completed and the update sets asign_refresh to 1,
 * GetCompletedDocument may store the signed PDF as a note and GetDocumentValues may copy entered
 * values onto related records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Text = System.Text;
using Xml = System.Xml;
using IO = System.IO;
using Net = System.Net;

namespace FenriRix
{
    /// <summary>
    /// Plugin handler whose only registered work is ExecutePreJalnoTroDocumentUpdate; the other
    /// private methods are called from it in a fixed order: status, history, completed document,
    /// document values.
    /// </summary>
    public class PreJalnoTroDocumentUpdate : Plugin
    {
        /// <summary>
        /// PreJalnoTroDocumentUpdate Plugin constructor.
        /// </summary>
        public PreJalnoTroDocumentUpdate()
            : base(typeof(PreJalnoTroDocumentUpdate))
        {
            // The tuple pairs stage 20, the pipeline's pre-operation stage, and the Update message
            // on asign_jalnotrodocuments with the handler. Because the handler runs before the
            // save, attributes it adds to or changes in Target are written by the same database
            // operation.
            this.RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(20, "Update", "asign_jalnotrodocuments", new Action<LocalPluginContext>(this.ExecutePreJalnoTroDocumentUpdate)));
        }

        /// <summary>
        /// Drives one update: reads the stored record, queries the remote service, and edits the
        /// Target entity in place. Exceptions from QueryStatus, QueryHistory, GetCompletedDocument
        /// and HaveDocument escape as InvalidPluginExecutionException and cancel the whole update,
        /// while GetDocumentValues only traces its errors.
        /// </summary>
        protected void ExecutePreJalnoTroDocumentUpdate(LocalPluginContext localContext)
        {
            // A null context leaves no services to work with, so the call fails at once rather
            // than with a NullReferenceException further down.
            if (localContext == null)
            {
                throw new ArgumentNullException("localContext");
            }

            #region Required variables from context
            //get access to services we need
            ITracingService tracingService = localContext.TracingService;
            // The execution context gives the Target, the depth of nested calls and the id and
            // logical name of the record being updated.
            IPluginExecutionContext context = localContext.PluginExecutionContext;
            // All reads, creates, associations and updates of related records below go through
            // this one organization service.
            IOrganizationService orgService = localContext.OrganizationService;

            //Getting reference to the update target ...
            //if we're not updating entities, then we are already doing something wrong
            if (!context.InputParameters.Contains("Target") || !(context.InputParameters["Target"] is Entity))
            {
                // An Update without an Entity in Target carries nothing to merge results into, so
                // the handler ends silently and lets the save go ahead unchanged.
                return;
            }
            #endregion

            #region Check for fatal errors

            // Depth counts how deeply this call is nested in other plugin or workflow operations;
            // calls nested more than three levels deep return without any remote query, so updates
            // made further down the chain are saved as sent.
            tracingService.Trace(string.Format("context.Depth={0}", context.Depth));

            //special check to fix a problem occurring where the UpdateDependentRecords returns an error to set signing steps on tfe linked SIgninglog
            if (context.Depth > 3)
                return;

            #endregion


            #region Retrieve the existing document

            //we'll want to retrieve the existing document to figure out what we're updating or supposed to be doing
            string primaryEntityName = context.PrimaryEntityName;
            // The id of the record being updated; Retrieve below and HaveDocument both use it to
            // find the stored record and its notes.
            Guid recordId = context.PrimaryEntityId;

            //we'll build a column set on the attributes required by JalnoTro
            ColumnSet cols = new ColumnSet("asign_jalnotrostatus", "asign_documenthistory", "asign_storecompleteddocumentasnote", 
                "asign_allowupdatebyentereddata", "asign_documentvalues", "asign_jalnotrositerooturl", "asign_contextid",
                "asign_documentid", "asign_authtoken", "asign_completeddocumentpassword");

            //here we're adding all string and lookup attributes that may have been provided
            //we need to do this since we don't have access to the updated entity, only the entity from context
            RetrieveEntityRequest retrieveEntityReq = new RetrieveEntityRequest();
            // Asking for the metadata as if published includes attributes that exist but have not
            // been published yet, so they can be added to the column set too.
            retrieveEntityReq.RetrieveAsIfPublished = true;
            retrieveEntityReq.LogicalName = primaryEntityName;
            // Restricting the filter to attributes keeps the response to the attribute list that
            // the loop below walks.
            retrieveEntityReq.EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Attributes;
            // This metadata request runs on every execution of the handler, so each update pays
            // one extra Execute call before the Retrieve.
            RetrieveEntityResponse retrieveEntityRes = (RetrieveEntityResponse)orgService.Execute(retrieveEntityReq);
            // Types other than String and Lookup are not fetched, so GetDocumentValues can only
            // resolve JotBlock names through lookup attributes (and string attributes with
            // matching names).
            foreach (Microsoft.Xrm.Sdk.Metadata.AttributeMetadata metadata in retrieveEntityRes.EntityMetadata.Attributes)
            {
                // Every string and lookup attribute of the entity is added to the column set. The
                // JotBlock names in GetDocumentValues look up "asign_<name>id" and "new_<name>id" in
                // this retrieved record, so only attributes fetched here can be found there.
                if (metadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.String
                    || metadata.AttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Lookup) { cols.AddColumn(metadata.LogicalName); }
            }

            // Returns the values stored before this update; values pending in Target are not seen
            // here. For example, if the same update sets a new asign_documentid, the remote calls
            // below still send the stored one. The SDK omits null-valued attributes from the
            // result, so ContainsKey checks on entity later mean the field holds a value.
            Entity entity = orgService.Retrieve(primaryEntityName, recordId, cols);

            #endregion
            
            #region Setup the update entity

            // Target holds only the attributes this update sends; every key added to it below
            // becomes part of the save, and keys removed from it are not written.
            var updateEntity = (Entity)context.InputParameters["Target"];

            //trace the solution version of this assembly
            JalnoTroAssemblyAttribute version = Assembly.GetExecutingAssembly().GetCustomAttribute<JalnoTroAssemblyAttribute>();
            // This assumes the assembly carries JalnoTroAssemblyAttribute. If it does not, version
            // is null and this line throws before any processing.
            tracingService.Trace(version.CRMSolutionVersion);

            //this may be a hack to circumvent the fact that a 0 int as part of a query will drop that column out
            if (updateEntity.Attributes.ContainsKey("asign_documentid") && updateEntity.GetAttributeValue<string>("asign_documentid") == "0")
            {
                // Removing the key keeps the stored asign_documentid; the remote calls read it
                // from entity, not from Target, so they are not affected either way.
                updateEntity.Attributes.Remove("asign_documentid");
            }
            //this too may be a hack to circumvent the fact that a "0" string as part of a query will drop that column out
            if (updateEntity.Attributes.ContainsKey("asign_authtoken") && updateEntity.GetAttributeValue<string>("asign_authtoken") == "0")
            {
                // As with asign_documentid, dropping the key leaves the stored token in place for
                // this and later calls.
                updateEntity.Attributes.Remove("asign_authtoken");
            }
            #endregion

            #region Processing of the asign_refresh field

            // doComplete becomes true only when this update itself sets asign_refresh to 1; it
            // lets an already Completed document be processed again.
            bool doComplete = false;
            // GetAttributeValue<int> is only reached when the key exists, so a missing
            // asign_refresh simply leaves doComplete false.
            if (updateEntity.Attributes.ContainsKey("asign_refresh") && updateEntity.GetAttributeValue<int>("asign_refresh") == 1)
            {
                //refresh has been triggered -- remove the key and force load
                updateEntity["asign_refresh"] = 0;
                // Writing 0 back into Target means the saved value is 0, so asign_refresh acts as
                // a one-shot trigger: the next update runs the completed-document steps again only
                // if it sets 1 once more.
                doComplete = true;
                // The trace records the id from Target, which is the id of the record being
                // updated.
                tracingService.Trace("asign_refresh was set on the document record {0}", updateEntity.Id);
            }

            #endregion

            #region Query the status of the document

            //Query the document status
            string newstatus = string.Empty;
            // QueryStatus returns true only after it has written a status into updateEntity. It
            // returns false when the stored status is past the open states (such as Completed) or
            // the response carries no StatusType, so history is fetched only for documents that
            // were still open. Example: stored "In Progress" and remote "Completed" gives true,
            // newstatus "Completed", and then a history query.
            if (QueryStatus(ref context, ref orgService, ref tracingService, ref entity, ref updateEntity, ref newstatus))
            {
                //query the document history if status check was success
                QueryHistory(ref context, ref orgService, ref tracingService, ref entity, ref updateEntity);
            }

            #endregion

            #region Check for completed documents for storing or retrieval of entered data

            //if document is marked as completed:
            tracingService.Trace("Checking newstatus for need to retrieve completed document");
            // curstatus is the status saved before this update, not the one QueryStatus may just
            // have put into Target.
            string curstatus = entity.GetAttributeValue<string>("asign_jalnotrostatus");
            // Two cases enter. A document that was open and now reports "Completed" sets newstatus
            // to "Completed". A document already stored as "Completed" skips QueryStatus, so
            // newstatus stays empty and it enters only with doComplete. An "In Progress: ..."
            // value never equals "Completed", so documents still being signed never enter.
            if (newstatus.Equals("Completed") 
                || ((curstatus != null && curstatus.Equals("Completed")) && doComplete.Equals(true)))
            {
                // store a copy of the document as an attachment if required:
                if (entity.GetAttributeValue<bool>("asign_storecompleteddocumentasnote"))
                {
                    // HaveDocument looks for an existing note named Signed.PDF on this record, so
                    // a refresh on a document whose PDF is already attached does not download a
                    // second copy.
                    if (!HaveDocument(ref orgService, ref tracingService, entity.Id))
                    {
                        tracingService.Trace("To call GetCompletedDocument");
                        // GetCompletedDocument rethrows every failure as
                        // InvalidPluginExecutionException; the update is then cancelled and the
                        // flag assignments below are not reached.
                        GetCompletedDocument(ref context, ref orgService, ref tracingService, ref entity);
                        if (updateEntity.Attributes.ContainsKey("asign_storecompleteddocumentasnote"))
                        {
                            // Clearing the flag in Target means later completions and refreshes
                            // skip the download; when a note already existed the flag stays set
                            // and HaveDocument guards each later pass instead.
                            updateEntity["asign_storecompleteddocumentasnote"] = false;
                        }
                        else
                        {
                            // Target did not carry the flag, so a new key is added to have the
                            // save write false.
                            updateEntity.Attributes.Add(new KeyValuePair<string, object>("asign_storecompleteddocumentasnote", false));
                        }
                    }
                }

                //and update any fillable fields contained within with values the customer has entered into the signed document:
                if (entity.Attributes.ContainsKey("asign_allowupdatebyentereddata"))
                {
                    // The key is present only when the stored value is not null, because Retrieve
                    // omits nulls; a stored false enters here but skips the fetch below.
                    bool allowUpdate = entity.GetAttributeValue<bool>("asign_allowupdatebyentereddata");
                    // Starts empty so that a record without stored document values passes the
                    // emptiness test below.
                    string documentValuesXml = string.Empty;
                    if (entity.Attributes.ContainsKey("asign_documentvalues"))
                    {
                        // The stored values from an earlier fetch; their presence is what stops
                        // values from being fetched and applied a second time.
                        documentValuesXml = entity.GetAttributeValue<string>("asign_documentvalues");
                    }
                    // Example: allow set and asign_documentvalues absent or empty gives a fetch;
                    // allow set and the field already holding JotBlocks XML gives no fetch, even
                    // on a refresh.
                    if (allowUpdate && (documentValuesXml == null || documentValuesXml.Equals(string.Empty)))
                    {
                        tracingService.Trace("To call GetDocumentValues");
                        // Besides writing asign_documentvalues into updateEntity,
                        // GetDocumentValues updates related records directly through the service,
                        // so those changes are saved by their own Update calls rather than with
                        // this record.
                        GetDocumentValues(ref context, ref orgService, ref tracingService, ref entity, ref updateEntity);
                        // The allow flag is cleared only once the values are stored. GetDocumentValues
                        // traces and swallows its errors, so after a failed fetch the flag stays set
                        // and a later refresh fetches the values again.
                        bool valuesStored = updateEntity.Attributes.ContainsKey("asign_documentvalues");
                        if (valuesStored && updateEntity.Attributes.ContainsKey("asign_allowupdatebyentereddata"))
                        {
                            updateEntity["asign_allowupdatebyentereddata"] = false;
                        }
                        else if (valuesStored)
                        {
                            updateEntity.Attributes.Add(new KeyValuePair<string, object>("asign_allowupdatebyentereddata", false));
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// GetDocumentValues() - internal function that calls JalnoTro's web service to query for document values and process the response
        /// </summary>
        /// <param name="context">plugin execution context which is our window into the CRM system</param>
        /// <param name="service">organization service proxy we can use to query or update CRM database</param>
        /// <param name="tracingService">tracing service we can use to log debug statements to the Plugin Trace log</param>
        /// <param name="entity">the CRM database entity describing the JalnoTro document tracking record that will receive the updated document data</param>
        /// <param name="updateEntity">a copy of the CRM database entity to update within the database after document values are processed</param>
        private void GetDocumentValues(ref IPluginExecutionContext context,
                                       ref IOrganizationService service,
                                       ref ITracingService tracingService,
                                       ref Entity entity, 
                                       ref Entity updateEntity)
        {

            //note:: we trim these to remove excess white space that may have been entered during field mapping
            string rootUrl = entity.GetAttributeValue<string>("asign_jalnotrositerooturl").Trim();
            // asign_jalnotrositerooturl and asign_contextid must hold values: GetAttributeValue
            // returns null for a missing attribute, and Trim on null would throw here, outside the
            // try below, ending the whole update.
            string contextId = entity.GetAttributeValue<string>("asign_contextid").Trim();
            // The id and token are not trimmed; a missing value is formatted as an empty attribute
            // value in the request.
            string documentId = entity.GetAttributeValue<string>("asign_documentid");
            string authToken = entity.GetAttributeValue<string>("asign_authtoken");


            // The trace shows the stored document id that goes into the query.
            tracingService.Trace("GetDocumentValues query for documentid={0}", documentId);
            // Everything inside this try is traced rather than rethrown, so a failed values query
            // never cancels the update; the caller then finds no asign_documentvalues key in
            // updateEntity.
            try
            {
                //we qualify here to use the v2 service end point
                string strEndpoint = String.Format("{0}/Services/DocumentNOW/v2/DocumentNOW.svc/GetDocumentValues/text", rootUrl);
                // The SOAPAction header names the operation, while the endpoint is the stored root
                // URL followed by the service path of the values operation.
                string strAction = "https://www.jalnotro.net/Services/DocumentNOW/GetDocumentValues/IGetDocumentValuesService/GetDocumentValues";

                // The request envelope is assembled as text; the query element carries the context
                // identifier, document id and token as attributes.
                Text.StringBuilder sb = new Text.StringBuilder();
                sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                sb.Append("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\">");
                sb.Append("<s:Body xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                sb.Append("<GetDocumentValues xmlns=\"https://www.jalnotro.net/Services/DocumentNOW/GetDocumentValues\">");
                sb.AppendFormat("<DocumentValuesQuery  ContextIdentifier=\"{0}\" Id=\"{1}\" AuthToken=\"{2}\"/>", contextId, documentId, authToken);
                sb.Append("</GetDocumentValues>");
                sb.Append("</s:Body>");
                sb.Append("</s:Envelope>");

                // Unlike the other three remote calls, this one sends the HTTP request itself
                // rather than through JalnoTroUtilities.JalnoTroAction, and it is not retried.
                Net.HttpWebRequest req = Net.WebRequest.Create(strEndpoint) as Net.HttpWebRequest;

                req.Headers.Add("SOAPAction", strAction);
                req.ContentType = "text/xml;charset=\"utf-8\"";
                req.Accept = "text/xml";
                req.Method = "POST";
                req.AllowAutoRedirect = true;
                // The timeout is in milliseconds, so the call waits up to 60 seconds for a
                // response before HttpWebRequest throws a WebException, handled by the catch at
                // the end.
                req.Timeout = 60000;

                // ContentLength must be set before the request stream is opened; KeepAlive false
                // closes the connection once the response has been read.
                req.ContentLength = sb.Length;
                req.KeepAlive = false;
                // Disposing the writer and the stream completes the request body; this has to
                // happen before GetResponse, which sends it.
                using (IO.Stream stm = req.GetRequestStream())
                {
                    using (IO.StreamWriter stmw = new IO.StreamWriter(stm))
                    {
                        stmw.Write(sb);
                    }
                }

                // GetResponse throws a WebException for error status codes, so only successful
                // responses reach the parsing below.
                Net.WebResponse resp = req.GetResponse();
                string responseEnvelope = null;
                using (IO.Stream respstm = resp.GetResponseStream())
                {
                    using (IO.StreamReader rdr = new IO.StreamReader(respstm))
                    {
                        responseEnvelope = rdr.ReadToEnd();
                    }
                }
                // The whole body is read as one string; an empty body makes LoadXml throw, which
                // the final catch only traces.
                if (responseEnvelope != null)
                {
                    tracingService.Trace("responseEnvelope != null");

                    Xml.XmlDocument xmlDoc = new Xml.XmlDocument();
                    xmlDoc.LoadXml(responseEnvelope);
                    Xml.XmlNamespaceManager nsmgr = new Xml.XmlNamespaceManager(xmlDoc.NameTable);
                    // XPath 1.0 matches unprefixed names only in no namespace, so the service
                    // namespace gets the prefix "as" for the queries below.
                    nsmgr.AddNamespace("as", "https://www.jalnotro.net/Services/DocumentNOW/GetDocumentValues");

                    // The path starting with // searches the whole response for exception
                    // elements.
                    Xml.XmlNodeList exceptionNodes = xmlDoc.DocumentElement.SelectNodes("//as:DocumentValuesException", nsmgr);
                    // Only a Fatal severity stops processing. Example: one node with Severity
                    // "Warning" builds a message but throws nothing, and the values are still
                    // applied; one "Fatal" node among warnings throws with all messages joined.
                    if (exceptionNodes.Count > 0)
                    {
                        bool FatalError = false;
                        string exMessage = string.Empty;
                        foreach (Xml.XmlNode exceptionNode in exceptionNodes)
                        {
                            string sSeverity = string.Empty;
                            sSeverity = exceptionNode.Attributes["Severity"].Value;
                            if (sSeverity.Equals("Fatal"))
                                FatalError = true;
                            // Each entry starts on a new line, e.g. a newline, then "Error
                            // [Fatal]: " and the node text.
                            exMessage += String.Format("{0}Error [{1}]: {2}", Environment.NewLine, sSeverity, exceptionNode.InnerText);
                        }
                        if (FatalError)
                        {
                            // This exception is caught by the general catch at the end of this
                            // method, so it is traced and the update itself goes on.
                            throw new Exception(String.Format("Fatal error(s) occurred querying document values on documentid {0} through JalnoTro:{1}", documentId, exMessage));
                        }
                    }
                    
                    //Successful response so process
                    Xml.XmlNode jotBlockValues = xmlDoc.DocumentElement.SelectSingleNode("//as:JotBlocks", nsmgr);
                    // The raw JotBlocks XML is stored in asign_documentvalues before any parsing.
                    // This is what makes the empty-field test in ExecutePreJalnoTroDocumentUpdate
                    // skip later fetches, even if applying the values fails.
                    if (jotBlockValues != null)
                    {

                        //first update the document record with the xml of returned values
                        string jotBlockXml = jotBlockValues.OuterXml;
                        // The same key may already be in Target if the update sent it, so it is
                        // overwritten instead of added twice.
                        if (updateEntity.Attributes.ContainsKey("asign_documentvalues"))
                        {
                            updateEntity["asign_documentvalues"] = jotBlockXml;
                        }
                        else
                        {
                            updateEntity.Attributes.Add("asign_documentvalues", jotBlockXml);
                        }

                        //then parse that xml for data fields and values to apply to the linked entities
                        Xml.XmlNodeList jotBlocks = jotBlockValues.SelectNodes("//as:JotBlockInfo", nsmgr);
                        if (jotBlocks.Count > 0)
                        {
                            // Each block has its own try, so one block that cannot be resolved or
                            // converted is traced and the rest are still applied.
                            foreach (Xml.XmlNode jotBlock in jotBlocks)
                            {
                                try
                                {
                                    string sName = string.Empty;
                                    string sValue = string.Empty;
                                    // Name and Value are both required; a block missing either
                                    // attribute throws here and is skipped by the per-block catch.
                                    sName = jotBlock.Attributes["Name"].Value;
                                    sValue = jotBlock.Attributes["Value"].Value;
                                    // Only the name is written to the trace.
                                    tracingService.Trace("in [foreach (XmlNode jotBlock in jotBlockNodes)]: name={0}", sName, sValue);

                                    //split the name into entityname.fieldname
                                    int loc = sName.LastIndexOf('.');
                                    string nextName = string.Empty;
                                    string nextId = string.Empty;

                                    // er collects the record to write to; it stays null when no
                                    // route below can resolve one.
                                    if (loc > 0)
                                    {
                                        EntityReference er = null;
                                        // childName is the lookup or relationship part; childField
                                        // may carry a type suffix after a colon, handled further
                                        // down.
                                        string childName = sName.Substring(0, loc);
                                        string childField = sName.Substring(loc + 1);


                                        //check to see if the attribute referenced is present in the CRM table
                                        if (entity.Attributes.ContainsKey("asign_" + childName + "id"))
                                        {
                                            // Direct case: this record holds a lookup named after
                                            // the child, e.g. "contact.firstname" uses
                                            // asign_contactid and the value goes to the contact it
                                            // points to.
                                            tracingService.Trace("item found: asign_{0}", childName);
                                            // The cast assumes a lookup; a string attribute with
                                            // the same name would throw InvalidCastException,
                                            // caught by the per-block catch.
                                            er = (EntityReference)entity.Attributes["asign_" + childName + "id"];
                                        }
                                        else if (entity.Attributes.ContainsKey("new_" + childName + "id"))
                                        {
                                            tracingService.Trace("item found: asign_{0}", childName);
                                            // Fallback to the new_ prefix for the same naming rule
                                            // when no asign_ lookup matches.
                                            er = (EntityReference)entity.Attributes["new_" + childName + "id"];
                                        }
                                        //try more complex parsing for an anti-namespaced attribute name
                                        else if (childName.Contains("["))
                                        {
                                            // Bracketed names describe a chain of related
                                            // entities, reached by building a query instead of
                                            // reading one lookup.
                                            tracingService.Trace("special processing required for " + sName);

                                            // JalnoTroUtilities.parseEntityRelationships fills
                                            // this list from childName; the loop below reads
                                            // fromentityname, toentityname, fromfield and tofield
                                            // from each item.
                                            List<JalnoTroLinkEntity> relationships = new List<JalnoTroLinkEntity>();
                                            JalnoTroUtilities.parseEntityRelationships(ref tracingService, ref relationships, childName);

                                            // An empty list leaves er null, so the block has no
                                            // effect beyond the trace.
                                            if (relationships.Count > 0)
                                            {
                                                //build an expression from the top level jalnotrodocument object using the extracted linkages
                                                QueryExpression qe = new QueryExpression();
                                                // link holds the innermost LinkEntity added so far;
                                                // each next entry is nested inside it to form a
                                                // chain of joins.
                                                LinkEntity link = null;
                                                // reference is the column on the queried entity to
                                                // filter on, and target the lookup on this record
                                                // that supplies the filter value.
                                                string reference = string.Empty;
                                                string target = string.Empty;

                                                // Shows how many relationship items were parsed from
                                                // the JotBlock name.
                                                tracingService.Trace("parsed entities.Count from JotBlock name is {0}", relationships.Count);
                                                // The list is walked from its last item to its
                                                // first. Example with items [A, B]: i = 2 handles B,
                                                // then i = 1 handles A, and A becomes the innermost
                                                // join whose field is read back.
                                                for (int i = relationships.Count; i > 0; i--)
                                                {
                                                    // An item with no fromentityname marks the entity
                                                    // the query starts from and supplies the filter, not
                                                    // a join.
                                                    if (relationships[i - 1].fromentityname.Length == 0) //this is a "root level entity" 
                                                    {
                                                        //then we don't attach this to the query since the connection field is declared in the following node entity.
                                                        //instead, simple record the names of the entity we're going to query
                                                        tracingService.Trace("Link modifier detected: the local field connecting to {0} is actually {1}, and the field in {0} is {2}", relationships[i - 1].toentityname, relationships[i - 1].fromfield, relationships[i - 1].tofield);
                                                        // The query's base entity is this item's
                                                        // toentityname, and its tofield is the column the
                                                        // filter condition is placed on.
                                                        qe.EntityName = relationships[i - 1].toentityname;
                                                        reference = relationships[i - 1].tofield;
                                                        if (relationships[i - 1].fromfield.Length == 0)
                                                        {
                                                            // With no fromfield, the lookup on this record is
                                                            // found by the asign_ or new_ naming rule; if
                                                            // neither exists the block throws and is skipped.
                                                            if (entity.Attributes.ContainsKey("asign_" + relationships[i - 1].toentityname + "id")) { target = "asign_" + relationships[i - 1].toentityname + "id"; }
                                                            else if (entity.Attributes.ContainsKey("new_" + relationships[i - 1].toentityname + "id")) { target = "new_" + relationships[i - 1].toentityname + "id"; }
                                                            else { throw new Exception(string.Format("Unable to determine field to update from {0}", sName)); }
                                                        }
                                                        else
                                                        {
                                                            // An explicit fromfield names the lookup on this
                                                            // record directly.
                                                            target = relationships[i - 1].fromfield;  //the end of the chain is where we need to go to find the id
                                                        }
                                                    }
                                                    else  //this is the normal case: we need to check for linkages and expand them as we go through this parsing, tracking which is the target table
                                                    {
                                                        // The join goes from fromentityname.fromfield to
                                                        // toentityname.tofield; an inner join drops base
                                                        // rows that have no match at that step.
                                                        LinkEntity newlink = new LinkEntity(relationships[i - 1].fromentityname, relationships[i - 1].toentityname, relationships[i - 1].fromfield, relationships[i - 1].tofield, JoinOperator.Inner);
                                                        // The first list item is handled last and names the
                                                        // entity whose field is written; its tofield is
                                                        // selected under the alias _linked, which is what
                                                        // the result loop searches for.
                                                        if (i.Equals(1))
                                                        {
                                                            tracingService.Trace("Will be querying fields from a related {0}", relationships[i - 1].toentityname);
                                                            nextName = relationships[i - 1].toentityname;
                                                            nextId = relationships[i - 1].tofield;
                                                            // Aliased link columns come back named
                                                            // "alias.column" and wrapped in AliasedValue, which
                                                            // is why the alias is fixed here.
                                                            newlink.EntityAlias = "_linked";
                                                            newlink.Columns.AddColumn(relationships[i - 1].tofield);
                                                        }
                                                        // The first join item processed starts the chain at
                                                        // the query root and sets qe.EntityName to its
                                                        // fromentityname, replacing any name a root item set
                                                        // earlier.
                                                        if (link == null)
                                                        {
                                                            qe.EntityName = relationships[i - 1].fromentityname;  //assume that we start with the asign document entity as the root
                                                            qe.LinkEntities.Add(newlink);
                                                        }
                                                        else
                                                        {
                                                            // Later items hang from the previous join, so the
                                                            // chain nests one level deeper for each item.
                                                            link.LinkEntities.Add(newlink);
                                                        }
                                                        // Moves the chain pointer to the join just added.
                                                        link = newlink;
                                                    }
                                                }
                                                // Shows which entity the query starts from once the
                                                // chain is built.
                                                tracingService.Trace("root entity on query is {0}", qe.EntityName);

                                                // A non-empty reference means a root item set the
                                                // filter column. Example: reference "contactid" and
                                                // target "asign_contactid" give the condition
                                                // contactid = id stored in this record's
                                                // asign_contactid.
                                                if (reference.Length > 0)
                                                {
                                                    // If the target lookup is empty on this record, this
                                                    // JotBlock throws and the per-block catch traces it;
                                                    // an unfiltered query would take an unrelated row.
                                                    if (entity.Attributes.ContainsKey(target))
                                                    {
                                                        // The lookup value supplies the id matched against
                                                        // reference in the condition below.
                                                        er = (EntityReference)entity.Attributes[target];
                                                        //the base filter is on the target entity id column in the source table
                                                        qe.Criteria.AddCondition(reference, ConditionOperator.Equal, er.Id);
                                                    }
                                                    else
                                                    {
                                                        // The trace names the filter column, while the check
                                                        // above was on the lookup held in target.
                                                        tracingService.Trace("referenced field not found: {0}", reference);
                                                        throw new Exception(string.Format("Unable to determine field to update from {0}", sName));
                                                    }
                                                }
                                                else
                                                {
                                                    // Without a root item, the base entity is matched by
                                                    // the naming rule. Example: qe.EntityName "account"
                                                    // with this record's asign_accountid pointing to an
                                                    // account gives the condition accountid = that
                                                    // account's id.
                                                    if (entity.Attributes.ContainsKey("asign_" + qe.EntityName + "id")) { er = (EntityReference)entity.Attributes["asign_" + qe.EntityName + "id"]; }
                                                    else if (entity.Attributes.ContainsKey("new_" + qe.EntityName + "id")) { er = (EntityReference)entity.Attributes["new_" + qe.EntityName + "id"]; }
                                                    else 
                                                    {
                                                        // Neither lookup exists, so the block cannot be tied
                                                        // to this record; the exception is traced by the
                                                        // per-block catch.
                                                        tracingService.Trace("referenced field not found: asign_{0}id OR new_{0}id", qe.EntityName);
                                                        throw new Exception(string.Format("Unable to determine field to update from {0}", sName)); 
                                                    }

                                                    // The condition column is built from the referenced
                                                    // entity's logical name plus "id".
                                                    if (er != null)
                                                    {
                                                        //the base filter is on the target entity id column in the source table
                                                        qe.Criteria.AddCondition(er.LogicalName + "id", ConditionOperator.Equal, er.Id);
                                                    }
                                                }

                                                // At most one row is read back, so when the joins
                                                // match several records only one of them is used.
                                                qe.TopCount = 1;  //should return only a single record...
                                                // The query runs through the same service, under the
                                                // rights of the plugin's caller.
                                                EntityCollection results = service.RetrieveMultiple(qe);
                                                // The result walk looks for the aliased column of
                                                // the innermost join and turns it into the reference
                                                // to update.
                                                foreach (Entity linked in results.Entities)
                                                {
                                                    tracingService.Trace("parsing entity {0}", linked.LogicalName);
                                                    foreach (KeyValuePair<string, object> attribute in linked.Attributes)
                                                    {
                                                        //the aliased column carries the link alias as its prefix
                                                        if (attribute.Key.Equals(string.Format("_linked.{0}", nextId)))
                                                        {
                                                            tracingService.Trace("linked entity found, looking for value of {0} on {1}", nextId, nextName);
                                                            tracingService.Trace("key name is {0}, value is {1}", attribute.Key, attribute.Value);
                                                            // The aliased value is cast to Guid, so the
                                                            // innermost tofield must be an id column; a lookup
                                                            // column would return an EntityReference and the
                                                            // cast would throw, skipping the block.
                                                            er = new EntityReference(nextName, (Guid)linked.GetAttributeValue<AliasedValue>(attribute.Key).Value);
                                                            // Only the first matching column is needed, so the
                                                            // attribute loop stops here.
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Reached when no lookup matches and the name has no
                                            // brackets; the block is skipped.
                                            tracingService.Trace(String.Format("entity references not found for {0}", sName));
                                        }

                                        //See if we found an entity reference in either of the cases above
                                        if (er != null)
                                        {
                                            // bval receives the number when a boolean value is
                                            // given as an integer.
                                            int bval = 0;
                                            //Then query the related entity for the value of the field referenced
                                            string[] fieldType = childField.Split(':');
                                            if (fieldType.Length.Equals(1))
                                            {
                                                // Only the one column is retrieved, so the Update
                                                // below sends just that column plus the id; a field
                                                // name the entity does not have makes Retrieve
                                                // throw, caught per block.
                                                Entity linkedentity = service.Retrieve(er.LogicalName, er.Id, new ColumnSet(childField));
                                                tracingService.Trace("test [linkedentity != null && linkedentity.Attributes.ContainsKey(field] = {0}", linkedentity != null && linkedentity.Attributes.ContainsKey(childField));

                                                if (linkedentity != null)
                                                {
                                                    try
                                                    {
                                                        // With a stored value present, its runtime type
                                                        // chooses the conversion of the text value.
                                                        if (linkedentity.Attributes.ContainsKey(childField))
                                                        {
                                                            tracingService.Trace("attribute {0} present", childField);
                                                            object valObject = linkedentity.Attributes[childField];
                                                            // Example: stored OptionSetValue with text "2"
                                                            // becomes new OptionSetValue(2); text that is not an
                                                            // integer throws and is traced at e1.
                                                            if (valObject is OptionSetValue)
                                                            {
                                                                linkedentity.Attributes[childField] = new OptionSetValue(Convert.ToInt32(sValue));
                                                            }
                                                            else if (valObject is bool)
                                                            {
                                                                // Booleans accept integers or boolean words: "1" or
                                                                // "5" give true, "0" gives false, "True" gives true,
                                                                // and "yes" throws a FormatException caught at e1.
                                                                if (int.TryParse(sValue, out bval))
                                                                {
                                                                    linkedentity.Attributes[childField] = !bval.Equals(0);
                                                                }
                                                                else
                                                                {
                                                                    linkedentity.Attributes[childField] = Convert.ToBoolean(sValue);
                                                                }
                                                            }
                                                            else if (valObject is Int16) { linkedentity.Attributes[childField] = Convert.ToInt16(sValue); }
                                                            else if (valObject is Int32) { linkedentity.Attributes[childField] = Convert.ToInt32(sValue); }
                                                            else if (valObject is Int64) { linkedentity.Attributes[childField] = Convert.ToInt64(sValue); }
                                                            else if (valObject is Decimal) { linkedentity.Attributes[childField] = Convert.ToDecimal(sValue); }
                                                            else if (valObject is Double) { linkedentity.Attributes[childField] = Convert.ToDouble(sValue); }
                                                            else if (valObject is Money) { linkedentity.Attributes[childField] = new Money(Convert.ToDecimal(sValue)); }
                                                            else if (valObject is DateTime) { linkedentity.Attributes[childField] = Convert.ToDateTime(sValue); }
                                                            else { linkedentity.Attributes[childField] = sValue; }
                                                        }
                                                        else
                                                        {
                                                            // With no stored value there is no type to copy, so
                                                            // the raw text is written; the colon form below
                                                            // supplies a type for empty fields that do not take
                                                            // text.
                                                            tracingService.Trace("attribute {0} not present", childField);
                                                            linkedentity.Attributes.Add(childField, sValue);
                                                        }
                                                        // Writes the single field back to the related record
                                                        // at once, independent of the save of this record.
                                                        service.Update(linkedentity);
                                                    }
                                                    catch (Exception e1)
                                                    {
                                                        // A conversion or update failure affects only this
                                                        // block's field; processing moves to the next block.
                                                        tracingService.Trace(String.Format("Error occurred updating entity value from jotBlock: {0}", e1.Message));
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // The colon form reads the field named before the
                                                // colon and converts by the declared type rather
                                                // than the stored one.
                                                Entity linkedentity = service.Retrieve(er.LogicalName, er.Id, new ColumnSet(fieldType[0]));
                                                tracingService.Trace("test [linkedentity != null && linkedentity.Attributes.ContainsKey(field)] = {0}", linkedentity != null && linkedentity.Attributes.ContainsKey(fieldType[0]));
                                                if (linkedentity != null)
                                                {
                                                    try
                                                    {
                                                        if (linkedentity.Attributes.ContainsKey(fieldType[0]))
                                                        {
                                                            // fieldType[1] is the declared type; text after a
                                                            // second colon is ignored.
                                                            tracingService.Trace("attribute {0} present, will attempt to convert type {1}", fieldType[0], fieldType[1]);
                                                            // The type name is lowercased, so "Money" and
                                                            // "money" both match; "integer" and "int",
                                                            // "optionsetvalue" and "picklist", "boolean" and
                                                            // "bool", "money" and "currency" are aliases.
                                                            switch (fieldType[1].ToLower())
                                                            {
                                                                case "integer":
                                                                case "int": linkedentity.Attributes[fieldType[0]] = Convert.ToInt32(sValue); break;
                                                                        
                                                                case "long": linkedentity.Attributes[fieldType[0]] = Convert.ToInt64(sValue); break;
                                                                        
                                                                case "decimal": linkedentity.Attributes[fieldType[0]] = Convert.ToDecimal(sValue); break;
                                                                        
                                                                case "double": linkedentity.Attributes[fieldType[0]] = Convert.ToDouble(sValue); break;
                                                                     
                                                                case "optionsetvalue":
                                                                case "picklist": linkedentity.Attributes[fieldType[0]] = new OptionSetValue(Convert.ToInt32(sValue)); break;
                                                                        
                                                                case "boolean":
                                                                case "bool": 
                                                                            // Same rule as the untyped path: integers map to
                                                                            // false only when zero, otherwise the text must be a
                                                                            // boolean word.
                                                                            if (int.TryParse(sValue, out bval))
                                                                            {
                                                                                linkedentity.Attributes[fieldType[0]] = !bval.Equals(0);
                                                                            }
                                                                            else
                                                                            {
                                                                                linkedentity.Attributes[fieldType[0]] = Convert.ToBoolean(sValue);
                                                                            }
                                                                            break;
                                                                        
                                                                case "money":
                                                                case "currency": linkedentity.Attributes[fieldType[0]] = new Money(Convert.ToDecimal(sValue)); break;
                                                                        
                                                                case "datetime": linkedentity.Attributes[fieldType[0]] = Convert.ToDateTime(sValue); break;
                                                                        
                                                                case "string": linkedentity.Attributes[fieldType[0]] = sValue; break;
                                                                        
                                                                // An unknown type leaves the stored value as is, yet
                                                                // the Update below still sends it back unchanged.
                                                                default: break;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            tracingService.Trace("attribute {0} not present", fieldType[0]);
                                                            // The field is empty on the record, so the converted
                                                            // value is added as a new attribute; an unknown type
                                                            // adds nothing and the Update sends only the id.
                                                            switch (fieldType[1].ToLower())
                                                            {
                                                                case "integer":
                                                                case "int": linkedentity.Attributes.Add(fieldType[0], Convert.ToInt32(sValue)); break;
                                                                
                                                                case "long": linkedentity.Attributes.Add(fieldType[0], Convert.ToInt64(sValue)); break;
                                                                
                                                                case "decimal": linkedentity.Attributes.Add(fieldType[0], Convert.ToDecimal(sValue)); break;

                                                                case "double": linkedentity.Attributes.Add(fieldType[0], Convert.ToDouble(sValue)); break;
                                                                     
                                                                case "optionsetvalue":
                                                                case "picklist": linkedentity.Attributes.Add(fieldType[0], new OptionSetValue(Convert.ToInt32(sValue))); break;
                                                                        
                                                                case "boolean":
                                                                case "bool":
                                                                    if (int.TryParse(sValue, out bval))
                                                                    {
                                                                        linkedentity.Attributes.Add(fieldType[0], !bval.Equals(0));
                                                                    }
                                                                    else
                                                                    {
                                                                        linkedentity.Attributes.Add(fieldType[0], Convert.ToBoolean(sValue));
                                                                    }
                                                                    break;
                                                                        
                                                                case "money":
                                                                case "currency": linkedentity.Attributes.Add(fieldType[0], new Money(Convert.ToDecimal(sValue))); break;
                                                                        
                                                                case "datetime": linkedentity.Attributes.Add(fieldType[0], Convert.ToDateTime(sValue)); break;
                                                                       
                                                                case "string": linkedentity.Attributes.Add(fieldType[0], sValue); break;
                                                                    
                                                            }
                                                        }
                                                        // Sends the converted field to the related record;
                                                        // failures are traced below and the next block
                                                        // continues.
                                                        service.Update(linkedentity);
                                                    }
                                                    catch (Exception e1)
                                                    {
                                                        // Conversion errors such as "abc" for a money field
                                                        // end up here and only this field is skipped.
                                                        tracingService.Trace(String.Format("Error occurred updating entity value from jotBlock: {0}", e1.Message));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception e2)
                                {
                                    // Errors in resolving the name, building the query or
                                    // retrieving the record are traced per block.
                                    tracingService.Trace(String.Format("Error occurred in processing of jotBlocks: {0}", e2.Message));
                                }
                            }
                        }
                    }
                }
            }
            catch (Net.WebException wex)
            {
                // Web errors are only traced: the update continues without document values, and
                // the allow flag in the caller stays set.
                tracingService.Trace("A web exception occurred in GetDocumentValues: {0}", wex.Message);
                // The error body is read only when the response reports a positive length; a
                // length of -1, meaning unknown, is not read.
                if (wex.Response != null && wex.Response.ContentLength > 0)
                {
                    using (IO.Stream responsestm = wex.Response.GetResponseStream())
                    {
                        if (responsestm != null)
                        {
                            using (IO.StreamReader respstmreader = new IO.StreamReader(responsestm))
                            {
                                if (respstmreader != null)
                                {
                                    tracingService.Trace(respstmreader.ReadToEnd());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Parsing and other errors are also traced without rethrowing, so the update
                // continues.
                tracingService.Trace(ex.Message);
            }
        }

        /// <summary>
        /// GetCompletedDocument() - internal function that queries for a Completed and stores it as an attachment
        /// </summary>
        /// <param name="context">plugin execution context which is our access points into the CRM system</param>
        /// <param name="service">organization service proxy we can use to query or update the CRM database</param>
        /// <param name="tracingService">tracing service we can use to log debug statements to the Plugin Trace log</param>
        /// <param name="entity">the CRM database entity describing the JalnoTro document tracking record that will reference the document</param>
        private void GetCompletedDocument(ref IPluginExecutionContext context,
                                        ref IOrganizationService service,
                                        ref ITracingService tracingService,
                                        ref Entity entity)
        {

            //note:: we trim these to remove excess white space that may have been entered during field mapping
            string rootUrl = entity.GetAttributeValue<string>("asign_jalnotrositerooturl").Trim();
            // asign_contextid and the root URL must both be set; a null makes Trim throw outside
            // the try, which also cancels the update.
            string contextId = entity.GetAttributeValue<string>("asign_contextid").Trim();
            string documentId = entity.GetAttributeValue<string>("asign_documentid");
            string authToken = entity.GetAttributeValue<string>("asign_authtoken");
            // The optional password is sent only when the stored value is non-empty.
            string password = entity.GetAttributeValue<string>("asign_completeddocumentpassword");


            // Shows which stored document id is being downloaded.
            tracingService.Trace("Document query for documentid={0}", documentId);
            // Unlike GetDocumentValues, every failure in this try is rethrown as
            // InvalidPluginExecutionException, so a failed download cancels the whole update.
            try
            {
                string strAction = "https://www.jalnotro.net/Services/DocumentNOW/Download/IDownloadService/Download";
                // The endpoint is the stored root URL followed by the download operation's path.
                string strEndpoint = string.Format("{0}/Services/DocumentNOW/v2/DocumentNOW.svc/Download/text", rootUrl);

                Text.StringBuilder sb = new Text.StringBuilder();
                sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                sb.Append("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\">");
                sb.Append("<s:Body xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                sb.Append("<Download xmlns=\"https://www.jalnotro.net/Services/DocumentNOW/Download\">");
                // The password is passed through SecurityElement.Escape, which replaces &, <, >,
                // quote and apostrophe with XML entities; for example "a<b" becomes "a&lt;b".
                if (password != null && password.Length > 0)
                {
                    sb.AppendFormat("<Request ContextIdentifier=\"{0}\" DocumentId=\"{1}\" AuthToken=\"{2}\" Password=\"{3}\"/>", contextId, documentId, authToken, System.Security.SecurityElement.Escape(password));
                }
                else
                {
                    sb.AppendFormat("<Request ContextIdentifier=\"{0}\" DocumentId=\"{1}\" AuthToken=\"{2}\"/>", contextId, documentId, authToken);
                }
                sb.Append("</Download>");
                sb.Append("</s:Body>");
                sb.Append("</s:Envelope>");

                // The envelope is sent through JalnoTroUtilities.JalnoTroAction, which returns the
                // response text or null.
                string responseEnvelope = null;

                int retry = 1;
                // A null response from JalnoTroAction is treated as a failed call and tried once
                // more, with the counter passed as 2 on the second attempt. A null after both
                // attempts throws below.
                responseEnvelope = JalnoTroUtilities.JalnoTroAction(tracingService, sb.ToString(), strEndpoint, strAction, retry);
                //retry once if failed
                if (responseEnvelope == null) { responseEnvelope = JalnoTroUtilities.JalnoTroAction(tracingService, sb.ToString(), strEndpoint, strAction, ++retry); }

                // A null after both attempts is reported by the else branch at the end.
                if (responseEnvelope != null)
                {
                    Xml.XmlDocument xmlDoc = new Xml.XmlDocument();
                    xmlDoc.LoadXml(responseEnvelope);
                    Xml.XmlNamespaceManager nsmgr = new Xml.XmlNamespaceManager(xmlDoc.NameTable);
                    // The download operation uses its own namespace, so the prefix is bound again
                    // for this response.
                    nsmgr.AddNamespace("as", "https://www.jalnotro.net/Services/DocumentNOW/Download");

                    // Exception elements here are named DownloadException; as in the other calls
                    // only a Fatal severity stops the work.
                    Xml.XmlNodeList exceptionNodes = xmlDoc.DocumentElement.SelectNodes("//as:DownloadException", nsmgr);
                    if (exceptionNodes.Count > 0)
                    {
                        bool FatalError = false;
                        string exMessage = string.Empty;
                        foreach (Xml.XmlNode exceptionNode in exceptionNodes)
                        {
                            string sSeverity = string.Empty;
                            sSeverity = exceptionNode.Attributes["Severity"].Value;
                            if (sSeverity.Equals("Fatal"))
                                FatalError = true;
                            exMessage += String.Format("{0}Error [{1}]: {2}", Environment.NewLine, sSeverity, exceptionNode.InnerText);
                        }
                        // The thrown exception is caught by the general catch below and rethrown
                        // wrapped, which cancels the update.
                        if (FatalError)
                        {
                            throw new Exception(String.Format("Fatal error(s) occurred querying for document on documentid {0} through JalnoTro:{1}", documentId, exMessage));
                        }
                    }

                    //Successful response so process to download the document as an attachment to the document entity
                    Xml.XmlNode dataNode = xmlDoc.DocumentElement.SelectSingleNode("//as:FileData", nsmgr);
                    // A response without FileData creates no note and raises no error.
                    if (dataNode != null)
                    {
                        //Store the document as an attachment on this record:
                        string dataValues = dataNode.InnerText;

                        // Create a Note
                        Entity documentAttachment = new Entity("annotation");
                        // Note attributes: isdocument marks an attachment, and documentbody holds
                        // the file as base64 text, so the FileData text is stored exactly as
                        // received.
                        documentAttachment.Attributes["isdocument"] = true;
                        documentAttachment.Attributes["mimetype"] = "application/pdf";
                        // HaveDocument looks for this exact file name, so changing it would let
                        // later refreshes attach duplicate copies.
                        documentAttachment.Attributes["filename"] = "Signed.PDF";
                        documentAttachment.Attributes["subject"] = "Completed JalnoTro Document";
                        documentAttachment.Attributes["documentbody"] = dataValues;
                        // Create returns the new note's id, needed for the association below.
                        Guid attachmentId = service.Create(documentAttachment);
                        

                        //attach the linked Note to the JalnoTro Document tracking record it references, matching the attached document id
                        EntityReferenceCollection relatedCollection = new EntityReferenceCollection();
                        // The collection holds the one record the note is linked to: the document
                        // record being updated.
                        relatedCollection.Add(new EntityReference(entity.LogicalName, entity.Id));
                        Relationship relationship = new Relationship("asign_jalnotrodocuments_Annotations");
                        // Associating through this one-to-many relationship sets the note's
                        // regarding record, which HaveDocument matches through objectid.
                        service.Associate("annotation", attachmentId, relationship, relatedCollection);
                    }
                }
                else
                {
                    // A null response after the retry becomes an error, which the general catch
                    // wraps and rethrows; the message contains the request envelope.
                    throw new Exception(String.Format("Response was null:{0}{1}", Environment.NewLine, sb.ToString()));
                }
            }
            catch (Net.WebException wex)
            {
                // The web error is traced first, then the response body if one can be read.
                tracingService.Trace("A web exception occurred in GetCompletedDocument: {0}", wex.Message);
                // Reading the error body has its own try so that a failure while reading does not
                // replace the original WebException.
                try
                {
                    if (wex.Response != null && wex.Response.ContentLength > 0)
                    {
                        using (IO.Stream responsestm = wex.Response.GetResponseStream())
                        {
                            if (responsestm != null)
                            {
                                using (IO.StreamReader respstmreader = new IO.StreamReader(responsestm))
                                {
                                    if (respstmreader != null)
                                    {
                                        tracingService.Trace(respstmreader.ReadToEnd());
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }

                // The WebException is kept as the inner exception of the error that cancels the
                // update.
                throw new InvalidPluginExecutionException("A web exception occurred querying for the completed document", wex);
            }
            catch (Exception ex)
            {
                // Fatal service errors, null responses, XML errors and create or associate
                // failures all arrive here and cancel the update.
                tracingService.Trace(ex.Message);
                throw new InvalidPluginExecutionException("An error occurred querying for the completed document", ex);
            }
        }

        /// <summary>
        /// QueryHistory() - internal function that calls JalnoTro's web service to query for the history and process the response
        /// </summary>
        /// <param name="context">plugin execution context which is our access points into the CRM system</param>
        /// <param name="service">organization service proxy we can use to query or update the CRM database</param>
        /// <param name="tracingService">tracing service we can use to log debug statements to the Plugin Trace log</param>
        /// <param name="entity">the CRM database entity describing the JalnoTro document tracking record that will accept the history xml</param>
        /// <param name="updateEntity">an object containing a copy of the entity with pending updates</param>
        private void QueryHistory(ref IPluginExecutionContext context,
                                        ref IOrganizationService service,
                                        ref ITracingService tracingService,
                                        ref Entity entity,
                                        ref Entity updateEntity)
        {
            //note:: we trim these to remove excess white space that may have been entered during field mapping
            string rootUrl = entity.GetAttributeValue<string>("asign_jalnotrositerooturl").Trim();
            // As in the other calls, the root URL and context id must be set, since Trim on a null
            // value would throw before the try.
            string contextId = entity.GetAttributeValue<string>("asign_contextid").Trim();
            string documentId = entity.GetAttributeValue<string>("asign_documentid");
            string authToken = entity.GetAttributeValue<string>("asign_authtoken");
            // prevHistory is empty when no history is stored yet, so any Events XML returned
            // counts as a change.
            var prevHistory = entity.Attributes.ContainsKey("asign_documenthistory") ? entity.GetAttributeValue<string>("asign_documenthistory") : string.Empty;

            // Shows which stored document id the history is requested for.
            tracingService.Trace("History query for documentid={0}", documentId);
            try
            {
                string strAction = "https://www.jalnotro.net/Services/DocumentNOW/ViewHistory/IViewHistoryService/ViewHistory";
                // The endpoint is the stored root URL followed by the history operation's path.
                string strEndpoint = string.Format("{0}/Services/DocumentNOW/v2/DocumentNOW.svc/ViewHistory/text", rootUrl);

                Text.StringBuilder sb = new Text.StringBuilder();
                sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                sb.Append("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\">");
                sb.Append("<s:Body xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                sb.Append("<ViewHistory xmlns=\"https://www.jalnotro.net/Services/DocumentNOW/ViewHistory\">");
                // The single history request is wrapped in a DocumentHistoryViews collection
                // element.
                sb.Append("<DocumentHistoryViews>");
                sb.AppendFormat("<DocumentHistoryView ContextIdentifier=\"{0}\" Id=\"{1}\" AuthToken=\"{2}\"/>", contextId, documentId, authToken);
                sb.Append("</DocumentHistoryViews>");
                sb.Append("</ViewHistory>");
                sb.Append("</s:Body>");
                sb.Append("</s:Envelope>");

                string responseEnvelope = null;
                int retry = 1;
                // JalnoTroUtilities.JalnoTroAction is called with attempt number 1; a null result
                // leads to one more call with 2.
                responseEnvelope = JalnoTroUtilities.JalnoTroAction(tracingService, sb.ToString(), strEndpoint, strAction, retry);
                //retry once if failed
                if (responseEnvelope == null) { responseEnvelope = JalnoTroUtilities.JalnoTroAction(tracingService, sb.ToString(), strEndpoint, strAction, ++retry); }

                // A null after both attempts throws in the else branch, which cancels the update.
                if (responseEnvelope != null)
                {
                    Xml.XmlDocument xmlDoc = new Xml.XmlDocument();
                    xmlDoc.LoadXml(responseEnvelope);
                    Xml.XmlNamespaceManager nsmgr = new Xml.XmlNamespaceManager(xmlDoc.NameTable);
                    // The history response is matched in its own namespace.
                    nsmgr.AddNamespace("as", "https://www.jalnotro.net/Services/DocumentNOW/ViewHistory");

                    // Exception elements here are named HistoryViewException.
                    Xml.XmlNodeList exceptionNodes = xmlDoc.DocumentElement.SelectNodes("//as:HistoryViewException", nsmgr);
                    if (exceptionNodes.Count > 0)
                    {
                        bool FatalError = false;
                        string exMessage = string.Empty;
                        foreach (Xml.XmlNode exceptionNode in exceptionNodes)
                        {
                            string sSeverity = string.Empty;
                            sSeverity = exceptionNode.Attributes["Severity"].Value;
                            if (sSeverity.Equals("Fatal"))
                                FatalError = true;
                            exMessage += String.Format("{0}Error [{1}]: {2}", Environment.NewLine, sSeverity, exceptionNode.InnerText);
                        }
                        // Only Fatal severities stop the work; the rethrow from the general catch
                        // below then cancels the update.
                        if (FatalError)
                        {
                            throw new Exception(String.Format("Fatal error(s) occurred querying history on documentid {0} through JalnoTro:{1}", documentId, exMessage));
                        }
                    }

                    //Successful response so process
                    Xml.XmlNode eventsNode = xmlDoc.DocumentElement.SelectSingleNode("//as:Events", nsmgr);
                    // Without an Events element the stored history is left unchanged and no error
                    // is raised.
                    if (eventsNode != null)
                    {
                        // The comparison is an exact string match on the Events element, so even a
                        // change only in formatting counts as new history.
                        string eventsXmlVal = eventsNode.OuterXml;

                        //here we're screening to reduce additional database access:
                        //every field we update needs to be queried from the repository server
                        //thus there is no point in doing that if there is no change
                        if (!eventsXmlVal.Equals(prevHistory))
                        {
                            //Store the history xml in the document tracker's existing history xml field
                            if (updateEntity.Attributes.ContainsKey("asign_documenthistory"))
                            {
                                // Target may already carry history sent by the update, which is
                                // overwritten with the service's version.
                                updateEntity["asign_documenthistory"] = eventsXmlVal;
                            }
                            else
                            {
                                updateEntity.Attributes.Add("asign_documenthistory", eventsXmlVal);
                            }
                        }
                    }
                }
                else
                {
                    // The message includes the request envelope that was sent.
                    throw new Exception(String.Format("Response was null:{0}{1}", Environment.NewLine, sb.ToString()));
                }
            }
            catch (Net.WebException wex)
            {
                // The inner try keeps a failure while reading the error body from hiding the
                // original web error.
                try
                {
                    if (wex.Response != null && wex.Response.ContentLength > 0)
                    {
                        using (IO.Stream responsestm = wex.Response.GetResponseStream())
                        {
                            if (responsestm != null)
                            {
                                using (IO.StreamReader respstmreader = new IO.StreamReader(responsestm))
                                {
                                    if (respstmreader != null)
                                    {
                                        tracingService.Trace(respstmreader.ReadToEnd());
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }

                // The WebException is wrapped so that the update is cancelled with it as the inner
                // exception.
                throw new InvalidPluginExecutionException("A web exception occurred querying document history", wex);
            }
            catch (Exception ex)
            {
                // Any other error is traced and rethrown, also cancelling the update.
                tracingService.Trace(ex.Message);
                throw new InvalidPluginExecutionException("An error occurred querying document history", ex);
            }
        }

        /// <summary>
        /// QueryStatus() - internal function that calls JalnoTro's web service to query information and process the response
        /// </summary>
        /// <param name="context">plugin execution context which is our access points into the CRM system</param>
        /// <param name="service">organization service proxy we can use to query or update the CRM database</param>
        /// <param name="tracingService">tracing service we can use to log debug statements to the Plugin Trace log</param>
        /// <param name="entity">the CRM database entity describing the JalnoTro document tracking record that will accept the updates</param>
        /// <param name="updateEntity">an object containing a copy of the entity with pending updates</param>
        /// <param name="newstatus">a string value returning the discovered status</param>
        private bool QueryStatus(ref IPluginExecutionContext context,
                                      ref IOrganizationService service,
                                      ref ITracingService tracingService,
                                      ref Entity entity,
                                      ref Entity updateEntity,
                                      ref string newstatus)
        {
            // Only the stored status decides whether the service is asked; a status set by this
            // update in Target is not seen.
            string status = entity.GetAttributeValue<string>("asign_jalnotrostatus");
            string statusDetails = string.Empty;
            string statusDateString = string.Empty;

            // The check is case sensitive: null, empty, "Submitted", "Created" or text starting
            // with "In Progress" queries the service. Any other value, e.g. "Completed", returns
            // false at once with no remote call, which also skips QueryHistory in the caller.
            if ((status == null || status.Equals(string.Empty)
                || status.Equals("Submitted") || status.Equals("Created")
                || status.StartsWith("In Progress")))
            {
                //note:: we trim these to remove excess white space that may have been entered during field mapping
                string rootUrl = entity.GetAttributeValue<string>("asign_jalnotrositerooturl").Trim();
                // Both the root URL and the context id must be set, as a null makes Trim throw
                // before the try.
                string contextId = entity.GetAttributeValue<string>("asign_contextid").Trim();
                string documentId = entity.GetAttributeValue<string>("asign_documentid");
                string authToken = entity.GetAttributeValue<string>("asign_authtoken");

                // Shows which stored document id is checked.
                tracingService.Trace("Status check for documentid={0}", documentId);
                try
                {
                    string strAction = "https://www.jalnotro.net/Services/DocumentNOW/CheckStatus/ICheckStatusService/CheckStatus";
                    // The endpoint is the stored root URL followed by the status operation's path.
                    string strEndpoint = string.Format("{0}/Services/DocumentNOW/v2/DocumentNOW.svc/CheckStatus/text", rootUrl);

                    Text.StringBuilder sb = new Text.StringBuilder();
                    sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                    sb.Append("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\">");
                    sb.Append("<s:Body xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                    sb.Append("<CheckStatus xmlns=\"https://www.jalnotro.net/Services/DocumentNOW/CheckStatus\">");
                    // The single status request is wrapped in a DocumentStatusChecks collection
                    // element.
                    sb.Append("<DocumentStatusChecks>");
                    sb.AppendFormat("<DocumentStatusCheck ContextIdentifier=\"{0}\" Id=\"{1}\" AuthToken=\"{2}\"/>", contextId, documentId, authToken);
                    sb.Append("</DocumentStatusChecks>");
                    sb.Append("</CheckStatus>");
                    sb.Append("</s:Body>");
                    sb.Append("</s:Envelope>");

                    string responseEnvelope = null;

                    int retry = 1;
                    // One retry after a null response, with the attempt counter passed as 2.
                    responseEnvelope = JalnoTroUtilities.JalnoTroAction(tracingService, sb.ToString(), strEndpoint, strAction, retry);
                    //retry once if failed
                    if (responseEnvelope == null) { responseEnvelope = JalnoTroUtilities.JalnoTroAction(tracingService, sb.ToString(), strEndpoint, strAction, ++retry); }

                    // A null after both attempts throws in the else branch, which cancels the
                    // update.
                    if (responseEnvelope != null)
                    {
                        Xml.XmlDocument xmlDoc = new Xml.XmlDocument();
                        xmlDoc.LoadXml(responseEnvelope);
                        Xml.XmlNamespaceManager nsmgr = new Xml.XmlNamespaceManager(xmlDoc.NameTable);
                        // The status response is matched in its own namespace.
                        nsmgr.AddNamespace("as", "https://www.jalnotro.net/Services/DocumentNOW/CheckStatus");

                        // Exception elements here are named StatusCheckException; only a Fatal
                        // severity throws.
                        Xml.XmlNodeList exceptionNodes = xmlDoc.DocumentElement.SelectNodes("//as:StatusCheckException", nsmgr);
                        if (exceptionNodes.Count > 0)
                        {
                            bool FatalError = false;
                            string exMessage = string.Empty;
                            foreach (Xml.XmlNode exceptionNode in exceptionNodes)
                            {
                                string sSeverity = string.Empty;
                                sSeverity = exceptionNode.Attributes["Severity"].Value;
                                if (sSeverity.Equals("Fatal"))
                                    FatalError = true;
                                exMessage += String.Format("{0}Error [{1}]: {2}", Environment.NewLine, sSeverity, exceptionNode.InnerText);
                            }
                            if (FatalError)
                            {
                                throw new Exception(String.Format("Fatal error(s) occurred checking status on documentid {0} through JalnoTro:{1}", documentId, exMessage));
                            }
                        }

                        // The result element must be present; without it an error is thrown that
                        // includes the full response.
                        Xml.XmlNode resultEnvelope = xmlDoc.DocumentElement.SelectSingleNode("//as:DocumentStatusCheckResult", nsmgr);
                        if (resultEnvelope != null)
                        {
                            // A missing StatusType leaves newstatus empty, which leads to a false
                            // return below.
                            if (resultEnvelope.Attributes["StatusType"] != null)
                            {
                                newstatus = resultEnvelope.Attributes["StatusType"].Value;
                            }
                            // StatusDetails is used only to extend the in-progress status.
                            if (resultEnvelope.Attributes["StatusDetails"] != null)
                            {
                                statusDetails = resultEnvelope.Attributes["StatusDetails"].Value;
                            }

                            // Example: "SigningStepInProgress" with details "Step 2" becomes "In
                            // Progress: Step 2"; this still starts with "In Progress", so later
                            // updates keep checking. Other values, such as "Completed", are stored
                            // as returned.
                            if (newstatus.Equals("SigningStepInProgress"))
                            {
                                if (statusDetails != null && statusDetails.Length > 0)
                                {
                                    newstatus = string.Format("In Progress: {0}", statusDetails);
                                }
                                else
                                {
                                    newstatus = "In Progress";
                                }
                            }

                            //if the new status is not null, the update it on the entity
                            if (newstatus.Length > 0)
                            {
                                // The status date is kept as the raw attribute text and is written
                                // only when present.
                                if (resultEnvelope.Attributes["StatusDate"] != null)
                                {
                                    statusDateString = resultEnvelope.Attributes["StatusDate"].Value;
                                }
                                #region optional status (and date) update

                                // Target may already carry a status sent by the update; the
                                // service's value replaces it.
                                if (updateEntity.Attributes.ContainsKey("asign_jalnotrostatus"))
                                {
                                    updateEntity["asign_jalnotrostatus"] = newstatus;
                                }
                                else
                                {
                                    updateEntity.Attributes.Add("asign_jalnotrostatus", newstatus);
                                }

                                // An empty or missing StatusDate leaves any date in Target
                                // untouched.
                                if (statusDateString.Length > 0)
                                {
                                    if (updateEntity.Attributes.ContainsKey("asign_jalnotrostatusdate"))
                                    {
                                        updateEntity["asign_jalnotrostatusdate"] = statusDateString;
                                    }
                                    else
                                    {
                                        updateEntity.Attributes.Add("asign_jalnotrostatusdate", statusDateString);
                                    }
                                }
                                #endregion
                            }
                            else
                            {
                                // No status in the result means nothing was written, so the caller
                                // does not query history.
                                return false;
                            }
                        }
                        else
                        {
                            // The message includes the full response for the trace and the error
                            // shown to the user.
                            throw new Exception(String.Format("Document information was not present in response:{0}{1}", Environment.NewLine, responseEnvelope));
                        }

                    }
                    else
                    {
                        // A null response after the retry is reported with the request envelope
                        // that was sent.
                        throw new Exception(String.Format("Response was null:{0}{1}", Environment.NewLine, sb.ToString()));
                    }

                }
                catch (Net.WebException wex)
                {
                    // The web error message is traced before the error body and before rethrowing.
                    tracingService.Trace("A web exception occurred in QueryStatus: {0}", wex.Message);
                    // Reading the error body has its own try so a failure there cannot replace the
                    // original WebException.
                    try
                    {
                        if (wex.Response != null && wex.Response.ContentLength > 0)
                        {
                            using (IO.Stream responsestm = wex.Response.GetResponseStream())
                            {
                                if (responsestm != null)
                                {
                                    using (IO.StreamReader respstmreader = new IO.StreamReader(responsestm))
                                    {
                                        if (respstmreader != null)
                                        {
                                            tracingService.Trace(respstmreader.ReadToEnd());
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception) { }

                    // Wrapping the WebException cancels the update with it as the inner exception.
                    throw new InvalidPluginExecutionException("A web exception occurred querying document status", wex);
                }
                catch (Exception ex)
                {
                    tracingService.Trace(ex.Message);
                    // The message includes the stack trace of the original error as well as
                    // wrapping it.
                    throw new InvalidPluginExecutionException("An error occurred querying document status: " + ex.StackTrace, ex);
                }
            }
            else
            {
                // A stored status outside the open states means no remote check and no history
                // query.
                return false;
            }
            // Reached only after a status was written into updateEntity.
            return true;
        }

        /// <summary>
        /// HaveDocument() - internal function that checks to see if we already have an attached 'completed document'
        /// </summary>
        /// <param name="service">organization service proxy we can use to query or update the CRM database</param>
        /// <param name="tracingService">tracing service we can use to log debug statements to the Plugin Trace log</param>
        /// <param name="documentid">the CRM GUID of the JalnoTro document tracking record to test</param>
        private bool HaveDocument(ref IOrganizationService service, ref ITracingService tracingService, Guid documentid)
        {
            // Any query error is rethrown and cancels the update, so a failed check never leads to
            // a download.
            try
            {
                //find the annotions linked to the given document id
                QueryExpression query = new QueryExpression();
                // Only isdocument and filename are retrieved, which is all the loop below reads.
                query.EntityName = "annotation";
                query.ColumnSet = new ColumnSet("isdocument", "filename");

                //condition to find the annotations for the document id
                ConditionExpression condition1 = new ConditionExpression();
                // objectid is the note's regarding record; GetCompletedDocument sets it by the
                // association, so this finds notes made by earlier downloads.
                condition1.AttributeName = "objectid";
                condition1.Operator = ConditionOperator.Equal;
                condition1.Values.Add(documentid);

                //create a filter with the condition
                FilterExpression filter1 = new FilterExpression();
                // The filter has one condition, so And has no effect beyond grouping it.
                filter1.FilterOperator = LogicalOperator.And;
                filter1.Conditions.Add(condition1);

                query.Criteria = filter1;

                // All notes on the record are returned, not only attachments; the loop does the
                // narrowing.
                EntityCollection results = service.RetrieveMultiple(query);

                // The loop stops at the first match; any other notes on the record are ignored.
                for (int i = 0; i < results.Entities.Count; i++)
                {
                    // Each note's file name is traced, which is null for notes without an
                    // attachment.
                    tracingService.Trace("annotation: " + results.Entities[i].GetAttributeValue<string>("filename"));
                    // GetAttributeValue<bool> returns false when isdocument is missing, so such
                    // notes never match.
                    if (results.Entities[i].GetAttributeValue<bool>("isdocument"))
                    {
                        string att = results.Entities[i].GetAttributeValue<string>("filename");
                        // The match is exact and case sensitive: "Signed.PDF" matches,
                        // "signed.pdf" does not and would lead to another download.
                        if (att != null && att.Equals("Signed.PDF"))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is traced before being wrapped, so the message appears in the trace
                // log as well as in the error.
                tracingService.Trace("An error occurred checking for presence of the completed document: {0}", ex.Message);
                throw new InvalidPluginExecutionException("An error occurred testing for existing document", ex);
            }
            //no completed document is attached
            return false;
        }
    }
}
