// Does SQL Server's part for the assembly, as EXEC or a function call would: finds the public static
// method of the given name in StoredProcedures, TweetSQL or UserDefinedFunctions, converts each
// argument to its parameter's type (the word null for NULL), invokes it, and prints its output
// parameters and its return value. What the procedure sends through SqlContext.Pipe is printed by
// stubs/SqlClr.
using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.Reflection;

class Example
{
    static int Main(string[] args)
    {
        MethodInfo method = null;
        foreach (Type type in new Type[] { typeof(StoredProcedures), typeof(TweetSQL), typeof(UserDefinedFunctions) })
            method = method ?? (args.Length > 0 ? type.GetMethod(args[0], BindingFlags.Public | BindingFlags.Static) : null);
        if (method == null)
        {
            Console.WriteLine("usage: mono example.exe <procedure or function> [arguments...]");
            return 1;
        }

        ParameterInfo[] parameters = method.GetParameters();
        object[] values = new object[parameters.Length];
        int next = 1;
        foreach (ParameterInfo parameter in parameters)
        {
            if (parameter.IsOut)
                continue;
            if (next >= args.Length)
            {
                Console.WriteLine(method.Name + " expects the parameter @" + parameter.Name + ", which was not supplied.");
                return 1;
            }
            values[parameter.Position] = convert(args[next++], parameter.ParameterType);
        }

        object result = method.Invoke(null, values);
        foreach (ParameterInfo parameter in parameters)
        {
            object value = values[parameter.Position];
            if (parameter.IsOut)
                Console.WriteLine("@" + parameter.Name + " = " + (value is SqlXml ? ((SqlXml)value).Value : value ?? "NULL"));
        }
        Console.WriteLine("return: " + Convert.ToString(result, CultureInfo.InvariantCulture));
        return 0;
    }

    static object convert(string text, Type type)
    {
        if (text == "null")
            return type == typeof(SqlInt32) ? SqlInt32.Null : type == typeof(SqlInt64) ? (object)SqlInt64.Null : null;
        if (type == typeof(int))
            return int.Parse(text);
        if (type == typeof(long))
            return long.Parse(text);
        if (type == typeof(SqlInt32))
            return SqlInt32.Parse(text);
        if (type == typeof(SqlInt64))
            return SqlInt64.Parse(text);
        if (type == typeof(DateTime))
            return DateTime.Parse(text, CultureInfo.InvariantCulture);
        return text;
    }
}
