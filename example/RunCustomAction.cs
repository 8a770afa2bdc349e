// Does the installer's part: RunCustomAction.exe ACTION [NAME=VALUE ...] sets each NAME=VALUE as a
// property of a new session and calls the custom action named ACTION with it, as Windows Installer does.
using System;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

public static class RunCustomAction
{
    [STAThread]
    public static int Main(string[] args)
    {
        MethodInfo action = args.Length == 0 ? null
            : typeof(CustomActions.CustomActions).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);
        if (action == null || !action.IsDefined(typeof(CustomActionAttribute)))
        {
            Console.Error.WriteLine("usage: RunCustomAction.exe ACTION [NAME=VALUE ...]");
            return 2;
        }
        var session = new Session();
        for (int i = 1; i < args.Length; i++)
        {
            int equals = args[i].IndexOf('=');
            session[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
        }
        var result = (ActionResult)action.Invoke(null, new object[] { session });
        Console.WriteLine("Result: " + result);
        return result == ActionResult.Success ? 0 : 1;
    }
}
