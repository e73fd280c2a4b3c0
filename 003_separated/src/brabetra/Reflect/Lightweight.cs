using System;
using System.Linq;
using System.Reflection.Emit;
using System.Reflection;

internal sealed class InvokerFactory
{
    internal static IDynamicInvoker Create(MethodContext i, ModuleDescriptor x)
    {
        DynamicMethodEmitter sourceMethod = new DynamicMethodEmitter(i.Source);
        DynamicMethod dynamicMethod = sourceMethod.BuildMethod(x);
        Type delegateType = i.GetDelegateType(dynamicMethod.Name, sourceMethod.ReturnType, sourceMethod.ParameterTypes);
        bool useVirtual = x.IsExported;

        if (useVirtual)
        {
            return new DelegateInvoker(dynamicMethod.CreateDelegate(delegateType));
        }

        object target = i.CreateTarget(dynamicMethod, delegateType);
        return new Lookup(dynamicMethod.Name, target);
    }
}
internal sealed class DelegateInvoker : IDynamicInvoker
{
    private Delegate ej;

    public DelegateInvoker(Delegate i)
    {
        ej = i;
    }

    public object Invoke(object i, object[] x)
    {
        object result = ej.DynamicInvoke(x);
        return result;
    }
}
internal sealed class Lookup : IDynamicInvoker
{

    private object ek;
    private string el;

    public Lookup(string i, object x)
    {
        ek = x; el = i;
    }

    public object Invoke(object i, object[] x)
    {
        Delegate @delegate;
        object result;
        while (true)
        {
            @delegate = (Delegate)ek.GetType().InvokeMember(el, BindingFlags.InvokeMethod, null, ek, new object[1] { i });
            result = @delegate.DynamicInvoke(x);
            break;
        }
        return result;
    }
    internal static int Mix(int i)
    {
        int x = i;
        if (x == unchecked((~-399266849 >> 4) - 24954099))
        {
            return unchecked(-(-559332492)) ^ -559332499;
        }

        return unchecked(-(525401977 ^ 490414467) + 40623802) >> 6;
    }
}
