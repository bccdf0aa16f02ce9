/*
 * Handles updates to asign_jalnotroenvelopes records before they are saved, acting on two
 * button-style flags: asign_close closes the envelope on the remote service and asign_refresh
 * reads its current status. The handler drops placeholder "0" values from Target and resets the
 * flags. It then runs CloseEnvelope, QueryStatus and RefreshContainedDocuments in that order, all
 * sharing the retrieved record and Target. Status, status date and history are written onto
 * Target, so they are saved with the same update, and every related document is flagged for its
 * own refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace FenriRix
{
 /// <summary>
 /// Update handler for envelope records; like the create handler, it keeps all per-call data in
 /// locals and the context.
 /// </summary>
 public class PreJalnoTroEnvelopeUpdate : Plugin
    {

     /// <summary>
     ///     Initializes a new instance of the <see cref="PreJalnoTroEnvelopeUpdate" /> class.
     /// </summary>
     public PreJalnoTroEnvelopeUpdate()
         :base(typeof(PreJalnoTroEnvelopeUpdate))
     {
         // The tuple is stage 20 (pre-operation), message Update and entity
         // asign_jalnotroenvelopes, so changes made to Target below are saved as part of the
         // triggering update.
         RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(20, "Update", "asign_jalnotroenvelopes", new Action<LocalPluginContext>(this.ExecutePreJalnoTroEnvelopeUpdate)));
     }


     /// <summary>
     ///     Executes the plug-in.
     /// </summary>
     /// <param name="localContext">The <see cref="LocalPluginContext" /> which contains the
     ///     <see cref="IPluginExecutionContext" />,
     ///     <see cref="IOrganizationService" />
     ///     and <see cref="ITracingService" />
     ///     </param>
     /// <remarks>
     ///     For improved performance, Microsoft Dynamics CRM caches plug-in instances.
     ///     The plug-in's Execute method should be written to be stateless as the constructor
     ///     is not called for every invocation of the plug-in. Also, multiple system threads
     ///     could execute the plug-in at the same time. All per invocation state information
     ///     is stored in the context. This means that you should not use global variables in plug-ins.
     ///     </remarks>
     protected void ExecutePreJalnoTroEnvelopeUpdate(LocalPluginContext localContext)
     {
         if (localContext == null)
         {
             throw new ArgumentNullException(nameof(localContext));
         }

         var tracer = localContext.TracingService;
         var context = localContext.PluginExecutionContext;
         var service = localContext.OrganizationService;

         // Target holds only the columns being changed, which is why the stored site URL, IDs,
         // token, status and history are fetched separately into entity.
         if (context.InputParameters.Contains("Target") && (context.InputParameters["Target"] is Entity))
         {
             tracer.Trace($"context.Depth={context.Depth}");
             // Depth counts nested plug-in calls: 1 is a direct request and 2 is one level of
             // triggered calls, so anything nested deeper returns at once without a remote call.
             if (context.Depth > 2) return;

             var name = context.PrimaryEntityName;
             var envguid = context.PrimaryEntityId;

             // Retrieve reads the saved row, so these values are the ones before this update; a
             // value changed in the same request, such as a new site root URL, is not used by the
             // remote calls below.
             var entity = service.Retrieve(name, envguid, new ColumnSet("asign_jalnotrostatus", "asign_jalnotrositerooturl", "asign_contextid", "asign_envelopeid", "asign_authtoken", "asign_envelopehistory"));
             var updateEntity = (Entity)context.InputParameters["Target"];
             //get CRM Plugin Version
             JalnoTroAssemblyAttribute attrib = Assembly.GetExecutingAssembly().GetCustomAttribute<JalnoTroAssemblyAttribute>();
             tracer.Trace(attrib.CRMSolutionVersion);

             //remove attributes if they shouldn't be updated
             if (updateEntity.Attributes.ContainsKey("asign_envelopeid") &&
                 updateEntity.GetAttributeValue<string>("asign_envelopeid") == "0") //don't update if the asign_envelopeid value is 0
             {
                 // A "0" envelope ID or auth token arriving in an update is a placeholder and is
                 // dropped, so it cannot overwrite the real values stored when the envelope was
                 // created.
                 updateEntity.Attributes.Remove("asign_envelopeid");
             }

             if (updateEntity.Attributes.ContainsKey("asign_authtoken") && updateEntity.GetAttributeValue<string>("asign_authtoken") == "0") //don't update if the asign_authtoken value is 0
             {
                 updateEntity.Attributes.Remove("asign_authtoken");
             }

             //This processes actions -- pushing buttons
             bool closeEnvelopeProcessed = false;
             if (updateEntity.Attributes.ContainsKey("asign_close") && updateEntity.GetAttributeValue<int>("asign_close") == 1)//don't update if it is an update specifically for the asign_close column
             {
                 // Resetting the flag in the same update stores 0, so the next press of the button
                 // is again a change to 1 that this check can see.
                 updateEntity["asign_close"] = 0;
                 closeEnvelopeProcessed = true;//to indicate this type of update shouldn't get processed by the refresh section below.
                 tracer.Trace("asign_close was set on the record");
             }

             //Process Refresh button
             bool refreshIndicated = false;
             // Refresh works like close; a close that succeeds also turns refresh on below, so one
             // close press both closes the envelope and re-reads its status.
             if (updateEntity.Attributes.ContainsKey("asign_refresh") && updateEntity.GetAttributeValue<int>("asign_refresh") == 1)//don't update if it is an update specifically for the asign_refresh column
             {
                 updateEntity["asign_refresh"] = 0;
                 refreshIndicated = true;
                 tracer.Trace("asign_refresh was set on the record");
             }

             //process last status
             string lastStatus = string.Empty;
             // This comes from the saved row, so the checks below test the status as it was before
             // this update.
             string jalnotrostatus = entity.GetAttributeValue<string>("asign_jalnotrostatus");

             //need to close the envelope on this record?
             if (closeEnvelopeProcessed)
             {
                     // Close is allowed only when the saved status is null or equals "Created"
                     // ignoring case; any other status, e.g. "Completed", cancels the whole update
                     // with a message that names it.
                     if (jalnotrostatus != null && !jalnotrostatus.Equals("Created", StringComparison.InvariantCultureIgnoreCase))
                     {
                       throw new InvalidPluginExecutionException(OperationStatus.Canceled, $"Close was called on the Envelope.  This cannot be completed because the current envelope status is {jalnotrostatus}.");
                     }

                     // CloseEnvelope returns true only when the reply holds a CloseEnvelopeResult;
                     // false skips the follow-up status query.
                     if (CloseEnvelope(ref context, ref service, ref tracer, ref entity))//sets to completed
                     {
                         refreshIndicated = true; //to get the new status  
                     }
             }

             if (refreshIndicated)
             {
                 //query status to see where we're at
                 if (QueryStatus(ref context, ref service, ref tracer, ref entity, ref updateEntity, ref lastStatus))
                 {

                     if (updateEntity.Attributes.ContainsKey("asign_jalnotrostatus"))
                     {
                       // lastStatus stays empty when the reply has no Status attribute or no
                       // result node, so a refresh can store an empty status.
                       updateEntity["asign_jalnotrostatus"] = lastStatus;
                     }
                     else
                     {
                       updateEntity.Attributes.Add("asign_jalnotrostatus", lastStatus);
                     }

                     if (updateEntity.Attributes.ContainsKey("asign_jalnotrostatusdate"))
                     {
                       // The status date is written as a sortable UTC string in
                       // yyyy-MM-ddTHH:mm:ss form.
                       updateEntity["asign_jalnotrostatusdate"] = DateTime.UtcNow.ToString("s");
                     }
                     else
                     {
                       updateEntity.Attributes.Add("asign_jalnotrostatusdate", DateTime.UtcNow.ToString("s"));
                     }


                     // Related documents are flagged only after a status query that returned true.
                     RefreshContainedDocuments(ref context, ref service, ref tracer, ref entity);
                 }//end if refresh complete
             }//end refresh section

             tracer.Trace("Process complete");
         }//end if
     }//end execute

     /// <summary>
     /// Sends a CloseEnvelope request built from the saved row's site URL, context ID, envelope ID
     /// and auth token, retrying once on a null reply. Returns true only when a CloseEnvelopeResult
     /// element is present. Two null replies, or a reply without that element, return false. Fatal
     /// service errors, parse errors and transport failures throw InvalidPluginExecutionException,
     /// which cancels the caller's update.
     /// </summary>
     private bool CloseEnvelope(ref IPluginExecutionContext context, ref IOrganizationService service, ref ITracingService tracingService, ref Entity entity)
     {
         string siteRootUrl =  entity.GetAttributeValue<string>("asign_jalnotrositerooturl").Trim();
         string contextId = entity.GetAttributeValue<string>("asign_contextid").Trim();
         string envelopeId = entity.GetAttributeValue<string>("asign_envelopeid");
         string authToken = entity.GetAttributeValue<string>("asign_authtoken");

         tracingService.Trace("Close request for envelopeid={0}, authtoken={1}", envelopeId, authToken);

         try
         {
             const string action = "https://www.jalnotro.net/Services/DocumentNOW/Envelopes/IEnvelopeService/CloseEnvelope";
             string serviceURL = $"{siteRootUrl}/Services/DocumentNOW/v2/DocumentNOW.svc/Envelopes/text";

             StringBuilder packet = new StringBuilder();
             packet.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>");
             packet.Append(@"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">");
             packet.Append(@"<s:Body xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">");
             packet.Append(@"<CloseEnvelope xmlns=""https://www.jalnotro.net/Services/DocumentNOW/Envelopes"">");
             // All three values are escaped because the request is plain concatenated XML and each
             // one sits inside a double-quoted attribute.
             packet.AppendFormat(@"<Request ContextIdentifier=""{0}"" EnvelopeId=""{1}"" AuthToken=""{2}""/>", SecurityElement.Escape(contextId), SecurityElement.Escape(envelopeId), SecurityElement.Escape(authToken));
             packet.Append(@"</CloseEnvelope>");
             packet.Append(@"</s:Body>");
             packet.Append(@"</s:Envelope>");

             string responseStr = null;
             int attempts = 1;
             // As in the other requests, a null reply counts as a failed attempt and gets one
             // retry with attempts set to 2.
             responseStr = JalnoTroUtilities.JalnoTroAction(tracingService, packet.ToString(), serviceURL, action, attempts);
             if (responseStr == null)
             {
                 responseStr = JalnoTroUtilities.JalnoTroAction(tracingService, packet.ToString(), serviceURL, action, ++attempts);//try again
             }

             //process response from JalnoTro
             if (responseStr != null)
             {
                 XmlDocument soapResponse = new XmlDocument();
                 soapResponse.LoadXml(responseStr);

                 XmlNamespaceManager manager = new XmlNamespaceManager(soapResponse.NameTable);
                 manager.AddNamespace("as", "https://www.jalnotro.net/Services/DocumentNOW/Envelopes");

                 XmlNodeList errors = soapResponse.DocumentElement.SelectNodes("//as:EnvelopeException", manager);
                 // Non-fatal EnvelopeException entries are gathered into the report but not traced
                 // or returned here; only a Fatal entry changes the outcome.
                 if (errors.Count > 0)
                 {
                     bool fatal = false;
                     string errorReport = string.Empty;

                     foreach (XmlNode errorNode in errors)
                     {
                         string severity = string.Empty;

                         severity = errorNode.Attributes["Severity"].Value;
                         if (severity.Equals("Fatal"))
                         {
                             fatal = true;
                         }
                         errorReport += $"{Environment.NewLine}Error [{severity}]: {errorNode.InnerText}";
                     }

                     if (fatal)
                     {
                         throw new Exception($"Fatal error(s) occurred attempting to close the envelope with ID {envelopeId} through JalnoTro:{errorReport}");
                     }
                 }


                 //make sure the expected response is there
                 XmlNode node = soapResponse.DocumentElement.SelectSingleNode("//as:CloseEnvelopeResult ", manager);
                 if (node != null)
                 {
                     return true;
                 }
             }
         }
         catch (WebException wex)
         {
             tracingService.Trace("A web exception occurred in CloseEnvelope: {0}", wex.Message);
             try
             {
                 // Reading the error body is best effort and any failure in it is swallowed, so
                 // the web exception stays the one reported.
                 if (wex.Response != null && wex.Response.ContentLength > 0)
                 {
                     using (Stream str = wex.Response.GetResponseStream())
                     {
                         if (str != null)
                         {
                             using (StreamReader sr = new StreamReader(str))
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
             catch (Exception)
             {
                 //do nothing quietly, secondary fault in plugin
             }

             // Because this throw happens inside the WebException catch, the general catch below
             // does not wrap it a second time.
             throw new InvalidPluginExecutionException("A web exception occurred closing the envelope", wex);
         }
         catch (Exception e)
         {
             // Fatal service errors and XML parse failures from the try block end here.
             tracingService.Trace(e.Message);
             throw new InvalidPluginExecutionException("An error occurred closing the envelope: " + e.Message, e);
         }

         // Reached when both attempts returned null or when the reply had no CloseEnvelopeResult.
         return false;
     }

     /// <summary>
     /// Asks the service for the status only while the saved status is null, empty, "Created",
     /// "InProgress" or "In Progress"; any other saved status returns false without a request. On a
     /// reply, it copies a changed History element into updateEntity and stores the Status
     /// attribute in newstatus, then returns true. A null reply after two attempts, a fatal error
     /// or a transport failure throws.
     /// </summary>
     private bool QueryStatus(ref IPluginExecutionContext context, ref IOrganizationService service, ref ITracingService tracingService, ref Entity entity, ref Entity updateEntity, ref string newstatus)
     {
         //get the saved status to compare -- only send when needed
         string jalnotrostatus = entity.GetAttributeValue<string>("asign_jalnotrostatus");

         if (jalnotrostatus == null || jalnotrostatus.Equals(string.Empty) || jalnotrostatus.Equals("Created") || jalnotrostatus.Equals("InProgress") || jalnotrostatus.Equals("In Progress"))
         {
             string siteRootUrl = entity.GetAttributeValue<string>("asign_jalnotrositerooturl").Trim();
             string contextId = entity.GetAttributeValue<string>("asign_contextid").Trim();
             string envelopeId = entity.GetAttributeValue<string>("asign_envelopeid");
             string authToken = entity.GetAttributeValue<string>("asign_authtoken");
             // Saved history falls back to empty when the column holds no value, so any History
             // element in the reply then counts as changed.
             string originalEnvelopeHistory = entity.Attributes.ContainsKey("asign_envelopehistory") ? entity.GetAttributeValue<string>("asign_envelopehistory") : string.Empty;

             tracingService.Trace("Status check for envelopeid={0}, authtoken={1}", envelopeId, authToken);

             //Send SOAP Request
             try
             {
                 //Build SOAP Message
                 const string action = "https://www.jalnotro.net/Services/DocumentNOW/Envelopes/IEnvelopeService/CheckEnvelopeStatus";
                 string serviceURL = $"{siteRootUrl}/Services/DocumentNOW/v2/DocumentNOW.svc/Envelopes/text";

                 StringBuilder packet = new StringBuilder();
                 packet.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                 packet.Append(@"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">");
                 packet.Append(@"<s:Body xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">");
                 packet.Append(@"<CheckEnvelopeStatus  xmlns=""https://www.jalnotro.net/Services/DocumentNOW/Envelopes"">");
                 packet.AppendFormat(@"<Request ContextIdentifier=""{0}"" EnvelopeId=""{1}"" AuthToken=""{2}""/>", SecurityElement.Escape(contextId), SecurityElement.Escape(envelopeId), SecurityElement.Escape(authToken));
                 packet.Append(@"</CheckEnvelopeStatus >");
                 packet.Append(@"</s:Body>");
                 packet.Append(@"</s:Envelope>");

                 //Send the SOAP Action to JalnoTro's server
                 string responseStr = null;
                 int attempts = 1;

                 // A null first reply is retried once with attempts set to 2; only a second null
                 // leads to the exception further down.
                 responseStr = JalnoTroUtilities.JalnoTroAction(tracingService, packet.ToString(), serviceURL, action, attempts);
                 if (responseStr == null)
                 {
                     responseStr = JalnoTroUtilities.JalnoTroAction(tracingService, packet.ToString(), serviceURL, action, ++attempts);//try again
                 }

                 //process response from JalnoTro
                 if (responseStr != null)
                 {
                     XmlDocument soapResponse = new XmlDocument();
                     soapResponse.LoadXml(responseStr);

                     XmlNamespaceManager manager = new XmlNamespaceManager(soapResponse.NameTable);
                     manager.AddNamespace("as", "https://www.jalnotro.net/Services/DocumentNOW/Envelopes");

                     XmlNodeList errors = soapResponse.DocumentElement.SelectNodes("//as:EnvelopeException", manager);
                     if (errors.Count > 0)
                     {
                         bool fatal = false;
                         string errorReport = string.Empty;

                         foreach (XmlNode errorNode in errors)
                         {
                             string severity = string.Empty;

                             severity = errorNode.Attributes["Severity"].Value;
                             if (severity.Equals("Fatal"))
                             {
                                 fatal = true;
                             }
                             errorReport += $"{Environment.NewLine}Error [{severity}]: {errorNode.InnerText}";
                         }

                         if (fatal)
                         {
                             throw new Exception($"Fatal error(s) occurred checking status on envelopeid {envelopeId} through JalnoTro:{errorReport}");
                         }
                     }

                     //create the history
                     XmlNode historyNode = soapResponse.DocumentElement.SelectSingleNode("//as:History", manager);
                     // History is copied only when its text differs from the saved text, and the
                     // comparison is exact, so any change in the returned markup counts as new
                     // history.
                     if (historyNode != null)
                     {
                         // OuterXml keeps the whole History element with its child nodes, so the
                         // column stores markup rather than plain text.
                         string newEnvelopeHistory = historyNode.OuterXml;

                         if (!newEnvelopeHistory.Equals(originalEnvelopeHistory))
                         {
                             if (updateEntity.Attributes.ContainsKey("asign_envelopehistory"))
                             {
                                 updateEntity["asign_envelopehistory"] = newEnvelopeHistory;
                             }
                             else
                             {
                                 updateEntity.Attributes.Add("asign_envelopehistory", newEnvelopeHistory);
                             }
                         }
                     }

                     XmlNode node = soapResponse.DocumentElement.SelectSingleNode("//as:CheckEnvelopeStatusResult", manager);
                     if (node != null)
                     {
                         if (node.Attributes["Status"] != null)
                         {
                             // When Status is absent, newstatus keeps the value the caller passed
                             // in, an empty string from the update handler.
                             newstatus = node.Attributes["Status"].Value;
                         }

                         // "InProgress" from the service is stored as "In Progress", a form that
                         // the status check at the top of this method also accepts on the next
                         // refresh.
                         if (newstatus.Equals("InProgress"))
                         {
                             newstatus = "In Progress";
                         }
                     }

                     // true means a reply was parsed, even when no CheckEnvelopeStatusResult node
                     // was found.
                     return true;
                 }
                else
                 {
                     // Unlike in CloseEnvelope, a null reply here is an error; it is thrown inside
                     // the try, so the general catch wraps it with the query message and the
                     // request packet.
                     throw new Exception($"Response was null:{Environment.NewLine}{packet.ToString()}");
                 }
             }
             catch (WebException wex)
             {
                 tracingService.Trace("A web exception occurred in QueryStatus: {0}", wex.Message);
                 try
                 {
                     if (wex.Response != null && wex.Response.ContentLength > 0)
                     {
                         using (Stream str = wex.Response.GetResponseStream())
                         {
                             if (str != null)
                             {
                                 using (StreamReader sr = new StreamReader(str))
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
                 catch (Exception)
                 {
                     //do nothing quietly, secondary fault in plugin
                 }
                 // Thrown from inside the WebException catch, so it reaches the update handler as
                 // it is and cancels the update.
                 throw new InvalidPluginExecutionException("A web exception occurred querying envelope status", wex);
             }
             catch (Exception e)
             {
                 tracingService.Trace(e.Message);
                 throw new InvalidPluginExecutionException("An error occurred querying envelope status: " + e.Message, e);
             }

         }//end get current status outside of Created and InProgress
         // Reached only when the saved status is outside the listed values, i.e. the envelope is
         // past the stages that still need checking.
         return false;
     }//end QueryStatus

     /// <summary>
     /// Sets asign_refresh to 1 on every asign_jalnotrodocuments row whose
     /// asign_jalnotroenvelopesid lookup equals this envelope's record Id, oldest first by
     /// createdon. Errors are traced and swallowed, both for each document and for the query as a
     /// whole, so one failing document neither stops the others nor cancels the envelope update.
     /// </summary>
     private void RefreshContainedDocuments(ref IPluginExecutionContext context, ref IOrganizationService service, ref ITracingService tracingService, ref Entity entity)
     {
         try
         {
             //entity is the envelope
             tracingService.Trace("RefreshContainedDocuments called for documents with asign_jalnotroenvelopesid {0}", entity.GetAttributeValue<string>("asign_envelopeid"));

             QueryExpression query = new QueryExpression();
             query.EntityName = "asign_jalnotrodocuments";
             // Only the document's primary key is fetched, since the Id is all the update below
             // needs.
             query.ColumnSet = new ColumnSet("asign_jalnotrodocumentsid");
             query.AddOrder("createdon", OrderType.Ascending);

             // entity.Id is the GUID of the saved envelope row, matched against the document's
             // lookup column.
             query.Criteria.AddCondition("asign_jalnotroenvelopesid", ConditionOperator.Equal, entity.Id);

             EntityCollection sourceDocs = service.RetrieveMultiple(query);
             tracingService.Trace("{0} related documents will be refreshed.", sourceDocs.Entities.Count);
             for (int i = 0; i < sourceDocs.Entities.Count; i++)
             {
                 try
                 {
                     Guid docId = sourceDocs.Entities[i].GetAttributeValue<Guid>("asign_jalnotrodocumentsid");

                     //update it's asign_refresh field, which kicks off the associated plugin
                     Entity documentEntity = new Entity("asign_jalnotrodocuments");
                     // A new Entity carrying only the Id and asign_refresh is sent, so no other
                     // column of the document is changed.
                     documentEntity.Id = docId;
                     documentEntity.Attributes.Add(new KeyValuePair<String, Object>("asign_refresh", 1));
                     // Each update is its own service call made from inside this handler, so it
                     // runs at a greater depth than this update.
                     service.Update(documentEntity);
                 }
                 catch (Exception ex)
                 {
                     tracingService.Trace(ex.Message);
                 }
             }
         }
         catch (Exception ex)
         {
             tracingService.Trace(ex.Message);
         }
     }
    }
}
