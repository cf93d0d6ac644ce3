using System;
using System.IO;
using System.Linq;
using System.Reflection;
using KMPJobsLibrary;
using Newtonsoft.Json.Linq;

namespace Example
{
    // The agent's part of one job: Example.exe METHOD ARGUMENT... calls that method of Deployment with the
    // arguments (deploytoMSStore's jobs JSON from a file) and prints what it returns.
    class Program
    {
        static void Main(string[] args)
        {
            MethodInfo method = typeof(Deployment).GetMethod(args[0]);
            object[] values = method.GetParameters().Select((p, i) => p.ParameterType == typeof(object)
                ? JObject.Parse(File.ReadAllText(args[i + 1]))
                : Convert.ChangeType(args[i + 1], p.ParameterType)).ToArray();
            Console.WriteLine(method.Invoke(new Deployment(), values));
        }
    }
}
