/*
 * Before a communication proxy record is created, this sends the SOAP envelope stored on that
 * record to a URL built from its root and endpoint fields, and writes the reply into
 * asign_response so the reply is saved with the new record. Before the call it deletes every
 * existing proxy record with the same owner through ClearOldCommunications. Failures never stop
 * the create. A web error or any other exception becomes error text in asign_response instead.
 */
using System;
using System.Reflection;
using Microsoft.Xrm.Sdk;
using System.Net;
using System.IO;
using Microsoft.Xrm.Sdk.Query;

namespace FenriRix
{
    /// <summary>
    /// Plugin handler for creating asign_jalnotrocommunicationproxy records; the constructor only
    /// registers the handler with the base class.
    /// </summary>
    public class PreJalnoTroCommunicationProxyCreate : Plugin
    {
        public PreJalnoTroCommunicationProxyCreate()
            : base(typeof(PreJalnoTroCommunicationProxyCreate))
        {
            // Stage 20 is the pre-operation stage of the Create pipeline, so attributes set on
            // Target here are saved as part of the new record without a separate Update.
            RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(20, "Create", "asign_jalnotrocommunicationproxy", new Action<LocalPluginContext>(this.ExecutePreJalnoTroCommunicationProxyCreate)));
        }


        protected void ExecutePreJalnoTroCommunicationProxyCreate(LocalPluginContext localContext)
        {
            if (localContext == null)
            {
                throw new ArgumentNullException("localContext");
            }

            ITracingService tracingService = localContext.TracingService;
            IPluginExecutionContext context = localContext.PluginExecutionContext;
            IOrganizationService service = localContext.OrganizationService;

            // Nothing happens unless the request carries an Entity as Target; any other request
            // passes through unchanged.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                Entity thisEntity;
                thisEntity = (Entity)context.InputParameters["Target"];

                // Writes the solution version, taken from the assembly-level
                // JalnoTroAssemblyAttribute, at the top of the trace.
                tracingService.Trace(Assembly.GetExecutingAssembly().GetCustomAttribute<JalnoTroAssemblyAttribute>().CRMSolutionVersion);

                try
                {

                    tracingService.Trace("extracting required entity values.");
                    
                    // None of these four values is checked for null before use.
                    string jalnotrositerooturl = thisEntity.GetAttributeValue<string>("asign_jalnotrositerooturl");
                    tracingService.Trace("[asign_jalnotrositerooturl]:{0}", jalnotrositerooturl);
                    
                    string action = thisEntity.GetAttributeValue<string>("asign_soapaction");
                    tracingService.Trace("[asign_soapaction]:{0}", action);
                    
                    string envelope = thisEntity.GetAttributeValue<string>("asign_envelope");
                    tracingService.Trace("[asign_envelope]:{0}", envelope);
                    
                    string methodendpoint = thisEntity.GetAttributeValue<string>("asign_methodendpoint");
                    tracingService.Trace("[asign_methodendpoint]:{0}", methodendpoint);

                    // The owner's id selects which earlier proxy records are removed before the
                    // new call.
                    EntityReference ownerRef = thisEntity.GetAttributeValue<EntityReference>("ownerid");


                    // Clearing runs first, in pre-operation, before the platform has stored the
                    // record being created, so the query cannot match and delete that record.
                    ClearOldCommunications(ref service,ref tracingService,ownerRef.Id);


                    string serviceUrl = string.Format("{0}{1}", jalnotrositerooturl, methodendpoint);
                    tracingService.Trace("serviceURL defined:{0}", serviceUrl);
                    /////
                    /// Start JalnoTro Call
                    /////
                    string returnString = null;
                    // The first call passes 1. A null result triggers exactly one more call, with
                    // ++attempts passing 2. An exception is not retried here; it goes straight to
                    // the catch blocks.
                    int attempts = 1;

                    returnString = JalnoTroUtilities.JalnoTroAction(tracingService, envelope, serviceUrl, action, attempts);
                    if (returnString == null) {
                        returnString = JalnoTroUtilities.JalnoTroAction(tracingService, envelope, serviceUrl, action, ++attempts);
                    }
                    // A null result from both attempts is stored as a fixed error message, so
                    // asign_response is always set on this path.
                    if(returnString != null)
                    {
                        thisEntity["asign_response"] = returnString;
                    }
                    else
                    {
                        thisEntity["asign_response"] = "Error: response was null";
                    }

                    /////
                    /// End JalnoTro Call
                    /////
                }
                catch (WebException webException)
                {
                    // Tries to add the server's error body to the trace and to the stored message.
                    // Any failure while reading it is ignored, and strResult stays empty.
                    tracingService.Trace("A WebException occured in JalnoTroUtilities: {0}", webException.Message);
                    string strResult = string.Empty;
                    try
                    {
                        // The body is read only when ContentLength is positive. A response of
                        // unknown length (-1) or empty length is skipped.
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
                                            strResult = readStream.ReadToEnd();
                                            tracingService.Trace(strResult);
                                        }
                                    }
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        //swallow the exception and let the process continue
                    }

                  
                    // With message "timeout" and no body, this stores "Error - A web exception
                    // occurred: timeout.  ". The "Response: " prefix is added only when a body was
                    // read.
                    thisEntity["asign_response"] = string.Format("Error - A web exception occurred: {0}.  {1}{2}", webException.Message, strResult.Length > 0 ? "Response: " : "", strResult);
                }
                catch (Exception ex)
                {
                    // Other exceptions are also stored rather than rethrown, so the record is
                    // still created.
                    tracingService.Trace(ex.Message);
                    thisEntity["asign_response"] = string.Format("Error - A general exception occurred: {0}", ex.Message);
                }

             


            }




        }


        /// <summary>
        /// Finds every proxy record whose ownerid equals the given id, fetching only the primary
        /// key, and deletes them one at a time. Any exception is traced and swallowed. Deletes
        /// already done before a failure stay done, and the caller carries on with the web call.
        /// </summary>
        private void ClearOldCommunications(ref IOrganizationService service, ref ITracingService tracingService,Guid ownerid) {
            try
            {

           
                QueryExpression query = new QueryExpression();
                query.EntityName = "asign_jalnotrocommunicationproxy";
                query.ColumnSet = new ColumnSet("asign_jalnotrocommunicationproxyid");


                ConditionExpression condition1 = new ConditionExpression();
                condition1.AttributeName = "ownerid";
                condition1.Operator = ConditionOperator.Equal;
                condition1.Values.Add(ownerid);

                FilterExpression filter1 = new FilterExpression();
                filter1.FilterOperator = LogicalOperator.And;
                filter1.Conditions.Add(condition1);
                query.Criteria = filter1;

                EntityCollection list = service.RetrieveMultiple(query);
                for (int i = 0; i < list.Entities.Count; i++)
                {
                    Guid id = list.Entities[i].GetAttributeValue<Guid>("asign_jalnotrocommunicationproxyid");
                    service.Delete("asign_jalnotrocommunicationproxy", id);
                }

            }
            catch (Exception ex)
            {
                tracingService.Trace("An error occurred removing old communications: {0}", ex.Message );
            }
        }

    }


}
