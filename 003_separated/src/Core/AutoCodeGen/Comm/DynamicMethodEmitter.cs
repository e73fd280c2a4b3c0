using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
internal sealed class DynamicMethodEmitter
{
    private Module module;
    private Type returnType;
    private Type[] parameterTypes;
    #region Properties

    public Type ReturnType => returnType;

    public Type[] ParameterTypes => parameterTypes;

    #endregion
    #region Constructors

    public DynamicMethodEmitter(Module module)
    {
        this.module = module;
    }

    #endregion
    internal DynamicMethod BuildMethod(ModuleDescriptor descriptor)
    {
        Type ownerType = TypeResolver.ResolveType(descriptor.DeclaringType);
        this.returnType = TypeResolver.ResolveType(descriptor.ReturnType);
        Type[] signature = TypeResolver.ResolveTypes(descriptor.ParameterTypes);
        parameterTypes = signature;
        if (!descriptor.IsExported)
        {
            signature = new Type[parameterTypes.Length + 1];
            signature[0] = ownerType;
            if (parameterTypes.Length != 0)
            {
                Array.Copy(parameterTypes, 0, signature, 1, parameterTypes.Length);
            }
        }
        DynamicMethod method = CreateMethod(descriptor.FullName, returnType, signature, ownerType);
        method.InitLocals = descriptor.IsTransient;
        DynamicILInfo ilInfo = method.GetDynamicILInfo();
        SignatureHelper localSignature = SignatureHelper.GetLocalVarSigHelper();
        int index = 0;
        while (index < descriptor.Sections.Length)
        {
            Type localType = TypeResolver.ResolveType(descriptor.Sections[index]);
            localSignature.AddArgument(localType);
            index++;
        }
        byte[] localBytes = localSignature.GetSignature();
        ilInfo.SetLocalSignature(localBytes);
        MemoryStream stream = new MemoryStream();
        using (BinaryWriter writer = new BinaryWriter(stream))
        {
            descriptor.Header.WriteBody(descriptor, writer, ilInfo);
            if (descriptor.Imports.Length != 0)
            {
                stream.Position += 3L;
                stream.Position &= -4L;
                byte[] exceptionTable = BuildExceptionTable(ilInfo, descriptor.Imports, descriptor.IsHidden);
                ilInfo.SetExceptions(exceptionTable);
            }
            byte[] code = stream.ToArray();
            ilInfo.SetCode(code, descriptor.Version);
        }
        return method;
    }
    private static byte[] BuildExceptionTable(DynamicILInfo ilInfo, ExceptionClause[] clauses, bool forceFat)
    {
        MemoryStream stream = new MemoryStream();
        byte[] table;
        using (BinaryWriter writer = new BinaryWriter(stream))
        {
            bool isSmall = clauses.Length < 21 && !forceFat;
            if (isSmall)
            {
                writer.Write((byte)1);
                writer.Write((byte)(clauses.Length * 12 + 2));
                writer.Write(new byte[2]);
                foreach (ExceptionClause clause in clauses)
                {
                    WriteSmallClause(ilInfo, writer, clause);
                }
            }
            else
            {
                writer.Write((byte)65);
                int dataSize = clauses.Length * 24 + 4;
                writer.Write((byte)(dataSize & 0xff));
                writer.Write((byte)(dataSize >> 8 & 0xff));
                writer.Write((byte)(dataSize >> 16 & 0xff));
                foreach (ExceptionClause clause in clauses)
                {
                    WriteFatClause(ilInfo, writer, clause);
                }
            }
            table = stream.ToArray();
        }
        return table;
    }
    private static void WriteSmallClause(DynamicILInfo ilInfo, BinaryWriter writer, ExceptionClause clause)
    {
        writer.Write((ushort)clause.Kind);
        writer.Write((ushort)clause.TryOffset);
        writer.Write((byte)clause.TryLength);
        writer.Write((ushort)clause.HandlerOffset);
        writer.Write((byte)clause.HandlerLength);
        WriteClauseToken(ilInfo, writer, clause);
    }
    private static void WriteFatClause(DynamicILInfo ilInfo, BinaryWriter writer, ExceptionClause clause)
    {
        writer.Write((uint)clause.Kind);
        writer.Write((uint)clause.TryOffset);
        writer.Write((uint)clause.TryLength);
        writer.Write((uint)clause.HandlerOffset);
        writer.Write((uint)clause.HandlerLength);
        WriteClauseToken(ilInfo, writer, clause);
    }
    private static void WriteClauseToken(DynamicILInfo ilInfo, BinaryWriter writer, ExceptionClause clause)
    {
        OpenMode kind = clause.Kind;
        if (kind == OpenMode.Catch)
        {
            uint token = (uint)ilInfo.GetTokenFor(TypeResolver.ResolveType(clause.CatchType).TypeHandle);
            writer.Write(token);
        }
        else if (kind == OpenMode.Filter)
        {
            writer.Write((uint)clause.FilterOffset);
        }
        else
        {
            writer.Write(0);
        }
    }
    private DynamicMethod CreateMethod(string name, Type resultType, Type[] argumentTypes, Type owner)
    {
        DynamicMethod method = null;
        bool hasNoOwner = owner == null;
        if (!hasNoOwner)
        {
            MethodAttributes attributes = MethodAttributes.Static | MethodAttributes.Public;
            method = new DynamicMethod(name, attributes, CallingConventions.Standard, resultType, argumentTypes, owner, false);
        }
        else
        {
            method = new DynamicMethod(name, resultType, argumentTypes, module, true);
        }
        return method;
    }
}
