using System.Collections.Concurrent;
using System.Reflection;

namespace QuaraNo.Common.MessageBroker;

/// <summary>
/// Makes the named generic method of T for a type at run time, once per type.
/// </summary>
public class GenericMethodHandler<T> {
	protected readonly MethodInfo _method;
	protected readonly ConcurrentDictionary<Type, MethodInfo> _methods = new ();

	public GenericMethodHandler (string methodName) {
		_method = typeof (T).GetMethod (methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!;
	}

	public virtual MethodInfo? GetGenericMethod (Type type) {
		return _methods.GetOrAdd (type, t => _method.MakeGenericMethod (t));
	}
}
