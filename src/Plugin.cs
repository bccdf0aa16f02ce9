/*
 * Gives each plug-in one shared entry point. A derived class fills RegisteredEvents with tuples of
 * (stage, message name, primary entity name, handler) before the platform calls Execute. Execute
 * then builds a LocalPluginContext from the service provider and runs the first handler whose
 * three keys equal the execution context's.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.Xrm.Sdk;

namespace FenriRix
{
    /// <summary>
    /// Base class of the plug-ins: each one registers the events it handles as (stage, message,
    /// entity, action), and Execute runs the action whose event matches the execution context.
    /// </summary>
    public class Plugin : IPlugin
    {
        /// <summary>
        /// Collects, once per Execute call, the execution context, the tracing service and an
        /// organization service that the chosen handler uses.
        /// </summary>
        protected class LocalPluginContext
        {
            internal LocalPluginContext(IServiceProvider serviceProvider)
            {
                PluginExecutionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                TracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // The organization service is created for the context's UserId, so a handler's
                // reads and writes carry that user's identity.
                OrganizationService = factory.CreateOrganizationService(PluginExecutionContext.UserId);
            }

            internal IPluginExecutionContext PluginExecutionContext { get; private set; }

            internal ITracingService TracingService { get; private set; }

            internal IOrganizationService OrganizationService { get; private set; }
        }

        private readonly Collection<Tuple<int, string, string, Action<LocalPluginContext>>> registeredEvents = new Collection<Tuple<int, string, string, Action<LocalPluginContext>>>();

        internal Plugin(Type childClassName)
        {
        }

        protected Collection<Tuple<int, string, string, Action<LocalPluginContext>>> RegisteredEvents
        {
            get { return registeredEvents; }
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            LocalPluginContext localContext = new LocalPluginContext(serviceProvider);
            IPluginExecutionContext context = localContext.PluginExecutionContext;
            foreach (Tuple<int, string, string, Action<LocalPluginContext>> registered in registeredEvents)
            {
                // All three keys are compared with ordinal, case-sensitive string equality. Only
                // the first matching registration runs, and a context that matches none returns
                // without doing anything.
                if (registered.Item1 == context.Stage && registered.Item2 == context.MessageName && registered.Item3 == context.PrimaryEntityName)
                {
                    registered.Item4(localContext);
                    return;
                }
            }
        }
    }
}
