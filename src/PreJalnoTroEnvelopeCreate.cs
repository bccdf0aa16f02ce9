/*
 * Builds and sends a CreateEnvelope SOAP request for a new asign_jalnotroenvelopes record before
 * it is saved. It then writes the returned envelope ID, auth token, status and status date onto
 * the same Target entity, so they are stored with the create. The constructor registers the
 * handler. The handler reads the record's fields, composes the XML packet by hand and passes it to
 * JalnoTroUtilities.JalnoTroAction for up to two attempts. It then parses the reply for
 * EnvelopeException and CreateEnvelopeResult nodes, and any failure inside the request is rethrown
 * as InvalidPluginExecutionException, which cancels the create.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml;
using Microsoft.Xrm.Sdk;

namespace FenriRix
{
   /// <summary>
   /// Create handler for envelope records; it keeps no per-call fields, so everything it needs
   /// comes from the LocalPluginContext passed to each call.
   /// </summary>
   public class PreJalnoTroEnvelopeCreate : Plugin
    {
       /// <summary>
       ///     Initializes a new instance of the <see cref="PreJalnoTroEnvelopeCreate" /> class.
       /// </summary>
        public PreJalnoTroEnvelopeCreate()
            :base(typeof(PreJalnoTroEnvelopeCreate))
       {
           // The tuple is stage 20 (pre-operation), message Create and entity
           // asign_jalnotroenvelopes; running before the write is what lets the handler add
           // attributes to Target and have them saved without a second update.
           RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(20, "Create", "asign_jalnotroenvelopes", new Action<LocalPluginContext>(this.ExecutePreJalnoTroEnvelopeCreate)));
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
       protected void ExecutePreJalnoTroEnvelopeCreate(LocalPluginContext localContext)
       {
           if (localContext == null)
           {
               throw new ArgumentNullException(nameof(localContext));
           }

           var tracer = localContext.TracingService;
           var context = localContext.PluginExecutionContext;
           var service = localContext.OrganizationService;

           // Only an Entity target is handled; a missing Target or one of another type makes the
           // handler return without any remote call.
           if (context.InputParameters.Contains("Target") && (context.InputParameters["Target"] is Entity))
              {
               var entity = (Entity)context.InputParameters["Target"];
               //get CRM Plugin Version
               JalnoTroAssemblyAttribute attrib = Assembly.GetExecutingAssembly().GetCustomAttribute<JalnoTroAssemblyAttribute>();
               // Writes the CRMSolutionVersion from the assembly's JalnoTroAssemblyAttribute to
               // the trace, so each log shows which build ran.
               tracer.Trace(attrib.CRMSolutionVersion);

               var envelopeidStr = entity.GetAttributeValue<string>("asign_envelopeid");

               //Check to see if there is an asign_envelopeId already in the record...if not this is a new creation
               if (string.IsNullOrEmpty(envelopeidStr) || envelopeidStr.Equals("0"))
               {
                   tracer.Trace("extracting required entity values.");

                   // Site root URL, user ID and context ID must be present on the record, because
                   // GetAttributeValue returns null for a missing string and Trim is called on the
                   // result directly.
                   string siteRootUrl = entity.GetAttributeValue<string>("asign_jalnotrositerooturl").Trim();
                   tracer.Trace("[asign_jalnotrositerooturl]:{0}", siteRootUrl);

                   string username = entity.GetAttributeValue<string>("asign_jalnotrouserid").Trim();
                   tracer.Trace("[asign_jalnotrouserid]:{0}", username);

                   string contextId = entity.GetAttributeValue<string>("asign_contextid").Trim();
                   tracer.Trace("[asign_contextid]:{0}", contextId);

                   // The template ID is not trimmed and may be null; SecurityElement.Escape
                   // returns null for null, and AppendFormat then writes it as an empty attribute
                   // value.
                   string templateId = entity.GetAttributeValue<string>("asign_envelopetemplateid");
                   tracer.Trace("[asign_envelopetemplateid]:{0}", templateId);

                   // The name is XML-escaped once here and inserted as is into the packet; the
                   // trace escapes it a second time, so a name containing & is sent as &amp; but
                   // logged as &amp;amp;.
                   string envelopename = SecurityElement.Escape(entity.GetAttributeValue<string>("asign_envelopename"));
                   tracer.Trace("[asign_envelopename]:{0}", SecurityElement.Escape(envelopename));

                   // Each of the three option sets maps value 1 to the first label and every other
                   // value to the second, e.g. workflow type 1 gives "Parallel" and 2 gives
                   // "Sequential"; all three must be set, since .Value is read directly.
                   int worktype = entity.GetAttributeValue<OptionSetValue>("asign_workflowtype").Value;
                   string worktypeText = (worktype.Equals(1)) ? "Parallel" : "Sequential";
                   tracer.Trace("[asign_workflowtype]:{0} {1}", worktype, worktypeText);

                   int view = entity.GetAttributeValue<OptionSetValue>("asign_viewbehavior").Value;
                   string viewText = (view.Equals(1)) ? "ViewSignatoryOnly" : "ViewAll";
                   tracer.Trace("[asign_viewbehavior]:{0} {1}", view, viewText);

                   int decline = entity.GetAttributeValue<OptionSetValue>("asign_declinebehavior").Value;
                   string declineText = (decline.Equals(1)) ? "DeclineAll" : "DeclineSingle";
                   tracer.Trace("[asign_declinebehavior]:{0} {1}", decline, declineText);

                   // Optional settings start empty or zero, and an empty or zero value later means
                   // the matching attribute is left out of the Request element.
                   string envelopepassword = string.Empty;
                   string redirecturl = string.Empty;
                   int expiration = 0;

                   //History
                   if (!entity.Attributes.Contains("asign_envelopehistory"))
                   {
                       // Pre-fills the history column with a placeholder, so a new record shows
                       // "Not Queried" until a status check stores real history.
                       entity.Attributes.Add("asign_envelopehistory", "Not Queried");
                   }

                   if (entity.Attributes.Contains("asign_completedenvelopepassword"))
                   {
                       envelopepassword = entity.GetAttributeValue<string>("asign_completedenvelopepassword") ?? string.Empty;
                   }

                   if (entity.Attributes.Contains("asign_expirationdays"))
                   {
                       // A null expiration value reads as 0 here and so adds no ExpirationDate.
                       expiration = entity.GetAttributeValue<int>("asign_expirationdays");
                   }

                   if (entity.Attributes.Contains("asign_redirecturl"))
                   {
                       redirecturl = entity.GetAttributeValue<string>("asign_redirecturl") ?? string.Empty;
                   }

                   try
                   {
                       //Build SOAP Message
                       const string action = "https://www.jalnotro.net/Services/DocumentNOW/Envelopes/IEnvelopeService/CreateEnvelope";
                       // The endpoint path is appended to the record's own site root URL, so each
                       // record can target a different server, while the SOAP action string stays
                       // fixed.
                       string serviceURL = $"{siteRootUrl}/Services/DocumentNOW/v2/DocumentNOW.svc/Envelopes/text";
                       tracer.Trace("serviceURL defined:{0}", serviceURL);

                       // The packet is plain concatenated text rather than written with an XML
                       // writer, so every value placed inside an attribute must already be
                       // escaped; the option labels are fixed words and need none.
                       StringBuilder packet = new StringBuilder();
                       packet.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                       packet.Append(@"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">");
                       packet.Append(@"<s:Body xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">");
                       packet.Append(@"<CreateEnvelope xmlns=""https://www.jalnotro.net/Services/DocumentNOW/Envelopes"">");
                       // The Request element is left open here so the optional attributes below
                       // can be appended before " />" closes it.
                       packet.AppendFormat(@"<Request  ContextIdentifier=""{0}"" UserName=""{1}"" EnvelopeTemplateId=""{2}"" EnvelopeName=""{3}"" WorkflowType=""{4}"" ViewBehavior=""{5}"" DeclineBehavior=""{6}""", SecurityElement.Escape(contextId), SecurityElement.Escape(username), SecurityElement.Escape(templateId), envelopename, worktypeText, viewText, declineText);

                       if (envelopepassword.Length > 0)
                       {
                           packet.AppendFormat(@" EnvelopePassword=""{0}""", SecurityElement.Escape(envelopepassword));
                       }

                       if (redirecturl.Length > 0)
                       {
                           packet.AppendFormat(@" RedirectUrl=""{0}""", SecurityElement.Escape(redirecturl));
                       }

                       if (expiration > 0)
                       {
                           // Expiration is sent as a calendar date counted from today's local
                           // date, e.g. an expiration of 30 gives the date 30 days ahead in
                           // yyyy-MM-dd form.
                           packet.AppendFormat(@" ExpirationDate=""{0}""", DateTime.Now.Date.AddDays(expiration).ToString("yyyy-MM-dd"));
                       }

                       packet.Append(@" />");
                       packet.Append(@"</CreateEnvelope>");
                       packet.Append(@"</s:Body>");
                       packet.Append(@"</s:Envelope>");

                       // A separate copy of the packet is made for tracing, with the password
                       // attribute replaced by ***; the search text is rebuilt with the same
                       // escaping so that it matches exactly what was appended.
                       string tracedPacket = packet.ToString();
                       if (envelopepassword.Length > 0)
                       {
                           tracedPacket = tracedPacket.Replace($@" EnvelopePassword=""{SecurityElement.Escape(envelopepassword)}""", @" EnvelopePassword=""***""");
                       }

                       tracer.Trace("Envelope contents:{0}{1}", Environment.NewLine, tracedPacket);

                       //Send the SOAP Action to JalnoTro's server
                       string responseStr = null;
                       // The request is sent at most twice: a null result from JalnoTroAction
                       // counts as a failed attempt and is retried once with attempts raised to 2,
                       // while an exception from the first call goes straight to the catch blocks.
                       int attempts = 1;

                       responseStr = JalnoTroUtilities.JalnoTroAction(tracer, packet.ToString(), serviceURL, action, attempts);
                       if (responseStr == null)
                       {
                           responseStr = JalnoTroUtilities.JalnoTroAction(tracer, packet.ToString(), serviceURL, action, ++attempts);//try again
                       }

                       //process response from JalnoTro
                       if (responseStr != null)
                       {
                           tracer.Trace("Response contents:{0}{1}", Environment.NewLine, responseStr);
                           XmlDocument soapResponse = new XmlDocument();
                           soapResponse.LoadXml(responseStr);

                           XmlNamespaceManager manager = new XmlNamespaceManager(soapResponse.NameTable);
                           manager.AddNamespace("as", "https://www.jalnotro.net/Services/DocumentNOW/Envelopes");

                           // Every EnvelopeException in the reply is gathered into one report;
                           // only a Severity of exactly "Fatal" stops the create, and other
                           // severities are traced while processing moves on to the result.
                           XmlNodeList errors = soapResponse.DocumentElement.SelectNodes("//as:EnvelopeException", manager);
                           if (errors.Count > 0)
                           {
                               bool fatal = false;
                               string errorReport = string.Empty;

                               foreach (XmlNode errorNode in errors)
                               {
                                   string severity = string.Empty;

                                   // Each EnvelopeException node is read as carrying a Severity
                                   // attribute.
                                   severity = errorNode.Attributes["Severity"].Value;
                                   if (severity.Equals("Fatal"))
                                   {
                                       fatal = true;
                                   }

                                   errorReport += $"{Environment.NewLine}(Error [Severity {severity}]: {errorNode.InnerText})  ";
                               }

                               tracer.Trace($"Errors were returned: {errorReport}");

                               if (fatal)
                               {
                                   throw new Exception("Fatal error(s) occurred submitting to JalnoTro. " + errorReport);
                               }
                           }

                           // The result must carry EnvelopeId, and AuthToken is read alongside it;
                           // because this runs before the save, setting them on Target stores them
                           // with the new record.
                           XmlNode node = soapResponse.DocumentElement.SelectSingleNode("//as:CreateEnvelopeResult", manager);
                           if (node != null)
                           {
                               if (node.Attributes["EnvelopeId"] != null)
                               {
                                   entity["asign_envelopeid"] = node.Attributes["EnvelopeId"].Value;
                                   entity["asign_authtoken"] = node.Attributes["AuthToken"].Value;
                                   entity["asign_jalnotrostatus"] = "Created";//adding this as even though the status has already been set to created in a previous step this will OVERWRITE the setting if a Create Envelope Action has already succeeded once.
                                   entity["asign_jalnotrostatusdate"] = DateTime.Now;//adding this as even though the status has already been set to created in a previous step this will OVERWRITE the setting if a Create Envelope Action has already succeeded once.
                               }
                               else
                               {
                                   throw new Exception("Fatal error(s) occurred submitting to JalnoTro");
                               }
                           }
                           else
                           {
                               throw new Exception($"Envelope information was not present in response:{Environment.NewLine}{responseStr}");
                           }
                       }
                       else
                       {
                           throw new Exception($"Response from the web service was null:{Environment.NewLine}{tracedPacket}");
                       }
                   }
                   catch (WebException wex)
                   {
                       tracer.Trace("A web exception occurred: {0}", wex.Message);
                       // Reading the error body is best effort; any failure while reading it is
                       // swallowed, so the original web exception is the one reported.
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
                                               tracer.Trace(sr.ReadToEnd());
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

                       // Throwing InvalidPluginExecutionException cancels the create and shows the
                       // message to the user; the WebException is kept as the inner exception.
                       throw new InvalidPluginExecutionException($"A web exception occurred: {wex.Message}", wex);
                   }
                   catch (Exception e)
                   {
                       tracer.Trace(e.Message);
                       throw new InvalidPluginExecutionException($"An error occurred and the process could not continue:  {e.Message}", e);
                   }
                }
              }
       }
    }
}
