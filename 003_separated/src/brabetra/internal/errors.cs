using System;

internal static class ExceptionExtensions
{
    internal static string GetError(this Exception ex) => ex.Message;
}
