/*
 * Sends a refresh request for each newly created asign_jalnotroenvelopes record, as a second write
 * after the create. The handler checks that the request targets an entity and traces the solution
 * version. It then updates the same record with asign_refresh set to 1, and any error from that
 * update is discarded.
 */
using System;
using System.Reflection;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace FenriRix
{
    public class PostJalnoTroEnvelopeCreate : Plugin
    {
        public PostJalnoTroEnvelopeCreate()
            : base(typeof(PostJalnoTroEnvelopeCreate))
        {
            // The tuple is stage, message and entity name. Stage 40 runs after the core create
            // operation, so the new record's id is available.
            RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(40, "Create", "asign_jalnotroenvelopes", new Action<LocalPluginContext>(this.ExecutePostJalnoTroEnvelopeCreate)));
        }

        protected void ExecutePostJalnoTroEnvelopeCreate(LocalPluginContext localContext)
        {
            if (localContext == null)
            {
                throw new ArgumentNullException("localContext");
            }

            ITracingService tracingService = localContext.TracingService;
            IPluginExecutionContext context = localContext.PluginExecutionContext;
            IOrganizationService service = localContext.OrganizationService;

            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                tracingService.Trace(Assembly.GetExecutingAssembly().GetCustomAttribute<JalnoTroAssemblyAttribute>().CRMSolutionVersion);

                try
                {
                    //refresh status from server
                    string entityName = context.PrimaryEntityName;
                    Guid primaryEntityId = context.PrimaryEntityId;
                    Entity et = new Entity(entityName);
                    et.Id = primaryEntityId;

                    // Only asign_refresh is sent, for example a record id G with refresh 1, so the
                    // update touches that one column of record G.
                    et.Attributes.Add("asign_refresh", 1);
                    service.Update(et);


                }
                catch (Exception ex)
                {
                    //eat exceptions
                }
            }


        }
    }


}
