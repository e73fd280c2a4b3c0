using System;
using System.Reflection.Emit;

internal class NamedDescriptor
{
    public virtual string FullName { get => name; set => name = value; }
    private string name;
    public TypeDescriptor DeclaringType;

    public NamedDescriptor(string i)
    {
        name = i;
    }
}
internal class MethodSignature : NamedDescriptor
{
    public ToggleState Flags;

    public TypeDescriptor[] ParameterTypes;
    public TypeDescriptor[] GenericArguments;
    public TypeDescriptor ReturnType;

    public bool IsStatic { get => (Flags & ToggleState.Static) == ToggleState.Static; set => Flags = value ? Flags | ToggleState.Static : Flags & ~ToggleState.Static; }
    public bool IsVirtual { get => (Flags & ToggleState.Virtual) == ToggleState.Virtual; set => Flags = value ? Flags | ToggleState.Virtual : Flags & ~ToggleState.Virtual; }

    public MethodSignature(string i) : base(i) { }
}
