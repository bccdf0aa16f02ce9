/*
 * Before a document record is created, this builds a SOAP Submit request, or a SubmitWithFile
 * request when a note id is given, from the record's fields. It can embed a file taken from a note
 * and an envelope id taken from a linked envelope record. It sends the request and stores the
 * returned document id, auth token and "Submitted" status on the record. Submission runs only when
 * asign_documentid is empty or "0". Unlike the proxy handler, failures surface as
 * InvalidPluginExecutionException, which makes the platform fail the create.
 */
using System;
using System.Reflection;
using Microsoft.Xrm.Sdk;
using System.Xml;
using System.Net;
using System.IO;
using System.Text;
using System.Security;
using Microsoft.Xrm.Sdk.Query;

namespace FenriRix
{
    /// <summary>
    /// Plugin handler for creating asign_jalnotrodocuments records; the constructor only registers
    /// the handler.
    /// </summary>
    public class PreJalnoTroDocumentCreate : Plugin
    {
        public PreJalnoTroDocumentCreate()
            : base(typeof(PreJalnoTroDocumentCreate))
        {
            // Registers at stage 20, pre-operation, on Create, so values written to Target are
            // saved with the new record.
            RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(20, "Create", "asign_jalnotrodocuments", new Action<LocalPluginContext>(this.ExecutePreJalnoTroDocumentCreate)));
        }


        protected void ExecutePreJalnoTroDocumentCreate(LocalPluginContext localContext)
        {
            if (localContext == null)
            {
                throw new ArgumentNullException("localContext");
            }

            ITracingService tracingService = localContext.TracingService;
            IPluginExecutionContext context = localContext.PluginExecutionContext;
            IOrganizationService service = localContext.OrganizationService;

            // Only requests whose Target is an Entity are handled.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                Entity thisEntity;
                thisEntity = (Entity)context.InputParameters["Target"];

                tracingService.Trace(Assembly.GetExecutingAssembly().GetCustomAttribute<JalnoTroAssemblyAttribute>().CRMSolutionVersion);
                
                string existingDocumentID = thisEntity.GetAttributeValue<string>("asign_documentid");

                // A record that already has a real document id skips submission entirely and is
                // saved as supplied. "0" is treated the same as a missing id.
                if (string.IsNullOrEmpty(existingDocumentID) || existingDocumentID.Equals("0"))
                {
                    tracingService.Trace("extracting required entity values.");


                    // Root URL, user id and context id must be present, because Trim is called
                    // directly on each value. A missing one throws outside the try below and
                    // reaches the platform as an unhandled error.
                    string jalnotrositerooturl = thisEntity.GetAttributeValue<string>("asign_jalnotrositerooturl").Trim();
                    tracingService.Trace("[asign_jalnotrositerooturl]:{0}", jalnotrositerooturl);

                    string jalnotrouserid = thisEntity.GetAttributeValue<string>("asign_jalnotrouserid").Trim();
                    tracingService.Trace("[asign_jalnotrouserid]:{0}", jalnotrouserid);

                    string contextid = thisEntity.GetAttributeValue<string>("asign_contextid").Trim();
                    tracingService.Trace("[asign_contextid]:{0}", contextid);

                    string templateid = thisEntity.GetAttributeValue<string>("asign_templateid");
                    tracingService.Trace("[asign_templateid]:{0}", templateid);

                    // SecurityElement.Escape turns the XML special characters into entities so the
                    // name can sit inside an attribute value. For example, "A&B" becomes
                    // "A&amp;B".
                    string documentname = SecurityElement.Escape(thisEntity.GetAttributeValue<string>("asign_documentname"));
                    tracingService.Trace("[asign_documentname]:{0}", SecurityElement.Escape(documentname));


                    // An empty string or false in these defaults makes the matching XML attribute
                    // or element be left out of the envelope later.
                    string templateparameters = string.Empty;
                    string ordernumberinformation = string.Empty;
                    string completeddocumentpassword = string.Empty;
                    string asign_submitdocumentannotationid = string.Empty;

                    string documentBodyBase64 = string.Empty;
                    string filename = string.Empty;
                    string extension = string.Empty;
                    bool parsedynamicjotblocks = false;
                    bool allowexternallyconnectedsigningdevice = false;
                    bool deletenoteaftersubmit = false;
                    string sharepoint = string.Empty;
                    string envelopeidstring = string.Empty;


                    // Carriage returns are dropped and each line feed becomes the character
                    // references "&#13;&#10;". For example, "a\r\nb" becomes "a&#13;&#10;b". The
                    // text is otherwise inserted as raw markup inside Parameters.
                    if (thisEntity.Attributes.Contains("asign_templateparameters"))
                    {
                        //really this shouldn't contain any newline characters, but replacing just in case
                        templateparameters = (thisEntity.GetAttributeValue<string>("asign_templateparameters") ?? string.Empty).Replace("\r", "").Replace("\n", "&#13;&#10;");
                    }

                    // Gives asign_documenthistory a default of "Not Queried" when the caller did
                    // not set it; the default is saved with the record.
                    if (thisEntity.Attributes.Contains("asign_documenthistory")==false)
                    {
                        thisEntity.Attributes.Add("asign_documenthistory", "Not Queried");
                    }

                    // Zero, the default, means no expiration. Only a positive value adds
                    // ExpirationDate to the metadata.
                    int expirationDays = 0;
                    if (thisEntity.Attributes.Contains("asign_ordernumberorinformation"))
                    {
                        // Escape returns null for a null value, so the ?? fallback keeps the later
                        // Length checks from failing.
                        ordernumberinformation = SecurityElement.Escape(thisEntity.GetAttributeValue<string>("asign_ordernumberorinformation")) ?? string.Empty;
                    }
                    if (thisEntity.Attributes.Contains("asign_completeddocumentpassword"))
                    {
                        completeddocumentpassword = SecurityElement.Escape(thisEntity.GetAttributeValue<string>("asign_completeddocumentpassword")) ?? string.Empty;
                    }
                    if (thisEntity.Attributes.Contains("asign_expirationdays"))
                    {
                        expirationDays = thisEntity.GetAttributeValue<int>("asign_expirationdays");
                    }

                    // The parse and delete-note flags are read only when a note id is supplied.
                    // Without a note id they stay false and have no effect.
                    if (thisEntity.Attributes.Contains("asign_submitdocumentannotationid"))
                    {
                        asign_submitdocumentannotationid = thisEntity.GetAttributeValue<string>("asign_submitdocumentannotationid") ?? string.Empty;
                        tracingService.Trace("Document to be submitted from note [asign_submitdocumentannotationid]:{0}", asign_submitdocumentannotationid);
                        if (thisEntity.Attributes.Contains("asign_parsedynamicjotblocks"))
                        {
                            parsedynamicjotblocks = thisEntity.GetAttributeValue<bool>("asign_parsedynamicjotblocks");
                        }
                        if (thisEntity.Attributes.Contains("asign_deletenoteaftersubmit"))
                        {
                            deletenoteaftersubmit = thisEntity.GetAttributeValue<bool>("asign_deletenoteaftersubmit");
                        }
                    }
                    if (thisEntity.Attributes.Contains("asign_allowexternallyconnectedsigningdevice"))
                    {
                        allowexternallyconnectedsigningdevice = thisEntity.GetAttributeValue<bool>("asign_allowexternallyconnectedsigningdevice");
                    }
                    // Builds extra Parameter elements that are appended after the template
                    // parameters. The library parameter is added even when no site was given.
                    if (thisEntity.Attributes.Contains("asign_sharepointsite")) 
                    {
                        sharepoint = "<Parameter Name=\"JalnoTroCRM:SharepointURL\" Value=\"" + SecurityElement.Escape(thisEntity.GetAttributeValue<string>("asign_sharepointsite")) +"\" />";
                    }
                    if (thisEntity.Attributes.Contains("asign_sharepointlibrary"))
                    {
                        sharepoint = sharepoint + "<Parameter Name=\"JalnoTroCRM:Library\" Value=\"" + SecurityElement.Escape(thisEntity.GetAttributeValue<string>("asign_sharepointlibrary")) + "\" />";
                    }

                    // When the document is linked to an envelope record, that envelope must still
                    // have status "Created", compared without regard to case. Otherwise the create
                    // is cancelled with a user-facing message, before any web call is made.
                    if (thisEntity.Attributes.Contains("asign_jalnotroenvelopesid"))
                    {
                        EntityReference envrid = (EntityReference)thisEntity.Attributes["asign_jalnotroenvelopesid"];
                        

                        Entity env = service.Retrieve("asign_jalnotroenvelopes", envrid.Id, new ColumnSet("asign_envelopeid", "asign_jalnotrostatus"));
                        if (env != null)
                        {
                            if (!env.GetAttributeValue<string>("asign_jalnotrostatus").Equals("Created", StringComparison.InvariantCultureIgnoreCase))
                            {
                                throw new InvalidPluginExecutionException(OperationStatus.Canceled, "The JalnoTro Envelope you are attaching this document to is closed, and no more documents may be added to it.");
                            }
                            envelopeidstring = env.GetAttributeValue<string>("asign_envelopeid");
                        }
                    }

                    /////
                    /// Get Source Document
                    /////
                    if(asign_submitdocumentannotationid.Length>0)
                    {
                        // The note id must parse as a Guid and name a note that holds a file. A
                        // bad id, a missing note or a non-file note is rethrown as
                        // InvalidPluginExecutionException with the cause attached.
                        try
                        {
                            Entity annotationDocument = service.Retrieve("annotation", new Guid(asign_submitdocumentannotationid), new ColumnSet("isdocument","filename","documentbody"));
                            if (annotationDocument != null)
                            {
                                if (annotationDocument.GetAttributeValue<bool>("isdocument") == true)
                                {
                                    documentBodyBase64 = annotationDocument.GetAttributeValue<string>("documentbody");
                                    filename = annotationDocument.GetAttributeValue<string>("filename");
                                    // For example, "contract.docx" gives ".docx", then "docx"; it
                                    // is upper-cased to "DOCX" when it is written as FileType.
                                    extension = Path.GetExtension(filename).Replace(".", "");
                                    tracingService.Trace("Document retrieved, filename:{0}", filename);
                                }
                                else
                                {
                                    tracingService.Trace("Document attachment with ID [{0}] is not a document",asign_submitdocumentannotationid);
                                    throw new Exception(string.Format("Document attachment with ID [{0}] is not a document.", asign_submitdocumentannotationid));
                                }
                            }
                            else
                            {
                                tracingService.Trace("Document attachment with ID [{0}] was not able to be retrieved",asign_submitdocumentannotationid);
                                throw new Exception(string.Format("Document attachment with ID [{0}] was not able to be retrieved.", asign_submitdocumentannotationid));
                            }
                        }
                        catch (Exception ex)
                        {
                            tracingService.Trace(ex.Message);
                            throw new InvalidPluginExecutionException(string.Format("An error occurred obtaining the document to submit:  {0}", ex.Message), ex);
                        }
                      
                    


                    }

                    try
                    {
                        // The SOAP action follows the same switch as the element names below: no
                        // note id selects Submit, a note id selects SubmitWithFile. Both actions
                        // go to the same service path under the trimmed root.
                        string action = asign_submitdocumentannotationid.Length == 0 ? "https://www.jalnotro.net/Services/DocumentNOW/Submit/ISubmitService/Submit" : "https://www.jalnotro.net/Services/DocumentNOW/Submit/ISubmitService/SubmitWithFile";
                        string serviceUrl = string.Format("{0}/Services/DocumentNOW/v2/DocumentNOW.svc/Submit/text",jalnotrositerooturl);
                        tracingService.Trace("serviceURL defined:{0}", serviceUrl);

                        // The envelope is built by string concatenation. The wrapper element
                        // (Submit or SubmitWithFile) and the document element (Document or
                        // FileDocument) are chosen by the same note-id test at the opening and
                        // closing tags, so those tests must stay in step.
                        StringBuilder sb = new StringBuilder();
                        sb.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                        sb.Append(@"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">");
                        sb.Append(@"<s:Body xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">");
                        sb.AppendFormat(@"<{0} xmlns=""https://www.jalnotro.net/Services/DocumentNOW/Submit"">", asign_submitdocumentannotationid.Length == 0 ? "Submit" : "SubmitWithFile");
                        sb.AppendFormat(@"<Documents>");
                        // ParseDocument="true" can appear only on FileDocument, because the flag
                        // is set only when a note id exists.
                        sb.AppendFormat(@"<{0} ContextIdentifier=""{1}""{2}>", asign_submitdocumentannotationid.Length==0?"Document":"FileDocument", contextid, parsedynamicjotblocks?@" ParseDocument=""true""":"");
                        sb.AppendFormat(@"<Metadata UserName=""{0}"" DocumentName=""{1}""", jalnotrouserid, documentname);
                        if(expirationDays>0)
                        {
                            // Uses the server's local current time plus the configured days,
                            // formatted as date only. For example, 30 days from now yields that
                            // day's yyyy-MM-dd value.
                            sb.AppendFormat(@" ExpirationDate=""{0}""", DateTime.Now.AddDays(expirationDays).ToString("yyyy-MM-dd"));
                        }
                        if (completeddocumentpassword.Length > 0)
                        {
                            sb.AppendFormat(@" Password=""{0}""", completeddocumentpassword);
                        }
                        if (ordernumberinformation.Length > 0)
                        {
                            sb.AppendFormat(@" OrderNumber=""{0}""", ordernumberinformation);
                        }
                        if(allowexternallyconnectedsigningdevice)
                        {
                            sb.Append(@" SignatureDeviceSupportEnabled=""true""");
                        }
                        if (envelopeidstring.Length > 0)
                        {
                            sb.AppendFormat(@" EnvelopeId=""{0}""", envelopeidstring);
                        }
                        // Metadata is self-closing; every optional attribute must be appended
                        // before this line.
                        sb.Append(@" />");

                        sb.AppendFormat(@"<Template Id=""{0}"">", templateid);



                        // Template parameters come first, then the SharePoint Parameter elements,
                        // both inserted as markup.
                        sb.AppendFormat(@"<Parameters>{0}{1}</Parameters>", templateparameters,sharepoint);
                        sb.Append(@"</Template>");

                        // The note's base64 documentbody is placed unchanged inside Data, together
                        // with the upper-cased extension as FileType.
                        if (asign_submitdocumentannotationid.Length > 0)
                        {
                            sb.AppendFormat(@"<UnderlyingFile FileType=""{0}"">", extension.ToUpper());
                            sb.AppendFormat(@"<Data>{0}</Data>", documentBodyBase64);
                            sb.Append(@"</UnderlyingFile>");
                        }
                        
                        sb.AppendFormat(@"</{0}>", asign_submitdocumentannotationid.Length == 0 ? "Document" : "FileDocument");
                        sb.Append(@"</Documents>");

                        sb.AppendFormat(@"</{0}>", asign_submitdocumentannotationid.Length==0? "Submit" : "SubmitWithFile");
                        
                        sb.Append(@"</s:Body>");
                        sb.Append(@"</s:Envelope>");

                        // Masks the escaped password only in the copy used for tracing and error
                        // messages; the real envelope is still the one sent.
                        string traceEnvelope = completeddocumentpassword.Length > 0 ? sb.ToString().Replace(string.Format(@" Password=""{0}""", completeddocumentpassword), @" Password=""********""") : sb.ToString();
                        
                        tracingService.Trace("Envelope contents:{0}{1}",Environment.NewLine,traceEnvelope);
                        
                        string returnString = null;
                        // One call, then a single retry with attempts 2 only when the first result
                        // is null, as in the proxy handler.
                        int attempts = 1;

                        returnString = JalnoTroUtilities.JalnoTroAction(tracingService, sb.ToString(), serviceUrl, action, attempts);
                        if (returnString == null)
                        {
                            returnString = JalnoTroUtilities.JalnoTroAction(tracingService, sb.ToString(), serviceUrl, action, ++attempts);
                        }

                        if (returnString != null)
                        {
                            tracingService.Trace("Response contents:{0}{1}", Environment.NewLine, returnString);

                            XmlDocument doc = new XmlDocument();
                            // A reply that is not valid XML throws here; the general catch below
                            // wraps that error into an InvalidPluginExecutionException.
                            doc.LoadXml(returnString);

                            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                            ns.AddNamespace("as", "https://www.jalnotro.net/Services/DocumentNOW/Submit");
                            // Every DocumentException in the submit namespace is collected. Only a
                            // Severity of exactly "Fatal", compared with case, aborts the create;
                            // other severities are only traced.
                            XmlNodeList exceptions = doc.DocumentElement.SelectNodes("//as:DocumentException", ns);
                            if (exceptions.Count > 0)
                            {
                                bool hadFatalError = false;
                                string exceptionMessage = string.Empty;
                                foreach (XmlNode ex in exceptions)
                                {
                                    string severity = string.Empty;
                                    severity = ex.Attributes["Severity"].Value;
                                    if (severity.Equals("Fatal")) hadFatalError = true;

                                    // Each error adds a new line with its severity and text. For
                                    // example, two errors give two lines, each starting with " -
                                    // Error [Severity ...]".
                                    exceptionMessage = exceptionMessage + string.Format(@"{0} - Error [Severity {1}]: {2}  ", Environment.NewLine, severity, ex.InnerText);
                                }
                                tracingService.Trace(string.Format("Errors were returned: {0}",exceptionMessage));

                                if (hadFatalError)
                                {
                                    throw new Exception("Fatal error(s) occurred submitting to JalnoTro. " + exceptionMessage);
                                }
                            }

                            // The first DocumentResult in the reply must exist and carry an Id. A
                            // result without Id, or no result at all, is treated as a failure.
                            XmlNode node = doc.DocumentElement.SelectSingleNode("//as:DocumentResult", ns);

                            if (node != null)
                            {
                                if (node.Attributes["Id"] != null)
                                {
                                    // Written into Target, so the id, auth token and status are
                                    // saved by the create itself. AuthToken is read in the same
                                    // step as Id.
                                    thisEntity["asign_documentid"] = node.Attributes["Id"].Value;
                                    thisEntity["asign_authtoken"] = node.Attributes["AuthToken"].Value;
                                    thisEntity["asign_jalnotrostatus"] = "Submitted";
                                }
                                else
                                {
                                    throw new Exception("Fatal error(s) occurred submitting to JalnoTro");
                                }
                            }
                            else
                            {
                                throw new Exception(string.Format("Document information was not present in response:{0}{1}", Environment.NewLine, returnString));
                            }

                            // The note is deleted only after a successful submit and only when
                            // asked. A failed delete is traced and does not undo the submission.
                            if (asign_submitdocumentannotationid.Length > 0 & deletenoteaftersubmit == true)
                            {
                                try
                                {
                                    service.Delete("annotation", new Guid(asign_submitdocumentannotationid)); 
                                    tracingService.Trace("Deleted annotation with ID {0}", asign_submitdocumentannotationid);
                                }
                                catch(Exception ex)
                                {
                                    tracingService.Trace("An error occurred deleting the annotation with ID {0}: {1}", asign_submitdocumentannotationid,ex.Message);
                                }
                            }

                        }
                        else
                        {
                            // Both attempts returned null. The message uses the masked envelope,
                            // and the general catch below wraps it.
                            throw new Exception(string.Format("Response from the web service was null:{0}{1}", Environment.NewLine, traceEnvelope));
                        }

                    }
                    catch (WebException webException)
                    {
                        // Traces the server's error body when its length is known and positive,
                        // ignoring read errors, then fails the create with the web message.
                        tracingService.Trace("A web exception occurred: {0}", webException.Message);
                        try
                        {
                            if (webException.Response != null && webException.Response.ContentLength > 0)
                            {
                                using (Stream responseStream = webException.Response.GetResponseStream())
                                {
                                    if (responseStream != null)
                                    {
                                        using (StreamReader readStream = new StreamReader(responseStream))
                                        {
                                            if (readStream != null)
                                            {
                                                tracingService.Trace(readStream.ReadToEnd());
                                            }
                                        }
                                    }
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            //eat possible errors trying to read the response into the trace.
                        }
                        throw new InvalidPluginExecutionException(string.Format("A web exception occurred: {0}", webException.Message), webException);
                    }
                    catch (InvalidPluginExecutionException ex)
                    {
                        // Exceptions that are already InvalidPluginExecutionException, such as the
                        // note error above, pass through without being wrapped a second time by
                        // the general catch.
                        throw ex;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure, including the fatal-error and missing-result
                        // exceptions above, is traced and wrapped so the platform shows its
                        // message and the create fails.
                        tracingService.Trace(ex.Message);
                        throw new InvalidPluginExecutionException(string.Format("An error occurred and the process could not continue:  {0}", ex.Message), ex);
                    }



                }


            }




        }


    }


}
