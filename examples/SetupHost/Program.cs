// Example: does the installer's part for Setup's custom actions, and no more.
// SetupHost <Method> [args...] creates Setup, calls its public method of that name (static or not) with the
// arguments converted to the parameters' types, and prints what it returns.
using System;
using System.Globalization;
using System.Reflection;
using Talrelor.Deployment.SetupHelper;

namespace SetupHost
{
    internal class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("SetupHost <Method> [args...]");
                return 1;
            }

            int count = args.Length - 1;
            MethodInfo method = Array.Find(typeof(Setup).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static), candidate =>
                candidate.Name == args[0] &&
                count <= candidate.GetParameters().Length &&
                count >= Array.FindAll(candidate.GetParameters(), parameter => !parameter.IsOptional).Length);
            if (method == null)
            {
                Console.Error.WriteLine("Setup has no public method {0} taking {1} arguments", args[0], count);
                return 1;
            }

            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                values[i] = i < count ? Convert.ChangeType(args[i + 1], parameters[i].ParameterType, CultureInfo.InvariantCulture) : parameters[i].DefaultValue;
            }

            object result = method.Invoke(method.IsStatic ? null : new Setup(), values);
            if (method.ReturnType != typeof(void))
            {
                Console.WriteLine(result);
            }

            return 0;
        }
    }
}
