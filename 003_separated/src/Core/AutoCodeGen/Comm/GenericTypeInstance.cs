using System;
using System.Text;
internal sealed class GenericTypeInstance : TypeWrapper
{
    private String argumentsSuffix;
    #region Properties

    public override Stage Kind => Stage.Generic;

    #endregion
    public TypeDescriptor[] GenericArguments;
    #region Properties

    public bool HasGenericArguments
    {
        get
        {
            bool i = GenericArguments != null && (GenericArguments.Length > 0);
            return i;
        }
    }

    #endregion
    #region Constructors

    public GenericTypeInstance(TypeDescriptor j) : base(j) { }
    public override String FullName
    {
        get
        {
            String i = base.FullName + FormatGenericArguments();
            return i;
        }
        set
        {
            throw new NotSupportedException
                    ("babel m10");
        }
    }

    #endregion
    public override String QualifiedName
    {
        get
        {
            String i = FullName + ", " + Scope.AssemblyName;
            return i;
        }
    }
    private String FormatGenericArguments()
    {
        if (argumentsSuffix != null)
        {
            return argumentsSuffix;
        }
        StringBuilder builder = new StringBuilder();
        if (HasGenericArguments)
        {
            builder.Append("[");
            for (int index = 0; index < GenericArguments.Length; index++)
            {
                if (index > 0)
                {
                    builder.Append(",");
                }
                builder.Append("[");
                builder.Append(GenericArguments[index].QualifiedName);
                builder.Append("]");
            }
            builder.Append("]");
        }
        argumentsSuffix = builder.ToString();
        return argumentsSuffix;
    }
}
