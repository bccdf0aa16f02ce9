// Stand-in for the Dynamics 365 server, which can't run here. It holds records in memory, runs the
// plug-ins it is given in the Create and Update pipeline (stage 20, write, stage 40) and runs workflow
// activities as process steps, only as far as the plug-in assembly's calls need.
using System;
using System.Activities;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace Dynamics
{
    public class Organization
    {
        internal readonly Dictionary<string, List<Entity>> Records = new Dictionary<string, List<Entity>>();
        internal readonly List<IPlugin> Plugins = new List<IPlugin>();

        /// <summary>Every line the plug-ins and activities traced, in order.</summary>
        public List<string> Traces { get; } = new List<string>();

        /// <summary>Registers plug-in instances, as an administrator registers the assembly's steps.</summary>
        public void Register(params IPlugin[] plugins)
        {
            Plugins.AddRange(plugins);
        }

        /// <summary>The service as a caller from outside uses it: its calls run plug-ins at depth 1.</summary>
        public IOrganizationService Service(Guid userId)
        {
            return new OrganizationService(this, userId, 0);
        }

        /// <summary>Adds a systemuser with its usersettings record and returns the user's id.</summary>
        public Guid AddUser(string emailAddress, string windowsLiveId, int timeZoneCode)
        {
            Guid userId = Guid.NewGuid();
            Entity user = new Entity("systemuser", userId);
            user["internalemailaddress"] = emailAddress;
            user["windowsliveid"] = windowsLiveId;
            Service(userId).Create(user);
            Entity settings = new Entity("usersettings");
            settings["systemuserid"] = userId;
            settings["timezonecode"] = timeZoneCode;
            Service(userId).Create(settings);
            return userId;
        }

        /// <summary>
        /// Runs a workflow activity as a step of a process on the given record: inputs left unset that
        /// carry a [Default] get it, and the activity runs at depth 1. Returns its outputs.
        /// </summary>
        public IDictionary<string, object> RunStep(CodeActivity activity, EntityReference record, IDictionary<string, object> inputs, Guid userId)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(inputs ?? new Dictionary<string, object>());
            foreach (PropertyInfo property in activity.GetType().GetProperties())
            {
                DefaultAttribute fallback = property.GetCustomAttribute<DefaultAttribute>();
                if (fallback != null && !values.ContainsKey(property.Name))
                {
                    Type type = property.PropertyType.GetGenericArguments()[0];
                    values[property.Name] = Convert.ChangeType(fallback.Value, type);
                }
            }
            ExecutionContext context = new ExecutionContext(1, record.LogicalName, record.Id, userId);
            WorkflowInvoker invoker = new WorkflowInvoker(activity);
            invoker.Extensions.Add(new Tracer(this));
            invoker.Extensions.Add(context);
            invoker.Extensions.Add(new ServiceFactory(this, 1));
            return invoker.Invoke(values);
        }

        /// <summary>Calls every plug-in for one stage of a message; any exception becomes a service fault.</summary>
        internal void RunPipeline(int stage, string message, Entity target, Guid userId, int depth)
        {
            ExecutionContext context = new ExecutionContext(depth, target.LogicalName, target.Id, userId) { MessageName = message, Stage = stage };
            context.InputParameters["Target"] = target;
            ServiceProvider provider = new ServiceProvider(context, new Tracer(this), new ServiceFactory(this, depth));
            foreach (IPlugin plugin in Plugins)
            {
                try
                {
                    plugin.Execute(provider);
                }
                catch (FaultException<OrganizationServiceFault>)
                {
                    throw;
                }
                catch (Exception e)
                {
                    throw Fault(e.Message);
                }
            }
        }

        internal static FaultException<OrganizationServiceFault> Fault(string message)
        {
            return new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, new FaultReason(message));
        }
    }

    internal class Tracer : ITracingService
    {
        private readonly Organization organization;

        public Tracer(Organization organization)
        {
            this.organization = organization;
        }

        public void Trace(string format, params object[] args)
        {
            organization.Traces.Add(args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }

    internal class ServiceFactory : IOrganizationServiceFactory
    {
        private readonly Organization organization;
        private readonly int depth;

        public ServiceFactory(Organization organization, int depth)
        {
            this.organization = organization;
            this.depth = depth;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return new OrganizationService(organization, userId ?? Guid.Empty, depth);
        }
    }

    internal class ServiceProvider : IServiceProvider
    {
        private readonly object[] services;

        public ServiceProvider(params object[] services)
        {
            this.services = services;
        }

        public object GetService(Type serviceType)
        {
            return services.FirstOrDefault(serviceType.IsInstanceOfType);
        }
    }

    /// <summary>The context a plug-in or a workflow step is run in.</summary>
    internal class ExecutionContext : IPluginExecutionContext, IWorkflowContext
    {
        public ExecutionContext(int depth, string entityName, Guid entityId, Guid userId)
        {
            Depth = depth;
            PrimaryEntityName = entityName;
            PrimaryEntityId = entityId;
            UserId = userId;
            InitiatingUserId = userId;
        }

        public int Stage { get; set; }
        public string MessageName { get; set; }
        public int Depth { get; }
        public string PrimaryEntityName { get; }
        public Guid PrimaryEntityId { get; }
        public Guid UserId { get; }
        public Guid InitiatingUserId { get; }
        public Guid CorrelationId { get; } = Guid.NewGuid();
        public ParameterCollection InputParameters { get; } = new ParameterCollection();
        public ParameterCollection OutputParameters { get; } = new ParameterCollection();
        public ParameterCollection SharedVariables { get; } = new ParameterCollection();
        public EntityImageCollection PreEntityImages { get; } = new EntityImageCollection();
        public EntityImageCollection PostEntityImages { get; } = new EntityImageCollection();
        public int Mode => 0;
        public int IsolationMode => 2;
        public Guid? RequestId => null;
        public string SecondaryEntityName => "none";
        public Guid BusinessUnitId => Guid.Empty;
        public Guid OrganizationId => Guid.Empty;
        public string OrganizationName => "stand-in";
        public EntityReference OwningExtension => null;
        public bool IsExecutingOffline => false;
        public bool IsOfflinePlayback => false;
        public bool IsInTransaction => true;
        public Guid OperationId => Guid.Empty;
        public DateTime OperationCreatedOn { get; } = DateTime.UtcNow;
        public string StageName => null;
        public int WorkflowCategory => 0;
        public int WorkflowMode => 0;
        IPluginExecutionContext IPluginExecutionContext.ParentContext => null;
        IWorkflowContext IWorkflowContext.ParentContext => null;
    }
}
