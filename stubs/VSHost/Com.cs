// Stand-in for Visual Studio's COM service objects: one object that answers to the interfaces it
// is given and runs, for each member, the handler the host registered under the member's name
// (handlers fill out arguments in place). A member with no handler is one Visual Studio has but
// the packages here never reach: it answers E_NOTIMPL (or nothing), and with VSHOST_TRACE=1 the
// host names it on stderr.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Microsoft.VisualStudio;

namespace VSHost
{
    sealed class Com : RealProxy, IRemotingTypeInfo
    {
        public static readonly bool Trace = Environment.GetEnvironmentVariable("VSHOST_TRACE") == "1";

        readonly Type[] interfaces;
        public readonly Dictionary<string, Func<object[], object>> On = new Dictionary<string, Func<object[], object>>();

        public Com(params Type[] interfaces) : base(typeof(MarshalByRefObject))
        {
            this.interfaces = interfaces;
        }

        public string TypeName { get { return typeof(MarshalByRefObject).AssemblyQualifiedName; } set { } }

        public bool CanCastTo(Type t, object o)
        {
            return interfaces.Any(i => t.IsAssignableFrom(i) || t.GUID == i.GUID);
        }

        public object Proxy { get { return GetTransparentProxy(); } }
        public T As<T>() { return (T)GetTransparentProxy(); }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var m = (MethodInfo)call.MethodBase;
            object[] args = call.Args;
            Func<object[], object> h;
            object ret;
            if (On.TryGetValue(m.Name, out h))
            {
                try { ret = h(args); }
                catch (Exception e) { return new ReturnMessage(e, call); }
                if (m.ReturnType == typeof(void)) ret = null;
            }
            else if (m.Name == "GetHashCode") ret = 1;
            else if (m.Name == "Equals") ret = ReferenceEquals(args[0], GetTransparentProxy());
            else if (m.Name == "GetType") ret = typeof(MarshalByRefObject);
            else if (m.Name == "ToString") ret = "VSHost." + interfaces[0].Name;
            else
            {
                if (Trace) Console.Error.WriteLine("[vshost] not implemented: " + m.DeclaringType.Name + "." + m.Name);
                ParameterInfo[] ps = m.GetParameters();
                for (int i = 0; i < ps.Length; i++)
                    if (ps[i].IsOut && args[i] == null && ps[i].ParameterType.GetElementType().IsValueType)
                        args[i] = Activator.CreateInstance(ps[i].ParameterType.GetElementType());
                ret = m.ReturnType == typeof(int) ? VSConstants.E_NOTIMPL
                    : m.ReturnType.IsValueType && m.ReturnType != typeof(void) ? Activator.CreateInstance(m.ReturnType) : null;
            }
            return new ReturnMessage(ret, args, args.Length, call.LogicalCallContext, call);
        }
    }
}
