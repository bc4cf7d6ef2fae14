// Example: plays Windows Installer's part for one custom action of the installer.
//   mono RunCustomAction.exe ACTION [NAME=VALUE]...
// creates a session with the given properties, calls the [CustomAction] method named ACTION on CustomActions
// (found by reflection, as Windows Installer finds it in the custom-action assembly), and prints the result,
// the session log and every property afterwards (an exception out of the action fails it, as under DTF). Exit code 0 on Success, 1 otherwise.
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;
using Tordatia.DocumentConverter.Installer.CustomActions;

/// <summary>
/// Runs one [CustomAction] outside Windows Installer and prints its result, log and properties. The
/// exit code is 0 only for Success, so scripts can test it.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: RunCustomAction.exe ACTION [NAME=VALUE]...");
            return 1;
        }

        // The method must be public, static and carry [CustomAction]. Other public static members
        // of CustomActions are refused.
        MethodInfo action = typeof(CustomActions).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);
        if (action == null || action.GetCustomAttributes(typeof(CustomActionAttribute), false).Length == 0)
        {
            Console.Error.WriteLine(string.Format("No custom action '{0}' in CustomActions.", args[0]));
            return 1;
        }

        Dictionary<string, string> properties = new Dictionary<string, string>();
        for (int i = 1; i < args.Length; i++)
        {
            int equals = args[i].IndexOf('=');
            // equals <= 0 rejects both a missing '=' (-1) and an empty name ("=x", index 0). The
            // value may be empty ("A=") or hold more '=' signs. A repeated name keeps its last
            // value.
            if (equals <= 0)
            {
                Console.Error.WriteLine(string.Format("Not NAME=VALUE: '{0}'", args[i]));
                return 1;
            }
            properties[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
        }

        Session session = new Session(properties);
        ActionResult result;
        try
        {
            result = (ActionResult)action.Invoke(null, new object[] { session });
        }
        catch (TargetInvocationException e)
        {
            // As Windows Installer's DTF host: an exception out of a custom action fails it and goes to the log
            session.Log("Exception thrown by custom action:");
            // The action's own exception is the InnerException. TargetInvocationException only
            // records that it was reached through reflection.
            session.Log(e.InnerException.ToString());
            result = ActionResult.Failure;
        }

        Console.WriteLine(string.Format("ActionResult: {0}", result));
        Console.WriteLine("Log:");
        foreach (string line in session.LogLines)
        {
            Console.WriteLine("  " + line);
        }
        Console.WriteLine("Properties:");
        foreach (KeyValuePair<string, string> property in session.Properties)
        {
            Console.WriteLine(string.Format("  {0}={1}", property.Key, property.Value));
        }
        return result == ActionResult.Success ? 0 : 1;
    }
}
