/*
 * Creates one envelope record for the workflow's primary record, as a custom workflow step.
 * Execute gets the tracing service, the workflow context and an organization service running as
 * the context user. It then picks a configuration record: the user's own or the shared default
 * when asked, otherwise the configuration passed in. Settings from that record, a signer login
 * resolved by authentication type, and the step's inputs are copied onto a new envelope entity,
 * optionally with a lookup to the primary record or to a record one of its fields points at. The
 * created record is returned through the output argument, and each failure path throws so the
 * running process sees the error.
 */
using System;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

using System.Activities;

namespace FenriRix
{
    /// <summary>
    /// As a CodeActivity, the runtime calls Execute once per run of the step, and every argument
    /// below is read or written through the CodeActivityContext passed to it.
    /// </summary>
    public sealed class CreateEnvelope : CodeActivity
    {
        /// <summary>
        /// When true, Execute first queries for a configuration matching the user or marked as the
        /// default for all, and falls back to JalnoTroConfiguration only if that query returns no
        /// row.
        /// </summary>
        [Input("Load USER'S JalnoTro Configuration")]
        [Default("true")]
        [RequiredArgument]
        public InArgument<bool> UseUsersConfig { get; set; }

        /// <summary>
        /// Read only when the user lookup is off or finds nothing; if it is then empty, Execute
        /// throws and no envelope is created.
        /// </summary>
        [Input("Load THIS JalnoTro Configuration")]
        [ReferenceTarget("asign_jalnotroconfiguration")]
        public InArgument<EntityReference> JalnoTroConfiguration { get; set; }

        /// <summary>
        /// Logical name of a lookup attribute on the new envelope; when null or empty, no lookup is
        /// written at all.
        /// </summary>
        [Input("(Optional) Populate THIS Lookup on the JalnoTro Envelope")]
        public InArgument<string> JalnoTroDocumentRelatedEntityFieldName { get; set; }
        
        /// <summary>
        /// Attribute on the primary record holding a lookup; when it is set and populated, that
        /// lookup's target goes into the field named above instead of the primary record itself.
        /// </summary>
        [Input("(Optional) Get the Lookup from THIS Entity Field")]
        public InArgument<string> JalnoTroDocumentContextField { get; set; }
        
        /// <summary>
        /// Copied as given onto asign_envelopetemplateid; nothing here checks that it names an
        /// existing template.
        /// </summary>
        [Input("Envelope Template ID")]
        [Default("JalnoTro Envelope Template ID")]
        [RequiredArgument]
        public InArgument<string> EnvelopeTemplateID { get; set; }
        
        [Input("Envelope Name")]
        [Default("JalnoTro Envelope")]
        [RequiredArgument]
        public InArgument<string> EnvelopeName { get; set; }

        // envelope settings

        [Input("View Behavior")]
        [AttributeTarget("asign_jalnotroenvelopes", "asign_viewbehavior")]
        [RequiredArgument]
        public InArgument<OptionSetValue> ViewBehavior { get; set; }

        /// <summary>
        /// This and the other option set inputs are written to envelope attributes of the same name
        /// without any range check.
        /// </summary>
        [Input("Decline Behavior")]
        [AttributeTarget("asign_jalnotroenvelopes", "asign_declinebehavior")]
        [RequiredArgument]
        public InArgument<OptionSetValue> DeclineBehavior { get; set; }

        [Input("Workflow Type")]
        [AttributeTarget("asign_jalnotroenvelopes", "asign_workflowtype")]
        [RequiredArgument]
        public InArgument<OptionSetValue> WorkflowType { get; set; }

        /// <summary>
        /// Written to the envelope only when non-empty.
        /// </summary>
        [Input("(Optional) Redirect URL")]
        public InArgument<string> RedirectURL { get; set; }

        /// <summary>
        /// Written only when non-empty, and shown as asterisks whenever the envelope's attributes
        /// are traced before create.
        /// </summary>
        [Input("(Optional) Completed Envelope Password")]
        public InArgument<string> CompletedEnvelopePassword { get; set; }

        /// <summary>
        /// Set only after the create call returns an id, so a run that throws leaves it unset.
        /// </summary>
        [Output("The Created JalnoTro Envelope")]
        [ReferenceTarget("asign_jalnotroenvelopes")]
        public OutArgument<EntityReference> JalnoTroEnvelope { get; set; }

        protected override void Execute(CodeActivityContext executionContext)
        {
            //Create the tracing service
            ITracingService tracingService = executionContext.GetExtension<ITracingService>();

            // Every later step traces, so the activity stops before any data access if the host
            // supplies no tracing service.
            if (tracingService == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve tracing service.");
            }

            tracingService.Trace("Entered ExecuteTemplate.Execute(), Activity Instance Id: {0}, Workflow Instance Id: {1}",
                executionContext.ActivityInstanceId,
                executionContext.WorkflowInstanceId);

            //Create the context
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();

            if (context == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve workflow context.");
            }

            tracingService.Trace("ExecuteTemplate.Execute(), Correlation Id: {0}, Initiating User: {1}",
                context.CorrelationId,
                context.InitiatingUserId);

            IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            // The service runs as context.UserId, so the query, the retrieves and the create use
            // that user's privileges, while the login lookup further down reads the record of
            // InitiatingUserId, which can be a different user.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

            try
            {
                // The triggering record's type and id serve both as the default lookup target and
                // as the record read for the context field.
                string relatedEntityType = context.PrimaryEntityName;
                Guid relatedRecordID = context.PrimaryEntityId;

                tracingService.Trace("Operating on {0} with ID {1}", relatedEntityType, relatedRecordID);

                Entity jalnoTroConfigurationEntity = null;
                if (UseUsersConfig.Get(executionContext))
                {
                    tracingService.Trace("Querying context users configuration");
                    QueryExpression configurationsQuery = new QueryExpression();
                    configurationsQuery.EntityName = "asign_jalnotroconfiguration";
                    configurationsQuery.ColumnSet = new ColumnSet(new string[] { "asign_jalnotrositerooturl", "asign_authenticationtype", "asign_jalnotrouserid", "asign_contextid", "asign_useexpirationoverride", "asign_expirationdaysoverride", "asign_storecompleteddocumentasnote", "asign_allowimmediatepresentment" });
                    
                    ConditionExpression overrideForUserCondition = new ConditionExpression();
                    overrideForUserCondition.AttributeName = "asign_overridesettingsforuser";
                    overrideForUserCondition.Operator = ConditionOperator.Equal;
                    overrideForUserCondition.Values.Add(context.UserId);
 
                    FilterExpression configurationsCriteria = new FilterExpression();
                    // OR filter: a row matches if it overrides settings for this user or is marked
                    // as the default for all users.
                    configurationsCriteria.FilterOperator = LogicalOperator.Or;
                    configurationsCriteria.Conditions.Add(overrideForUserCondition);

                    ConditionExpression defaultForAllCondition = new ConditionExpression();
                    defaultForAllCondition.AttributeName = "asign_useasdefaultsettingsforall";
                    defaultForAllCondition.Operator = ConditionOperator.Equal;
                    defaultForAllCondition.Values.Add(true);
                    configurationsCriteria.Conditions.Add(defaultForAllCondition);
 
                    configurationsQuery.Criteria = configurationsCriteria;
                    // Ascending order puts false before true, so when a user-specific record with
                    // the default flag false and a shared record with it true both match, TopCount
                    // 1 returns the user-specific one.
                    configurationsQuery.AddOrder("asign_useasdefaultsettingsforall", OrderType.Ascending);
                    configurationsQuery.TopCount = 1;

                    EntityCollection configurationsQueryResult = service.RetrieveMultiple(configurationsQuery);

                    // With zero rows the entity stays null and the explicit configuration input is
                    // tried next.
                    if (configurationsQueryResult.Entities.Count.Equals(1))
                    {
                        jalnoTroConfigurationEntity = configurationsQueryResult.Entities[0];
                    }
                }

                if (jalnoTroConfigurationEntity == null)
                {
                    EntityReference jalnoTroConfigurationReference = JalnoTroConfiguration.Get<EntityReference>(executionContext);
                    if (jalnoTroConfigurationReference == null)
                    {
                        throw new Exception("No JalnoTro Configuration was specified.  Either the USER'S JalnoTro Configuration or a specific JalnoTro Configuration must be specified for this process to continue.");
                    }
                    tracingService.Trace("Using passed in JalnoTro Configuration");
                    // The same columns as the query are read, so both paths give the code below
                    // the same attributes; a missing record makes Retrieve fault, which the outer
                    // handler traces and rethrows.
                    jalnoTroConfigurationEntity = service.Retrieve(jalnoTroConfigurationReference.LogicalName, jalnoTroConfigurationReference.Id, new ColumnSet(
                        new string[] { "asign_jalnotrositerooturl", "asign_authenticationtype", "asign_jalnotrouserid", "asign_contextid", "asign_useexpirationoverride", "asign_expirationdaysoverride", "asign_storecompleteddocumentasnote", "asign_allowimmediatepresentment"}));
                }
                
                if (jalnoTroConfigurationEntity != null)
                {
                    string jalnoTroSiteRootUrl = jalnoTroConfigurationEntity.GetAttributeValue<string>("asign_jalnotrositerooturl").Trim();
                    string jalnoTroLoginUserID = string.Empty;

                    // FIXED is kept when the configuration has no authentication type value.
                    AuthenticationType authenticationType = AuthenticationType.FIXED;
                    if (jalnoTroConfigurationEntity.Contains("asign_authenticationtype"))
                    {
                        authenticationType = (AuthenticationType)(jalnoTroConfigurationEntity.GetAttributeValue<OptionSetValue>("asign_authenticationtype").Value);
                    }

                    // FIXED uses the login stored on the configuration; other types derive it from
                    // the initiating user's record.
                    if (authenticationType.Equals(AuthenticationType.FIXED))
                    {
                        jalnoTroLoginUserID = jalnoTroConfigurationEntity.GetAttributeValue<string>("asign_jalnotrouserid").Trim();
                    }
                    else
                    {
                        // EMAIL reads internalemailaddress and any other non-FIXED value reads
                        // windowsliveid; if the user lacks that attribute, the login stays an
                        // empty string and the envelope is still created.
                        string authenticationProperty = authenticationType.Equals(AuthenticationType.EMAIL) ? "internalemailaddress" : "windowsliveid";
                        Entity user = service.Retrieve("systemuser", context.InitiatingUserId, new ColumnSet(new string[] { authenticationProperty }));
                        if (user != null && user.Contains(authenticationProperty))
                        {
                            jalnoTroLoginUserID = user.GetAttributeValue<string>(authenticationProperty);
                        }
                    }

                    string jalnoTroContextID = jalnoTroConfigurationEntity.GetAttributeValue<string>("asign_contextid").Trim();
                    // GetAttributeValue yields false or 0 for absent attributes, so a
                    // configuration without the override flag writes no expiration days.
                    bool useExpirationOverride = jalnoTroConfigurationEntity.GetAttributeValue<bool>("asign_useexpirationoverride");
                    int daysOverride = jalnoTroConfigurationEntity.GetAttributeValue<int>("asign_expirationdaysoverride");
                    bool allowImmediatePresentment = jalnoTroConfigurationEntity.GetAttributeValue<bool>("asign_allowimmediatepresentment");
                    
                    string jalnoTroDocumentRelatedEntityFieldName = JalnoTroDocumentRelatedEntityFieldName.Get<string>(executionContext);
                    string jalnoTroDocumentContextField = JalnoTroDocumentContextField.Get<string>(executionContext);
                    string envelopeTemplateID = EnvelopeTemplateID.Get<string>(executionContext);
                    string envelopeName = EnvelopeName.Get<string>(executionContext);
                    string completedEnvelopePassword = CompletedEnvelopePassword.Get<string>(executionContext);
                    string redirectURL = RedirectURL.Get<string>(executionContext);

                    OptionSetValue viewBehavior = ViewBehavior.Get<OptionSetValue>(executionContext);
                    OptionSetValue declineBehavior = DeclineBehavior.Get<OptionSetValue>(executionContext);

                    OptionSetValue workflowType = WorkflowType.Get<OptionSetValue>(executionContext);

                    EntityReference documentRelatedEntityReference = null;
                    Entity relatedEntity = null;

                    // The primary record is read only when a context field is named, and only that
                    // one column is requested.
                    if (jalnoTroDocumentContextField != null && jalnoTroDocumentContextField.Length > 0)
                    {
                        relatedEntity = service.Retrieve(relatedEntityType, relatedRecordID, new ColumnSet(new string[] { jalnoTroDocumentContextField }));
                        if (jalnoTroDocumentContextField != null && jalnoTroDocumentContextField.Length > 0 && relatedEntity.Contains(jalnoTroDocumentContextField))
                        {
                            // Contains is false when the field is empty on the record, so the
                            // reference stays null and the primary record itself is linked below.
                            documentRelatedEntityReference = relatedEntity.GetAttributeValue<EntityReference>(jalnoTroDocumentContextField);
                        }
                    }

                    // new jalnotro envelope
                    Entity jalnoTroEnvelope = new Entity("asign_jalnotroenvelopes");

                    jalnoTroEnvelope.Attributes.Add("asign_envelopeid", "0");
                    jalnoTroEnvelope.Attributes.Add("asign_envelopetemplateid", envelopeTemplateID);
                    jalnoTroEnvelope.Attributes.Add("asign_jalnotrositerooturl", jalnoTroSiteRootUrl);
                    
                    jalnoTroEnvelope.Attributes.Add("asign_jalnotrouserid", jalnoTroLoginUserID);
                    jalnoTroEnvelope.Attributes.Add("asign_contextid", jalnoTroContextID);
                    jalnoTroEnvelope.Attributes.Add("asign_envelopename", envelopeName);

                    jalnoTroEnvelope.Attributes.Add("asign_viewbehavior", viewBehavior);
                    jalnoTroEnvelope.Attributes.Add("asign_declinebehavior", declineBehavior);
                    jalnoTroEnvelope.Attributes.Add("asign_workflowtype", workflowType);
                    jalnoTroEnvelope.Attributes.Add("asign_allowimmediatepresentment", allowImmediatePresentment);

                    // asign_expirationdays is set only when the override flag is on, even if a day
                    // count is stored.
                    if (useExpirationOverride)
                    {
                        jalnoTroEnvelope.Attributes.Add("asign_expirationdays", daysOverride);
                    }
                    if (completedEnvelopePassword != null && completedEnvelopePassword.Length > 0)
                    {
                        jalnoTroEnvelope.Attributes.Add("asign_completedenvelopepassword", completedEnvelopePassword);
                    }
                    if (redirectURL != null && redirectURL.Length > 0)
                    {
                        jalnoTroEnvelope.Attributes.Add("asign_redirecturl", redirectURL);
                    }

                    EntityReference relatedEntityReference = null;

                    if (jalnoTroDocumentRelatedEntityFieldName != null && jalnoTroDocumentRelatedEntityFieldName.Length > 0)
                    {
                        // Example: with a related field name given and a context field holding a
                        // lookup to another record, that record is linked; with no context field,
                        // or an empty one, the primary record is linked instead.
                        if (documentRelatedEntityReference == null)
                        {
                            tracingService.Trace("creating EntityReference of type {0} and ID {1}", relatedEntityType, relatedRecordID);
                            relatedEntityReference = new EntityReference(relatedEntityType, relatedRecordID);

                            jalnoTroEnvelope.Attributes.Add(jalnoTroDocumentRelatedEntityFieldName, relatedEntityReference);

                        }
                        else
                        {

                            tracingService.Trace("creating EntityReference of type {0} and ID {1}", documentRelatedEntityReference.LogicalName, documentRelatedEntityReference.Id);
                            jalnoTroEnvelope.Attributes.Add(jalnoTroDocumentRelatedEntityFieldName, documentRelatedEntityReference);
                        }
                    }

                    try
                    {
                        tracingService.Trace("Creating JalnoTro Envelope");
                        // Every attribute is traced before create, so a failed create leaves a
                        // record of exactly what was sent.
                        foreach (string key in jalnoTroEnvelope.Attributes.Keys)
                        {
                            object value = key.Equals("asign_completedenvelopepassword") ? "********" : jalnoTroEnvelope.Attributes[key];
                            tracingService.Trace("key: [{0}], value [{1}]", key, value);
                        }

                        Guid envelopeRecordId = service.Create(jalnoTroEnvelope);
                        tracingService.Trace("JalnoTro Envelope created: {0}", envelopeRecordId);

                        // The reference uses the envelope's logical name and the id returned by
                        // Create.
                        JalnoTroEnvelope.Set(executionContext, new EntityReference(jalnoTroEnvelope.LogicalName, envelopeRecordId));
                    }
                    catch (Exception ex)
                    {
                        // Any create failure, service faults included, is wrapped in a plain
                        // Exception, so the outer FaultException handler only sees faults from the
                        // query and the earlier retrieves.
                        tracingService.Trace(ex.Message);
                        throw new Exception("Creation of the JalnoTro Envelope record failed.", ex);
                    }
                }
                else
                {
                    throw new Exception("No valid JalnoTro Configuration exists to execute the process");
                }
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                // Only service faults are traced here and rethrown unchanged; other exceptions
                // pass through without this trace.
                tracingService.Trace("Exception: {0}", e.ToString());

                throw;
            }

            // Reached only after an envelope was created, since every other path through the try
            // block throws.
            tracingService.Trace("Exiting CreateEnvelope.Execute(), Correlation Id: {0}", context.CorrelationId);

        }
    }
}
