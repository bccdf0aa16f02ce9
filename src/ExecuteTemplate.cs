/*
 * Workflow step that builds a signing-document record from a template map. It picks a
 * configuration record, reads a JSON parameter map, and pulls each parameter's value from the
 * workflow's primary record or from records joined to it. It then formats those values and creates
 * one asign_jalnotrodocuments record that carries them as an XML parameter string. Execute drives
 * the whole flow; each map entry becomes a JalnoTroParameter whose resolvedvalue starts at its
 * default and is overwritten by ParseSimpleReturnValue or ParseByType, which pick an ApplyValue
 * overload by runtime type and apply the entry's # format options. Dates are shifted into the
 * calling user's time zone, which is read once before any parameter is parsed. If any required
 * parameter is left empty, the step throws one exception listing all of them and creates no
 * record.
 */
using System;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

using System.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Security;
using System.ServiceModel;
using System.Collections.Generic;

using Microsoft.Crm.Sdk.Messages;

namespace FenriRix
{
    /// <summary>
    /// Runs as a custom workflow activity. The Input and Output properties below are its designer
    /// arguments, and JalnoTroDocument is set only after the record has been created.
    /// </summary>
    public sealed class ExecuteTemplate : CodeActivity
    {
        /// <summary>
        /// Holds one entry of the parameter map plus its resolved text. Execute creates one per
        /// entry and fills rootquerycontext and field from the tagmap. It then calls a Parse method
        /// once for each matching attribute it finds, and resolvedvalue is what ends up in the
        /// template parameters.
        /// </summary>
        private class JalnoTroParameter
        {
            public string paramname;
            /// <summary>
            /// Raw tagmap text, including any # format suffixes. It is stored only; all lookups use
            /// rootquerycontext and field.
            /// </summary>
            public string tagmap;
            public bool required;
            public string defaultvalue;
            /// <summary>
            /// The path part of the tagmap before its last dot, for example account for
            /// account.revenue. It equals the primary entity name for direct fields; otherwise it
            /// is a relationship path handed to JalnoTroUtilities.parseEntityRelationships.
            /// </summary>
            public string rootquerycontext;
            /// <summary>
            /// Attribute name after the tagmap's last dot. It is matched against retrieved columns
            /// and against the part after _linked. in aliased results.
            /// </summary>
            public string field;
            /// <summary>
            /// Starts as the default value, so an entry whose attribute is absent or never matched
            /// still emits its default. The ApplyValue overloads overwrite it.
            /// </summary>
            public string resolvedvalue;
            /// <summary>
            /// Format options taken from the tagmap pieces after each #, applied in list order, so
            /// a later option overwrites an earlier one's result. Null when the tagmap had no #.
            /// </summary>
            public string[] formats;
            public ITracingService tracingService;

            /// <summary>
            /// Only copies its arguments. resolvedvalue is seeded with DefaultValue so the default
            /// stands until a value is applied.
            /// </summary>
            public JalnoTroParameter(string ParamName, string Tagmap, bool Required, string DefaultValue, 
                string rootQueryContext, string Field, string[] Formats, ref ITracingService tracingService) {
                this.tracingService = tracingService;
                paramname = ParamName;
                tagmap = Tagmap;
                required = Required;
                defaultvalue = DefaultValue;
                rootquerycontext = rootQueryContext;
                field = Field;
                formats = Formats;
                resolvedvalue = DefaultValue;
            }

            /// <summary>
            /// Reads field from the primary record and dispatches on the runtime type of the stored
            /// value. Strings pass their raw text. Dates, option sets, booleans, money, decimals
            /// and integers pass the raw value together with the platform's formatted text. Any
            /// other type, such as a lookup, falls back to the formatted text alone. The caller
            /// checks Contains(field) first, because entity[field] is read before any type test.
            /// </summary>
            public void ParseSimpleReturnValue(Entity entity, IOrganizationService service, int? timezone) {
                if (entity[field].GetType().Equals(typeof(string)))
                {
                    ApplyValue(entity.GetAttributeValue<string>(field));
                    return;
                }
                if (entity[field].GetType().Equals(typeof(DateTime)))
                {
                    ApplyValue(entity.GetAttributeValue<DateTime>(field), entity.FormattedValues[field], service, timezone);
                    return;
                }
                // An option set passes its numeric value and its label, so formatoptionvalue and
                // formatoptiontext can choose between them.
                if (entity[field].GetType().Equals(typeof(OptionSetValue)))
                {
                    ApplyValue(entity.GetAttributeValue<OptionSetValue>(field).Value, entity.FormattedValues[field]);
                    return;
                }
                if (entity[field].GetType().Equals(typeof(bool)))
                {
                    // A boolean becomes 0 or 1 so it can share the option-set overload.
                    // formatoptionvalue then yields 1 for true, while the result otherwise stays
                    // the formatted label.
                    ApplyValue(Convert.ToInt32(entity.GetAttributeValue<bool>(field)), entity.FormattedValues[field]);
                    return;
                }
                if (entity[field].GetType().Equals(typeof(Money))) {
                    ApplyValue(entity.GetAttributeValue<Money>(field), entity.FormattedValues[field]);
                    return;
                }
                if (entity[field].GetType().Equals(typeof(decimal))) {
                    ApplyValue(entity.GetAttributeValue<decimal>(field), entity.FormattedValues[field]);
                    return;
                }
                if (entity[field].GetType().Equals(typeof(int)))
                {
                    ApplyValue(entity.GetAttributeValue<int>(field), entity.FormattedValues[field]);
                    return;
                }
                // Unlisted types, for example EntityReference, use only the formatted text, so the
                // output is whatever display text the platform returned.
                ApplyValue(entity.FormattedValues[field]);
            }

            /// <summary>
            /// Same dispatch as ParseSimpleReturnValue, but for values read through a linked-entity
            /// alias. rawvalue is the unwrapped AliasedValue, and formatvalue is the alias's
            /// formatted text, which the caller passes as null when the result carries none.
            /// </summary>
            public void ParseByType(Object rawvalue, string formatvalue, IOrganizationService service, int? timezone)
            {
                if (rawvalue.GetType().Equals(typeof(string)))
                {
                    ApplyValue(rawvalue.ToString());
                    return;
                }
                if (rawvalue.GetType().Equals(typeof(DateTime)))
                {
                    ApplyValue((DateTime)rawvalue, formatvalue, service, timezone);
                    return;
                }
                if (rawvalue.GetType().Equals(typeof(OptionSetValue)))
                {
                    ApplyValue(((OptionSetValue)rawvalue).Value, formatvalue);
                    return;
                }
                if (rawvalue.GetType().Equals(typeof(bool)))
                {
                    ApplyValue(Convert.ToInt32((bool)rawvalue), formatvalue);
                    return;
                }
                if (rawvalue.GetType().Equals(typeof(Money)))
                {
                    ApplyValue((Money)rawvalue, formatvalue);
                    return;
                }
                if (rawvalue.GetType().Equals(typeof(decimal))) {
                    ApplyValue((decimal)rawvalue, formatvalue);
                    return;
                }
                if (rawvalue.GetType().Equals(typeof(int)))
                {
                    ApplyValue((int)rawvalue, formatvalue);
                    return;
                }
                // Unlisted types fall back to the formatted text passed in.
                ApplyValue(formatvalue);
            }

            /// <summary>
            /// Handles text values. An empty string changes nothing, so the default survives;
            /// otherwise the text replaces resolvedvalue and each flatten:{X} option swaps line
            /// breaks for X.
            /// </summary>
            public void ApplyValue(string value)
            {
                if (value.Length > 0)
                {
                    resolvedvalue = value;
                    try
                    {
                        if (formats != null)
                        {
                            foreach (string format in formats)
                            {
                                if (format.StartsWith("flatten"))
                                {
                                    // The group is greedy, so everything between flatten:{ and the
                                    // last } is the replacement; flatten:{, } gives a comma and a
                                    // space.
                                    string flattenRegEx = @"flatten:\{(.*)\}";
                                    foreach (Match match in Regex.Matches(format, flattenRegEx))
                                    {
                                        if (match.Groups.Count.Equals(2))
                                        {
                                            string replaceWith = match.Groups[1].Captures[0].Value;
                                            // Environment.NewLine is replaced before a bare \n.
                                            // Where NewLine is \r\n, a two-character break becomes
                                            // one separator: with flatten:{; } the text a\r\nb\nc
                                            // becomes a; b; c.
                                            resolvedvalue = resolvedvalue.Replace(Environment.NewLine, replaceWith);
                                            resolvedvalue = resolvedvalue.Replace("\n", replaceWith);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e) {
                        // Any failure is only traced, and resolvedvalue keeps the text reached
                        // before the failure.
                        tracingService.Trace("ApplyValue for type string error on {0}:{1}", value, e.Message);
                    }
                }
            }

            /// <summary>
            /// Handles dates. resolvedvalue starts as the platform's formatted text, and formatdate
            /// options replace it with text built from the value converted to the user's time zone.
            /// The conversion runs before the try block, so a failing time-zone request leaves this
            /// method instead of being traced here.
            /// </summary>
            public void ApplyValue(DateTime value, string formattedvalue, IOrganizationService service, int? timezone)
            {
                resolvedvalue = formattedvalue;

                DateTime localtime = RetrieveLocalTimeFromUTCTime(service, value, timezone);

                try
                {
                    if (formats != null)
                    {
                        foreach (string format in formats)
                        {
                            if (format.StartsWith("formatdate"))
                            {
                                string formatDateRegEx = @"formatdate:\{(.*)\}";
                                // Only the first formatdate option's group text is used as the
                                // selector; the options are tried in list order and the last one
                                // that succeeds wins.
                                foreach (Match match in Regex.Matches(format, formatDateRegEx))
                                {
                                    if (match.Groups.Count.Equals(2))
                                    {
                                        switch (match.Groups[1].Captures[0].Value)
                                        {
                                            // locale applies the current culture's long date and
                                            // long time patterns to the converted local time.
                                            case "locale":
                                                try {
                                                    resolvedvalue = string.Format("{0} {1}", localtime.ToLongDateString(), localtime.ToLongTimeString());
                                                }
                                                catch (Exception) { }
                                                break;
                                            // utc uses the unconverted value as passed in, with
                                            // the default DateTime.ToString pattern.
                                            case "utc":
                                                try {
                                                    resolvedvalue = value.ToString();
                                                }
                                                catch (Exception) { }
                                                break;
                                            // Any other text is a custom .NET date pattern applied
                                            // to the local time after every lowercase m has been
                                            // changed to M, so dd/mm/yyyy is applied as
                                            // dd/MM/yyyy. A pattern that throws is swallowed, and
                                            // the previous resolvedvalue stays.
                                            default:
                                                try
                                                {
                                                    resolvedvalue = localtime.ToString(match.Groups[1].Captures[0].Value.Replace('m', 'M'));
                                                    tracingService.Trace(resolvedvalue);
                                                }
                                                catch (Exception) { }
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    tracingService.Trace("ApplyValue for type DateTime error on {0}:{1}", value, e.Message);
                }
            }

            /// <summary>
            /// Shared by option sets, booleans (0/1) and whole numbers: value is the raw number and
            /// text is the formatted label. resolvedvalue starts as the label. formatoptiontext
            /// restores the label, formatoptionvalue uses the number, and formatnumber:{F} applies
            /// F to the number, so formatnumber:{D4} turns 7 into 0007. Options run in order and
            /// the last one wins. An exception ends the loop and keeps the value reached so far.
            /// </summary>
            public void ApplyValue(int value, string text)
            {
                resolvedvalue = text;
                try
                {
                    if (formats != null)
                    {
                        foreach (string format in formats)
                        {
                            if (format.Equals("formatoptiontext"))
                            {
                                resolvedvalue = text;
                                continue;
                            }
                            // The number is printed with the current culture's default integer
                            // format; for a boolean this is 0 or 1.
                            if (format.Equals("formatoptionvalue"))
                            {
                                resolvedvalue = value.ToString();
                                continue;
                            }
                            if (format.StartsWith("formatnumber"))
                            {
                                string formatNumberRegEx = @"formatnumber:\{(.*)\}";
                                foreach (Match match in Regex.Matches(format, formatNumberRegEx))
                                {
                                    if (match.Groups.Count.Equals(2))
                                    {
                                        resolvedvalue = value.ToString(match.Groups[1].Captures[0].Value);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e) {
                    tracingService.Trace("ApplyValue for type int error on {0}:{1}", text, e.Message);
                }
            }

            /// <summary>
            /// Money: resolvedvalue starts as the formatted currency text. formatnumber:{F} applies
            /// F to the underlying decimal, so N2 on 1234.5 gives 1,234.50 in an English culture;
            /// N2 adds no currency symbol. Other options are ignored.
            /// </summary>
            public void ApplyValue(Money value, string text)
            {
                resolvedvalue = text;
                try
                {
                    if (formats != null)
                    {
                        foreach (string format in formats)
                        {
                            if (format.StartsWith("formatnumber"))
                            {
                                string formatNumberRegEx = @"formatnumber:\{(.*)\}";
                                foreach (Match match in Regex.Matches(format, formatNumberRegEx))
                                {
                                    if (match.Groups.Count.Equals(2))
                                    {
                                        // An unknown format string makes decimal.ToString throw;
                                        // the catch below keeps the formatted text.
                                        resolvedvalue = value.Value.ToString(match.Groups[1].Captures[0].Value);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e) {
                    tracingService.Trace("ApplyValue for type Money error on {0}:{1}", text, e.Message);
                }
            }

            /// <summary>
            /// Same as the Money overload but for plain decimal attributes. formatoptiontext and
            /// formatoptionvalue are not recognised here.
            /// </summary>
            public void ApplyValue(decimal value, string text) {
                resolvedvalue = text;
                try
                {
                    if (formats != null)
                    {
                        foreach (string format in formats)
                        {
                            if (format.StartsWith("formatnumber"))
                            {
                                string formatNumberRegEx = @"formatnumber:\{(.*)\}";
                                foreach (Match match in Regex.Matches(format, formatNumberRegEx))
                                {
                                    if (match.Groups.Count.Equals(2))
                                    {
                                        resolvedvalue = value.ToString(match.Groups[1].Captures[0].Value);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    tracingService.Trace("ApplyValue for type Money error on {0}:{1}", text, e.Message);
                }
            }

            /// <summary>
            /// Converts a date to the given time-zone code through the organization service. With
            /// no code the value is returned unchanged.
            /// </summary>
            private DateTime RetrieveLocalTimeFromUTCTime(IOrganizationService service, DateTime utcTime, int? timeZoneCode)
            {
                if (!timeZoneCode.HasValue)
                    return utcTime;
                
                // ToUniversalTime leaves a Utc-kind value as it is, but shifts an Unspecified or
                // Local value by the server's offset before the request.
                LocalTimeFromUtcTimeRequest timeZoneRequest = new LocalTimeFromUtcTimeRequest
                {
                    TimeZoneCode = timeZoneCode.Value,
                    UtcTime = utcTime.ToUniversalTime()
                };

                LocalTimeFromUtcTimeResponse timeZoneResponse = (LocalTimeFromUtcTimeResponse)service.Execute(timeZoneRequest);
                return timeZoneResponse.LocalTime;
            }
        }

        #region Input/Output parameters        
        /********** INPUT PARAMETERS **********/

        [Input("JalnoTro Template Map")]
        [ReferenceTarget("asign_jalnotrotemplatemap")]
        [RequiredArgument]
        public InArgument<EntityReference> JalnoTroTemplateMapReference { get; set; }

        /// <summary>
        /// When true, the step first looks for a configuration tied to the running user or one
        /// marked as the default for all users. The explicit configuration and the template map's
        /// configuration are used only if that finds nothing.
        /// </summary>
        [Input("Load USER'S JalnoTro Configuration")]
        [Default("true")]
        [RequiredArgument]
        public InArgument<bool> UseUsersConfig { get; set; }

        /// <summary>
        /// Used when the user lookup is off or finds nothing. If it is left blank, the template
        /// map's own configuration is used.
        /// </summary>
        [Input("Load THIS JalnoTro Configuration")]
        [ReferenceTarget("asign_jalnotroconfiguration")]
        public InArgument<EntityReference> JalnoTroConfiguration { get; set; }

        /// <summary>
        /// Attribute on the created document record that receives a lookup, either to the record
        /// found through JalnoTroDocumentContextField or to the workflow's primary record.
        /// </summary>
        [Input("(Optional) Populate THIS Lookup on the JalnoTro Document")]
        public InArgument<string> JalnoTroDocumentRelatedEntityFieldName { get; set; }

        /// <summary>
        /// Lookup attribute on the primary record whose value is used for that lookup instead of
        /// the primary record itself. It is added to the columns of the primary retrieve.
        /// </summary>
        [Input("(Optional) Get the Lookup from THIS Entity Field")]
        public InArgument<string> JalnoTroDocumentContextField { get; set; }

        [Input("Update Entity from Signer Entered Data")]
        [Default("false")]
        [RequiredArgument]
        public InArgument<bool> AllowUpdate { get; set; }

        [Input("Allow External Signing Device")]
        [Default("false")]
        [RequiredArgument]
        public InArgument<bool> AllowSigningDevice { get; set; }

        [Input("Document Name")]
        [Default("JalnoTro Document")]
        [RequiredArgument]
        public InArgument<string> DocumentName { get; set; }

        [Input("(Optional) Completed Document Password")]
        public InArgument<string> CompletedPassword { get; set; }

        [Input("(Optional) Order ID")]
        public InArgument<string> OrderID { get; set; }

        /// <summary>
        /// Applied only when the configuration's expiration override flag is set. A value of zero
        /// or less falls back to the configuration's day count.
        /// </summary>
        [Input("(Optional) Days Until Expiration")]
        public InArgument<int> ExpirationDays { get; set; }

        /// <summary>
        /// The note's ID is stored as text on the document together with the dynamic-block and
        /// delete flags below. Those two flags are written only when a note is given.
        /// </summary>
        [Input("(Optional) Document (from Note attachment)")]
        [ReferenceTarget("annotation")]
        public InArgument<EntityReference> AnnotationReference { get; set; }

        [Input("(Optional) Document Attachment Contains Dynamic JotBlocks")]
        [Default("false")]
        public InArgument<bool> ContainsDynamicJotBlocks { get; set; }

        [Input("(Optional) Delete Note After Submit")]
        [Default("false")]
        public InArgument<bool> DeleteNoteAfterSubmit { get; set; }

        /// <summary>
        /// A site and library given here are written as they are; the detection option below fills
        /// only whichever one is blank.
        /// </summary>
        [Input("(Optional) SharePoint Site")]
        public InArgument<string> SharepointSite { get; set; }

        [Input("(Optional) SharePoint Storage Library")]
        public InArgument<string> SharepointStorageLibrary { get; set; }

        [Input("(Optional) Detect Workflow Entity SharePoint Storage Location")]
        [Default("false")]
        public InArgument<bool> DetectWorkflowEntityStorageLocation { get; set; }

        [Input("(Optional) JalnoTro Envelope")]
        [ReferenceTarget("asign_jalnotroenvelopes")]
        public InArgument<EntityReference> JalnoTroEnvelopeReference { get; set; }

        /********** OUTPUT PARAMETERS **********/

        [Output("The Created JalnoTro Document")]
        [ReferenceTarget("asign_jalnotrodocuments")]
        public OutArgument<EntityReference> JalnoTroDocument { get; set; }

        #endregion

        /// <summary>
        /// Runs the whole step in order: services, time zone, template map, configuration,
        /// parameter map, data retrieval, required checks, then record creation.
        /// Organization-service faults raised outside the create call are traced and rethrown
        /// unchanged. The other failure paths throw a plain Exception whose message states what was
        /// missing.
        /// </summary>
        protected override void Execute(CodeActivityContext executionContext)
        {
            // Obtain the tracing service
            ITracingService tracingService = executionContext.GetExtension<ITracingService>();

            // Tracing is required before anything else, so its absence ends the step at once.
            if (tracingService == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve tracing service.");
            }

            tracingService.Trace("Entered ExecuteTemplate.Execute(), Activity Instance Id: {0}, Workflow Instance Id: {1}",
                executionContext.ActivityInstanceId,
                executionContext.WorkflowInstanceId);

            // Obtain the execution context service from the service provider.
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();

            // Verify context
            if (context == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve workflow context.");
            }

            tracingService.Trace("ExecuteTemplate.Execute(), Correlation Id: {0}, Initiating User: {1}",
                context.CorrelationId,
                context.InitiatingUserId);

            IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            // Calls run as context.UserId, the user the workflow executes as. InitiatingUserId is
            // used only for the EMAIL and O365 login lookup further down.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

            try
            {
                string primaryEntityName = context.PrimaryEntityName;
                Guid primaryEntityId = context.PrimaryEntityId;
                tracingService.Trace("Operating on {0} with ID {1}", primaryEntityName, primaryEntityId);

                // identify the timezone settings of the executing user
                int? timeZoneCode = RetrieveCurrentUsersTimeZoneSettings(service);

                EntityReference jalnotrotemplatemapReference = this.JalnoTroTemplateMapReference.Get<EntityReference>(executionContext);
                // Only the parameter map JSON, the template ID and the fallback configuration
                // lookup are read from the map.
                Entity jalnotrotemplatemap = service.Retrieve(jalnotrotemplatemapReference.LogicalName, jalnotrotemplatemapReference.Id, 
                    new ColumnSet("asign_parametermap", "asign_jalnotroconfigurationid", "asign_jalnotrotemplateid"));

                string paramMap = jalnotrotemplatemap.GetAttributeValue<string>("asign_parametermap");
                // Trim requires asign_jalnotrotemplateid to be set on the template map.
                string templateId = jalnotrotemplatemap.GetAttributeValue<string>("asign_jalnotrotemplateid").Trim();
                tracingService.Trace("Retrieved asign_parametermap value is {0}", paramMap);

                // Default config will be the one linked from the asign_jalnotrotemplatemap, 
                // when configured the config will be from the current context user
                Entity jalnotroconfiguration = null;
                if (UseUsersConfig.Get(executionContext)) {
                    tracingService.Trace("Querying context users configuration");
                    QueryExpression relatedConfigQry = new QueryExpression();
                    relatedConfigQry.EntityName = "asign_jalnotroconfiguration";
                    // The same eight configuration columns are requested here and in the fallback
                    // retrieve below, so both paths yield a record with the same shape.
                    relatedConfigQry.ColumnSet = new ColumnSet("asign_jalnotrositerooturl", "asign_authenticationtype", "asign_jalnotrouserid", "asign_contextid",
                        "asign_useexpirationoverride", "asign_expirationdaysoverride", "asign_storecompleteddocumentasnote", "asign_allowimmediatepresentment");
                    ConditionExpression defaultUserCond = new ConditionExpression();
                    defaultUserCond.AttributeName = "asign_overridesettingsforuser";
                    defaultUserCond.Operator = ConditionOperator.Equal;
                    defaultUserCond.Values.Add(context.UserId);
                    FilterExpression relatedFilter = new FilterExpression();
                    // OR filter: a configuration assigned to this user, or one flagged as the
                    // default for all users.
                    relatedFilter.FilterOperator = LogicalOperator.Or;
                    relatedFilter.Conditions.Add(defaultUserCond);
                    ConditionExpression usersDefaultCond = new ConditionExpression();
                    usersDefaultCond.AttributeName = "asign_useasdefaultsettingsforall";
                    usersDefaultCond.Operator = ConditionOperator.Equal;
                    usersDefaultCond.Values.Add(true);
                    relatedFilter.Conditions.Add(usersDefaultCond);
                    relatedConfigQry.Criteria = relatedFilter;
                    // Ascending order on the all-users flag puts a record with the flag false, one
                    // matched only through asign_overridesettingsforuser, before the shared
                    // default, and TopCount 1 keeps just that one. A user-specific configuration
                    // therefore takes precedence over the default for everyone.
                    relatedConfigQry.AddOrder("asign_useasdefaultsettingsforall", OrderType.Ascending);
                    relatedConfigQry.TopCount = 1;

                    EntityCollection relatedEntities = service.RetrieveMultiple(relatedConfigQry);
                    if (relatedEntities.Entities.Count.Equals(1)) {
                        jalnotroconfiguration = relatedEntities.Entities[0];
                    }
                }

                // if the API process does not require uses config...
                // if the users config query does not return a result...
                if (jalnotroconfiguration == null) {
                    // before defaulting to template map
                    EntityReference jalnotroconfigurationReference = this.JalnoTroConfiguration.Get<EntityReference>(executionContext);
                    // Precedence when no user configuration was found: first the step's
                    // JalnoTroConfiguration argument, then the template map's
                    // asign_jalnotroconfigurationid. If both are empty, the step ends with the
                    // no-configuration exception.
                    if (jalnotroconfigurationReference == null) {
                        tracingService.Trace("Defaulting to JalnoTro Configuration of the JalnoTro Template Map");
                        jalnotroconfigurationReference = jalnotrotemplatemap.GetAttributeValue<EntityReference>("asign_jalnotroconfigurationid");
                    } else {
                        tracingService.Trace("Using passed in JalnoTro Configuration");
                    }

                    if (jalnotroconfigurationReference != null) {
                        jalnotroconfiguration = service.Retrieve(jalnotroconfigurationReference.LogicalName, jalnotroconfigurationReference.Id,
                            new ColumnSet("asign_jalnotrositerooturl", "asign_authenticationtype", "asign_jalnotrouserid", "asign_contextid",
                            "asign_useexpirationoverride", "asign_expirationdaysoverride", "asign_storecompleteddocumentasnote", "asign_allowimmediatepresentment"));
                    }
                }

                // if we have a config by now...
                if (jalnotroconfiguration != null) {
                    // ... compile the JalnoTro Document record
                    string rootUrl = jalnotroconfiguration.GetAttributeValue<string>("asign_jalnotrositerooturl").Trim();
                    string connectionUser = string.Empty;
                    // FIXED is used when the configuration has no authentication type. FIXED, and
                    // any type other than EMAIL or O365, takes the login from
                    // asign_jalnotrouserid.
                    AuthenticationType authType = AuthenticationType.FIXED;
                    if (jalnotroconfiguration.Contains("asign_authenticationtype")) {
                        tracingService.Trace("loading asign_authenticationtype");
                        authType = (AuthenticationType)jalnotroconfiguration.GetAttributeValue<OptionSetValue>("asign_authenticationtype").Value;
                        tracingService.Trace("authType is {0}", authType);
                    }
                    if (authType.Equals(AuthenticationType.EMAIL) || authType.Equals(AuthenticationType.O365)) {
                        // EMAIL reads the initiating user's internalemailaddress and O365 reads
                        // their windowsliveid. If that attribute is empty, connectionUser stays an
                        // empty string and is still written to the document.
                        string xattrkey = authType.Equals(AuthenticationType.EMAIL) ? "internalemailaddress" : "windowsliveid";
                        Entity sysUserAtrEntity = service.Retrieve("systemuser", context.InitiatingUserId,
                            new ColumnSet(xattrkey));
                        if (sysUserAtrEntity != null && sysUserAtrEntity.Contains(xattrkey)) {
                            connectionUser = sysUserAtrEntity.GetAttributeValue<string>(xattrkey);
                        }
                    } else {
                        connectionUser = jalnotroconfiguration.GetAttributeValue<string>("asign_jalnotrouserid").Trim();
                    }
                    // These Trim calls require the site root URL and the context ID to be set on
                    // the configuration; the flags and day count read as false or 0 when unset.
                    string contextID = jalnotroconfiguration.GetAttributeValue<string>("asign_contextid").Trim();
                    bool customExpireDays = jalnotroconfiguration.GetAttributeValue<bool>("asign_useexpirationoverride");
                    int defaultExpireDays = jalnotroconfiguration.GetAttributeValue<int>("asign_expirationdaysoverride");
                    bool storeCompletedDocumentsAsNotes = jalnotroconfiguration.GetAttributeValue<bool>("asign_storecompleteddocumentasnote");
                    bool allowimmediatepresentment = jalnotroconfiguration.GetAttributeValue<bool>("asign_allowimmediatepresentment");

                    //Flags set based on Step Settings
                    bool allowupdate = AllowUpdate.Get(executionContext);
                    bool allowsigningdevice = AllowSigningDevice.Get(executionContext);

                    //Document settings
                    String documentname = DocumentName.Get<string>(executionContext);
                    String completedPassword = CompletedPassword.Get<string>(executionContext);
                    String orderID = OrderID.Get<string>(executionContext);
                    // An unset ExpirationDays argument reads as 0, which later selects the
                    // configuration's default day count.
                    Int32 expirations = ExpirationDays.Get<Int32>(executionContext);

                    // Document relationship field instructions.
                    string lookupToSet = JalnoTroDocumentRelatedEntityFieldName.Get<string>(executionContext);
                    string defaultToContextField = JalnoTroDocumentContextField.Get<string>(executionContext);
                    // Stays null unless the context field is set and holds a lookup on the primary
                    // record. When it does, it replaces the primary record as the related lookup.
                    EntityReference defaultLookup = null;

                    EntityReference attachmentReference = this.AnnotationReference.Get<EntityReference>(executionContext);
                    // Guid.Empty marks that no note was passed, and the note attributes are then
                    // left off the record.
                    Guid attachmentReferenceID = Guid.Empty;
                    if (attachmentReference != null)
                    {
                        attachmentReferenceID = attachmentReference.Id;
                    }

                    bool containsDynamicJotBlocks = this.ContainsDynamicJotBlocks.Get(executionContext);
                    bool deleteNoteAfterSubmit = this.DeleteNoteAfterSubmit.Get(executionContext);

                    string sharepointsite = this.SharepointSite.Get<string>(executionContext);
                    string sharepointlibrary = this.SharepointStorageLibrary.Get<string>(executionContext);
                    bool detectSPLocation = this.DetectWorkflowEntityStorageLocation.Get(executionContext);
                    // These flags track whether site and library are already filled, so detection
                    // supplies only the missing one.
                    bool hasSPsite = false, hasSPlibrary = false;


                    EntityReference envelopeReference = this.JalnoTroEnvelopeReference.Get<EntityReference>(executionContext);

                    tracingService.Trace("Will communicate to JalnoTro service as user {0} to rootUrl {1}", connectionUser, rootUrl);

                    // read the jason parameter map into a nav list
                    XmlReader sreader =
                        System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(
                        Encoding.UTF8.GetBytes(paramMap),
                        new System.Xml.XmlDictionaryReaderQuotas());
                    XmlDocument doc = new XmlDocument();
                    doc.Load(sreader);

                    char[] delimiter = new char[1] { '#' };
                    XmlNodeList xParamNodeList = doc.SelectNodes("//params/*");
                    List<JalnoTroParameter> paramList = new List<JalnoTroParameter>();
                    List<string> evalRootQueryParam = new List<string>();
                    foreach (XmlNode xParamNode in xParamNodeList) {
                        // parse out tag values
                        string retrieveField = string.Empty;
                        string rootQuery = string.Empty;
                        string[] formats = null;

                        string xParamTagMap = xParamNode.SelectSingleNode("tagmap").InnerText;
                        if (xParamTagMap.Length > 0) {
                            retrieveField = xParamTagMap;
                            // Splits on #: the first piece is the attribute path and the rest are
                            // format options. For account.revenue#formatnumber:{N2} the path is
                            // account.revenue and formats holds formatnumber:{N2}; without a #,
                            // formats stays null.
                            string[] tagdecode = retrieveField.Split(delimiter);
                            if (tagdecode.Length > 1) {
                                retrieveField = tagdecode[0];
                                formats = new string[tagdecode.Length - 1];
                                for (int j = 0; j < tagdecode.Length - 1; j++) {
                                    formats[j] = tagdecode[j + 1];
                                }
                            }
                            // Splits the path at its last dot: account.revenue gives rootQuery
                            // account and field revenue, and a path through related records keeps
                            // everything before the last dot as rootQuery. A non-empty tagmap
                            // needs at least one dot for these Substring calls.
                            rootQuery = retrieveField.Substring(0, retrieveField.LastIndexOf('.'));
                            retrieveField = retrieveField.Substring(retrieveField.LastIndexOf('.') + 1);
                        }
                        tracingService.Trace("parameter: [{0}], required [{1}], default [{2}]",
                            xParamNode.SelectSingleNode("param").InnerText,
                            Convert.ToBoolean(xParamNode.SelectSingleNode("required").InnerText),
                            xParamNode.SelectSingleNode("default").InnerText);
                        // Entries with an empty tagmap get an empty rootQuery and field, so they
                        // never match any data and emit only their default.
                        paramList.Add(new JalnoTroParameter(
                            xParamNode.SelectSingleNode("param").InnerText,
                            xParamTagMap,
                            Convert.ToBoolean(xParamNode.SelectSingleNode("required").InnerText),
                            xParamNode.SelectSingleNode("default").InnerText,
                            rootQuery, retrieveField, formats, ref tracingService));
                        // Each distinct non-empty path is collected once, so each related path is
                        // queried once however many parameters share it.
                        if ((rootQuery.Length > 0) && !evalRootQueryParam.Contains(rootQuery)) {
                            evalRootQueryParam.Add(rootQuery);
                        }
                    }

                    // Column set for the single retrieve of the primary record: the context lookup
                    // field plus every field whose path is the primary entity name itself.
                    ColumnSet rootq = new ColumnSet();
                    if ((defaultToContextField != null) && (defaultToContextField.Length > 0)) {
                        rootq.AddColumn(defaultToContextField);
                    }
                    foreach (string param in evalRootQueryParam) {
                        if (param.Equals(primaryEntityName)) {
                            foreach (JalnoTroParameter aparam in paramList) {
                                if (aparam.rootquerycontext.Equals(param)) {
                                    rootq.AddColumn(aparam.field);
                                }
                            }
                        }
                    }

                    // A single retrieve serves both the context lookup and all direct fields;
                    // related paths are queried separately below.
                    Entity submittingEntity = service.Retrieve(primaryEntityName, primaryEntityId, rootq);
                    if (submittingEntity != null) {

                        if ((defaultToContextField != null) && (defaultToContextField.Length > 0)
                            && submittingEntity.Contains(defaultToContextField)) {
                            // The attribute must hold an EntityReference; it becomes the lookup
                            // written to lookupToSet.
                            defaultLookup = submittingEntity.GetAttributeValue<EntityReference>(defaultToContextField);
                        }

                        string[] rootQuerys = evalRootQueryParam.ToArray();
                        // Paths equal to the primary entity name are read from submittingEntity.
                        // Every other path gets its own query built from its relationship list.
                        foreach (string rootQuery in rootQuerys) {
                            if (rootQuery.Equals(primaryEntityName)) {
                                foreach (JalnoTroParameter param in paramList) {
                                    // Only attributes returned with the record are parsed; an
                                    // absent attribute keeps the parameter's default.
                                    if (param.rootquerycontext.Equals(rootQuery)
                                           && submittingEntity.Contains(param.field)) {
                                        param.ParseSimpleReturnValue(submittingEntity, service, timeZoneCode);
                                    }
                                }
                            } else {
                                // Distinct field names wanted from this path's final join, so a
                                // field shared by several parameters is requested once.
                                List<string> linkedEntityFields = new List<string>();
                                // construct our linked relationship data
                                List<JalnoTroLinkEntity> relationships = new List<JalnoTroLinkEntity>();
                                // Fills relationships from the path text. The list is used below
                                // in reverse order, and each entry supplies fromentityname,
                                // toentityname, fromfield and tofield.
                                JalnoTroUtilities.parseEntityRelationships(ref tracingService, ref relationships, rootQuery);

                                foreach (JalnoTroParameter param in paramList) {
                                    if (param.rootquerycontext.Equals(rootQuery)) {
                                        if (!linkedEntityFields.Contains(param.field)) {
                                            linkedEntityFields.Add(param.field);
                                        }
                                    }
                                }

                                // The query starts from the primary entity and walks outward
                                // through inner joins, so a row is found only if every hop exists.
                                QueryExpression qry = new QueryExpression(primaryEntityName);
                                LinkEntity prevle = null;
                                string leftJoinOverride = string.Empty;

                                // build our contextual relationship query
                                for (int x = relationships.Count; x > 0; x--) {
                                    // Entries are read from last to first. The last entry becomes
                                    // the join attached to the primary entity, and each earlier
                                    // one is nested under the previous join, so relationships[0]
                                    // is the innermost join. An entry with an empty fromentityname
                                    // adds no join; its tofield instead names the attribute
                                    // compared with the primary record's ID.
                                    if (relationships[x - 1].fromentityname.Length == 0) {
                                        tracingService.Trace("Link modifier detected: the local field connecting to {0} is actually {1}, and the field in {0} is {2}", relationships[x - 1].toentityname, relationships[x - 1].fromfield, relationships[x - 1].tofield);
                                        leftJoinOverride = relationships[x - 1].tofield;
                                    } else {
                                        LinkEntity le = new LinkEntity(relationships[x - 1].fromentityname, relationships[x - 1].toentityname, relationships[x - 1].fromfield, relationships[x - 1].tofield, JoinOperator.Inner);
                                        // The innermost join (x == 1) carries the alias _linked
                                        // and all requested columns, so its values come back as
                                        // _linked.<field> aliased values.
                                        if (x.Equals(1)) {
                                            // this is the aliased result link
                                            tracingService.Trace("Will be querying fields from a related {0}", relationships[x - 1].toentityname);
                                            le.EntityAlias = "_linked";
                                            foreach (string xfield in linkedEntityFields) {
                                                le.Columns.AddColumn(xfield);
                                            }
                                        }
                                        // The first join created hangs off the query root, and
                                        // each later one hangs off the join made just before it.
                                        if (prevle == null) {
                                            qry.LinkEntities.Add(le);
                                        } else {
                                            prevle.LinkEntities.Add(le);
                                        }
                                        prevle = le;
                                    }
                                }

                                // The filter uses the override attribute if a modifier entry set
                                // one, otherwise the primary key named <entity>id, for example
                                // accountid for account.
                                if (leftJoinOverride.Length > 0) {
                                    qry.Criteria.AddCondition(leftJoinOverride, ConditionOperator.Equal, primaryEntityId);
                                } else {
                                    qry.Criteria.AddCondition(primaryEntityName + "id", ConditionOperator.Equal, primaryEntityId);
                                }
                                // Only the first joined row is used, so a one-to-many path yields
                                // the values of a single related record.
                                qry.TopCount = 1;

                                EntityCollection linkedResults = service.RetrieveMultiple(qry);
                                foreach (Entity linkedEntity in linkedResults.Entities) {
                                    tracingService.Trace("Retrieving from entity {0}", linkedEntity.LogicalName);
                                    foreach (KeyValuePair<string, object> item in linkedEntity.Attributes) {
                                        // Only aliased columns from the _linked join are parameter
                                        // values. The part after the dot is the field name, so
                                        // _linked.name gives name.
                                        if (item.Key.StartsWith("_linked.")) {
                                            string[] sfield = item.Key.Split('.');
                                            // Several parameters may map to the same field and
                                            // path with different formats, and each one is parsed
                                            // separately.
                                            foreach (JalnoTroParameter param in paramList.FindAll(
                                                delegate(JalnoTroParameter x) {
                                                    return x.field.Equals(sfield[1]) && x.rootquerycontext.Equals(rootQuery);
                                                })) {
                                                param.ParseByType(
                                                    linkedEntity.GetAttributeValue<AliasedValue>(item.Key).Value,
                                                    linkedEntity.FormattedValues.ContainsKey(item.Key) ? linkedEntity.FormattedValues[item.Key] : null,
                                                    service, timeZoneCode);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Builds the template parameter string with one Parameter element per
                        // non-empty value, the value XML-escaped by SecurityElement.Escape, so A &
                        // B becomes A &amp; B. Required parameters without a value are collected
                        // instead of emitted.
                        StringBuilder templateParams = new StringBuilder();
                        string reqParamErrors = string.Empty;
                        foreach (JalnoTroParameter param in paramList) {
                            if (param.resolvedvalue.Length > 0) {
                                templateParams.AppendFormat("<Parameter Name=\"{0}\" Value=\"{1}\" />", param.paramname, SecurityElement.Escape(param.resolvedvalue));
                            } else if (param.required) {
                                // Messages are concatenated so that all missing required
                                // parameters are reported in one exception.
                                reqParamErrors += string.Format("Parameter [{0}] is marked required and has no value. ", param.paramname);
                            }
                        }
                        if (reqParamErrors.Length.Equals(0)) {
                            // The document record gets the template ID, the connection details
                            // from the configuration and the step flags. Optional values are added
                            // only when non-empty, so unset ones are not written.
                            Entity jalnotrodocument = new Entity("asign_jalnotrodocuments");
                            jalnotrodocument.Attributes.Add("asign_documentid", "0");
                            jalnotrodocument.Attributes.Add("asign_templateid", templateId);
                            jalnotrodocument.Attributes.Add("asign_jalnotrositerooturl", rootUrl);
                            jalnotrodocument.Attributes.Add("asign_jalnotrouserid", connectionUser);
                            jalnotrodocument.Attributes.Add("asign_contextid", contextID);
                            // Expiration days are written only when the configuration enables the
                            // override. A positive step value wins, otherwise the configuration's
                            // count is used, so a step value of 0 with a configuration value of 30
                            // gives 30.
                            if (customExpireDays) {
                                if (expirations > 0) {
                                    jalnotrodocument.Attributes.Add("asign_expirationdays", expirations);
                                } else {
                                    jalnotrodocument.Attributes.Add("asign_expirationdays", defaultExpireDays);
                                }
                            }
                            jalnotrodocument.Attributes.Add("asign_storecompleteddocumentasnote", storeCompletedDocumentsAsNotes);
                            jalnotrodocument.Attributes.Add("asign_allowimmediatepresentment", allowimmediatepresentment);
                            jalnotrodocument.Attributes.Add("asign_allowexternallyconnectedsigningdevice", allowsigningdevice);
                            jalnotrodocument.Attributes.Add("asign_allowupdatebyentereddata", allowupdate);
                            if (completedPassword != null && completedPassword.Length > 0) {
                                jalnotrodocument.Attributes.Add("asign_completeddocumentpassword", completedPassword);
                            }
                            jalnotrodocument.Attributes.Add("asign_documentname", documentname);
                            if (orderID != null && orderID.Length > 0) {
                                jalnotrodocument.Attributes.Add("asign_ordernumberorinformation", orderID);
                            }
                            jalnotrodocument.Attributes.Add("asign_templateparameters", templateParams.ToString());

                            EntityReference templateDataNode = null;
                            // use the configured related field and eack reference field of submittingEntity
                            if ((lookupToSet != null) && (lookupToSet.Length > 0)) {
                                // The context field's lookup, when found, takes priority over the
                                // primary record. Nothing is set when lookupToSet is blank.
                                if (defaultLookup == null) {
                                    tracingService.Trace("creating EntityReference of type {0} and ID {1}", primaryEntityName, primaryEntityId);
                                    templateDataNode = new EntityReference(primaryEntityName, primaryEntityId);
                                    jalnotrodocument.Attributes.Add(lookupToSet, templateDataNode);
                                } else {
                                    tracingService.Trace("creating EntityReference of type {0} and ID {1}", defaultLookup.LogicalName, defaultLookup.Id);
                                    jalnotrodocument.Attributes.Add(lookupToSet, defaultLookup);
                                }
                            }

                            // we pass annotationID which overrides the templateId/paramList if provided/successful
                            if (!attachmentReferenceID.Equals(Guid.Empty)) {
                                // The note ID is written as text, not as a lookup.
                                jalnotrodocument.Attributes.Add("asign_submitdocumentannotationid", attachmentReferenceID.ToString());
                                jalnotrodocument.Attributes.Add("asign_parsedynamicjotblocks", containsDynamicJotBlocks);
                                jalnotrodocument.Attributes.Add("asign_deletenoteaftersubmit", deleteNoteAfterSubmit);
                            }

                            // Determine where to save the document in Sharepoint
                            if (sharepointsite != null && sharepointsite.Length > 0) {
                                jalnotrodocument.Attributes.Add("asign_sharepointsite", sharepointsite);
                                hasSPsite = true;
                            }
                            if (sharepointlibrary != null && sharepointlibrary.Length > 0) {
                                jalnotrodocument.Attributes.Add("asign_sharepointlibrary", sharepointlibrary);
                                hasSPlibrary = true;
                            }
                            if (detectSPLocation) {
                                // the location was not specified
                                if (!(hasSPlibrary && hasSPsite)) {
                                    // Detection runs only when the option is on and the site or
                                    // library is still blank. It takes the first
                                    // sharepointdocumentlocation whose regardingobjectid is the
                                    // primary record.
                                    QueryExpression spLocationQuery = new QueryExpression();
                                    spLocationQuery.EntityName = "sharepointdocumentlocation";
                                    spLocationQuery.ColumnSet = new ColumnSet();
                                    ConditionExpression regardingCondition = new ConditionExpression();
                                    regardingCondition.AttributeName = "regardingobjectid";
                                    regardingCondition.Operator = ConditionOperator.Equal;
                                    regardingCondition.Values.Add(primaryEntityId);
                                    FilterExpression regardingFilter = new FilterExpression();
                                    regardingFilter.FilterOperator = LogicalOperator.And;
                                    regardingFilter.Conditions.Add(regardingCondition);
                                    spLocationQuery.Criteria = regardingFilter;
                                    spLocationQuery.TopCount = 1;

                                    EntityCollection spLocations = service.RetrieveMultiple(spLocationQuery);
                                    if (spLocations.Entities.Count.Equals(1)) {
                                        Guid sharePointDocLocationId = spLocations.Entities[0].Id;
                                        RetrieveAbsoluteAndSiteCollectionUrlRequest req = new RetrieveAbsoluteAndSiteCollectionUrlRequest()
                                        {
                                            Target = new EntityReference("sharepointdocumentlocation", sharePointDocLocationId)
                                        };
                                        // The platform message resolves the location into its
                                        // absolute URL and the URL of its site collection.
                                        RetrieveAbsoluteAndSiteCollectionUrlResponse resp = (RetrieveAbsoluteAndSiteCollectionUrlResponse)service.Execute(req);
                                        tracingService.Trace("sharepointdocumentlocation AbsoluteUrl retrieved {0}", resp.AbsoluteUrl);
                                        tracingService.Trace("sharepointdocumentlocation SiteCollectionUrl retrieved {0}", resp.SiteCollectionUrl);
                                        if (!hasSPsite) {
                                            jalnotrodocument.Attributes.Add("asign_sharepointsite", resp.SiteCollectionUrl);
                                            hasSPsite = true;
                                        }
                                        if (!hasSPlibrary) {
                                            // The library is the absolute URL with the site
                                            // collection prefix removed. A 20-character site URL
                                            // and a 35-character absolute URL leave the last 15
                                            // characters, the path under the site.
                                            jalnotrodocument.Attributes.Add("asign_sharepointlibrary", resp.AbsoluteUrl.Substring(resp.SiteCollectionUrl.Length));
                                            hasSPlibrary = true;
                                        }
                                    } else {
                                        // With no location found, the record is still created
                                        // without SharePoint fields.
                                        tracingService.Trace("WARNING: No sharepointdocumentlocation was found for the workflow entity.");
                                    }
                                }
                            }

                            if (envelopeReference != null)
                            {
                                jalnotrodocument.Attributes.Add("asign_jalnotroenvelopesid", envelopeReference);
                            }

                            try
                            {

                                tracingService.Trace("Creating JalnoTro Document");
                                // Logs every attribute before the create call, showing the
                                // password value as asterisks.
                                foreach (string key in jalnotrodocument.Attributes.Keys) {
                                    tracingService.Trace("key: [{0}], value [{1}]", key,
                                        key.Equals("asign_completeddocumentpassword") ? (object)"********" : jalnotrodocument.Attributes[key]);
                                }
                                Guid jalnotrodocumentID = service.Create(jalnotrodocument);
                                tracingService.Trace("JalnoTro Document created: {0}", jalnotrodocumentID);
                                // The output argument is set only after the create call returns an
                                // ID.
                                JalnoTroDocument.Set(executionContext, new EntityReference(jalnotrodocument.LogicalName, jalnotrodocumentID));
                            }
                            catch (Exception e)
                            {
                                tracingService.Trace(e.Message);
                                // Wraps any create failure, service faults included, in a plain
                                // Exception, so the outer FaultException handler does not see it;
                                // only the inner message is traced.
                                throw new Exception("Creation of the JalnoTro Document record failed.", e);
                            }
                        } else {
                            // No record is created when any required parameter is empty; the
                            // message lists every one of them.
                            throw new Exception(reqParamErrors);
                        }
                    } else {
                        // Raised when the primary record retrieve returns nothing.
                        throw new Exception(String.Format("Unable to extract data from {0}:{1}", primaryEntityName, primaryEntityId));
                    }
                } else {
                    throw new Exception("No valid JalnoTro Configuration exists to execute the process");
                }
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                // Only organization-service faults are traced in full before the rethrow; other
                // exceptions leave Execute without this trace.
                tracingService.Trace("Exception: {0}", e.ToString());

                // Handle the exception.
                throw;
            }

            // Reached only on success, since every failure path above throws.
            tracingService.Trace("Exiting ExecuteTemplate.Execute(), Correlation Id: {0}", context.CorrelationId);
        }//execute


        /// <summary>
        /// Reads the time zone code of the user the service runs as: EqualUserId compares
        /// systemuserid with the calling user rather than a fixed ID. Entities[0] expects that
        /// user's usersettings row to come back. The code is returned as stored, and a null code
        /// later means dates are formatted without conversion.
        /// </summary>
        public int? RetrieveCurrentUsersTimeZoneSettings(IOrganizationService service)
        {
            var retrieveTimeZoneCode = new QueryExpression("usersettings") { ColumnSet = new ColumnSet("localeid", "timezonecode") };
            retrieveTimeZoneCode.Criteria = new FilterExpression();
            retrieveTimeZoneCode.Criteria.Conditions.Add(new ConditionExpression("systemuserid", ConditionOperator.EqualUserId));

            var currentUsersSettings = service.RetrieveMultiple(retrieveTimeZoneCode).Entities[0];
            return (int?)currentUsersSettings.Attributes["timezonecode"];
        }
    }
}
