// The start: a short console client. Usage: Example <login URL> <user> <password>, e.g. tcp://localhost:8085/wcf/LoginService
using System;
using System.Threading;
using PELDEBEX.Client.Access.Login;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Default.EventArgs;
using PELDEBEX.Client.Global;

namespace PELDEBEX.Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Subscribed before anything connects, so no later status event is missed. The handler
            // casts, so anything raised under this name must be ConnectionStatusEventArgs.
            ModuleInfoCollection.DefaultModule.SubscribeEvent(GlobalConstants.ConnectionStatusEvent, (sender, e) =>
                Console.WriteLine("ConnectionStatusEvent: {0} {1}", ((ConnectionStatusEventArgs)e).Status, ((ConnectionStatusEventArgs)e).Message));

            var clientLogin = ClientLogin.InstanceOf();
            clientLogin.SetServerUrl(args[0]);
            // Fewer than three command-line arguments throws IndexOutOfRangeException at the first
            // missing one.
            var loggedIn = clientLogin.Login(args[1], "Example", args[2], null, null, out var workingUrl, out var userId, out var message);
            Console.WriteLine("Login: {0}, message \"{1}\", working URL {2}, user id {3}", loggedIn, message, workingUrl, userId);
            if (!loggedIn)
            {
                return;
            }

            // Set only after a successful login, so the waiting ping thread never starts after a
            // failed one. The sleep then keeps the process up for three seconds before the session
            // is replaced.
            Global.IsFinishedLoading = true;
            Thread.Sleep(3000);
            Console.WriteLine("Relogin: {0}", SessionManager.Instance.Relogin());
            clientLogin.Logout();
            // Once the session is gone, GetSessionId gives Guid.Empty, as the tests check after
            // Logout.
            Console.WriteLine("Logout: session id now {0}", SessionManager.Instance.GetSessionId(workingUrl));
            SessionManager.Instance.Close(true);
            Console.WriteLine("Closed");
        }
    }
}
