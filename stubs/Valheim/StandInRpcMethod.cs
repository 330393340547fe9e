// Stand-in for the game (Valheim): one registered RPC handler; arguments are handed over as registered (packages as fresh copies).
using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Stores the handler's argument types after the sender; Invoke fills missing values with defaults,
/// copies packages, converts convertibles, and logs exceptions thrown inside the handler.
/// </summary>
internal class StandInRpcMethod
{
    private readonly Delegate m_action;
    private readonly Type[] m_types;

    public StandInRpcMethod(Delegate action)
    {
        m_action = action;
        Type[] args = action.GetType().GetGenericArguments();
        m_types = new Type[Math.Max(0, args.Length - 1)];
        Array.Copy(args, 1, m_types, 0, m_types.Length);
    }

    public void Invoke(long sender, object[] parameters)
    {
        object[] call = new object[m_types.Length + 1];
        call[0] = sender;
        for (int i = 0; i < m_types.Length; i++)
        {
            object v = parameters != null && i < parameters.Length ? parameters[i] : null;
            Type t = m_types[i];
            if (v is ZPackage pkg) v = new ZPackage(pkg.GetArray());
            else if (v == null) v = t.IsValueType ? Activator.CreateInstance(t) : null;
            else if (!t.IsInstanceOfType(v) && v is IConvertible) v = Convert.ChangeType(v, t);
            call[i + 1] = v;
        }
        try { m_action.DynamicInvoke(call); }
        catch (TargetInvocationException e) { Debug.LogError("RPC handler " + m_action.Method.Name + " failed: " + e.InnerException); }
    }
}
