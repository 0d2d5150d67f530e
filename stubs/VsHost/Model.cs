// Stand-in for Visual Studio's automation objects: each object is a transparent proxy of one
// EnvDTE or VCProjectEngine interface, answering the members the add-in calls from a table.
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VsHost
{
	/// <summary>A member's answer computed from its arguments.</summary>
	public delegate object Call(object[] args);

	/// <summary>Member name (a property without its get_) -> value or Call.</summary>
	public class Table : Dictionary<string, object>
	{
	}

	public class Model : RealProxy
	{
		readonly Table table;

		Model(Type type, Table table) : base(type)
		{
			this.table = table;
		}

		public static T Of<T>(Table table)
		{
			return (T)new Model(typeof(T), table).GetTransparentProxy();
		}

		public override IMessage Invoke(IMessage msg)
		{
			IMethodCallMessage call = (IMethodCallMessage)msg;
			string name = call.MethodName.StartsWith("get_") ? call.MethodName.Substring(4) : call.MethodName;
			object value;
			if (!table.TryGetValue(name, out value))
				return new ReturnMessage(new MissingMemberException(call.TypeName, name), call);
			Call function = value as Call;
			return new ReturnMessage(function != null ? function(call.Args) : value, call.Args, call.ArgCount, call.LogicalCallContext, call);
		}
	}
}
