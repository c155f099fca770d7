using System;
using System.Threading;
using Nancy.Bootstrapper;
using Nancy.Hosting.Self;
using Nancy.Hosting.Self.DalnebexCustomisations;
using Nancy.Security;

namespace Nancy.Web {
	/// <summary>
	/// Example: hosts the modules on the project's NancyHost at the URL given on the command line,
	/// with enhanced authentication, and prints each request's method, path and current user.
	/// </summary>
	public static class Program {
		public static void Main(string[] args)
		{
			var url = args.Length > 0 ? args[0] : "http://127.0.0.1:8888/";
			var stop = new ManualResetEventSlim();
			Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };

			using (var host = new NancyHost(new Bootstrapper(), new Uri(url)))
			{
				host.Start();
				Console.WriteLine($"Nancy is listening on {url} (Ctrl+C stops it).");
				stop.Wait();
			}
		}
	}

	public class Bootstrapper : DefaultNancyBootstrapper {
		protected override void ApplicationStartup(IPipelines pipelines)
		{
			EnhancedAuthentication.Enable(pipelines, new EnhancedAuthenticationConfiguration { UserMapper = new UserMapper() });
			pipelines.BeforeRequest.AddItemToEndOfPipeline(context =>
			{
				Console.WriteLine($"{context.Request.Method} {context.Request.Path} user: {context.CurrentUser?.UserName ?? "(none)"}");
				return null;
			});
		}
	}

	/// <summary>
	/// Gives the listener's user name an identity of its own.
	/// </summary>
	public class UserMapper : IEnhancedWinAuthUserMapper {
		public IUserIdentity GetUserFromWindowsUsername(string windowsUserName) => new User { UserName = windowsUserName };
	}

	public class User : IUserIdentity {
		public string UserName { get; set; }
	}
}
