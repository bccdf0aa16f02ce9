// Stand-in for Windows Workflow Foundation (System.Activities), which is part of .NET Framework and
// absent from .NET 10 and Mono. It holds only what the plug-in assembly's workflow activities call,
// plus the WorkflowInvoker a host needs to run one. Its assembly name and version (System.Activities,
// 4.0.0.0) let Microsoft.Xrm.Sdk.Workflow.dll bind to it on .NET 10.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace System.Activities
{
    /// <summary>
    /// Imitates just enough of Windows Workflow Foundation for WorkflowInvoker to run one
    /// CodeActivity synchronously: argument values live in a per-run dictionary on the context,
    /// keyed by the Argument object, and the invoker's extensions are copied into that context.
    /// Unlike the real WorkflowInvoker, an input whose name matches no InArgument is ignored here
    /// rather than rejected, and RequiredArgument properties left without a value are not reported.
    /// </summary>
    public abstract class CodeActivity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal void Run(CodeActivityContext context)
        {
            Execute(context);
        }
    }

    public class ActivityContext
    {
        internal readonly Dictionary<Argument, object> Values = new Dictionary<Argument, object>();
        internal readonly List<object> Extensions = new List<object>();

        internal ActivityContext()
        {
            ActivityInstanceId = "1";
            WorkflowInstanceId = Guid.NewGuid();
        }

        public string ActivityInstanceId { get; private set; }

        public Guid WorkflowInstanceId { get; private set; }

        public T GetExtension<T>() where T : class
        {
            return Extensions.OfType<T>().FirstOrDefault();
        }
    }

    public sealed class CodeActivityContext : ActivityContext
    {
        internal CodeActivityContext()
        {
        }
    }

    public abstract class Argument
    {
        public T Get<T>(ActivityContext context)
        {
            object value;
            return context.Values.TryGetValue(this, out value) && value != null ? (T)value : default(T);
        }

        public void Set(ActivityContext context, object value)
        {
            context.Values[this] = value;
        }
    }

    public sealed class InArgument<T> : Argument
    {
        public T Get(ActivityContext context)
        {
            return Get<T>(context);
        }
    }

    public sealed class OutArgument<T> : Argument
    {
        public void Set(ActivityContext context, T value)
        {
            base.Set(context, value);
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute
    {
    }

    /// <summary>
    /// Runs one CodeActivity: sets its InArgument properties from the inputs by property name, hands it
    /// the extensions, and returns its OutArgument values by property name.
    /// </summary>
    public sealed class WorkflowInvoker
    {
        private readonly CodeActivity activity;

        public WorkflowInvoker(CodeActivity workflow)
        {
            activity = workflow;
            Extensions = new List<object>();
        }

        public List<object> Extensions { get; private set; }

        public IDictionary<string, object> Invoke(IDictionary<string, object> inputs)
        {
            CodeActivityContext context = new CodeActivityContext();
            context.Extensions.AddRange(Extensions);
            List<PropertyInfo> outputs = new List<PropertyInfo>();
            foreach (PropertyInfo property in activity.GetType().GetProperties())
            {
                if (!property.PropertyType.IsGenericType) continue;
                Type kind = property.PropertyType.GetGenericTypeDefinition();
                if (kind != typeof(InArgument<>) && kind != typeof(OutArgument<>)) continue;
                Argument argument = (Argument)property.GetValue(activity);
                if (argument == null)
                {
                    argument = (Argument)Activator.CreateInstance(property.PropertyType);
                    property.SetValue(activity, argument);
                }
                object value;
                if (kind == typeof(InArgument<>) && inputs != null && inputs.TryGetValue(property.Name, out value))
                {
                    argument.Set(context, value);
                }
                if (kind == typeof(OutArgument<>))
                {
                    outputs.Add(property);
                }
            }

            activity.Run(context);

            Dictionary<string, object> results = new Dictionary<string, object>();
            foreach (PropertyInfo property in outputs)
            {
                results[property.Name] = ((Argument)property.GetValue(activity)).Get<object>(context);
            }
            return results;
        }
    }
}
