/*
 * Drives a command-line data conversion. The constructor loads configuration from appsettings.json
 * and environment variables. DefaultMain then builds the service provider, turns the arguments
 * into a list of async actions and runs them in order until one returns false. Conversions are the
 * ConversionBase types found by TypeLoader, each required to carry a ConversionAttribute and
 * sorted by phase and then order. Targets are cleared in reverse order before being converted
 * forward. Each conversion instance is created in its own DI scope, with its progress events
 * printed to the console.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Talrenia.Common.Helpers;

namespace Talrenia.Common.Conversion
{
    public class Main
    {
        public virtual bool RunAllTables { get; set; }
		public IConfiguration? Configuration { get; set; } 
		public IServiceProvider? ServiceProvider { get; private set; }
        public ServiceCollection ServiceCollection { get; set; } = new ServiceCollection();

		private string LastMessage = "";

        public Main(string[] args)
        {
            Configuration = Configure(args);
        }
		public virtual void ConfigureServices()
		{
			ServiceCollection.AddSingleton(Configuration);
			// The provider is built from the collection as it stands now, so registrations a
			// subclass adds must come before this line.
			ServiceProvider = ServiceCollection.BuildServiceProvider();
		}
		public virtual IConfiguration Configure(string[] args)
		{
			var builder = new ConfigurationBuilder()
				.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
				.AddEnvironmentVariables();
			return builder.Build();
		}

		public virtual async Task DefaultMain(string[] args)
		{
			ConfigureServices();
			ValidateServices();
			var actions = ParseArgs(args);
			foreach (var action in actions)
			{
				// Only DisplayHelp returns false, so printing help ends the run. The other actions
				// return true and the next one runs.
				if (!await action())
					break;
			}
		}

		public virtual bool ValidateServices()
		{
			if (ServiceProvider == null) 
			{
				Console.WriteLine("ServiceProvider is not set. Please call ConfigureServices() before running the conversion.");
				return false;
			}
			var ctx = ServiceProvider.GetService<DbContext>();
			if (ctx == null)
			{
				Console.WriteLine("No DbContext is configured. Please add a DbContext for the destination database.");
				return false;
			}
			return true;

		}

		public virtual IEnumerable<Func<Task<bool>>> ParseArgs(string[] args)
		{
			List<Func<Task<bool>>> actions = new List<Func<Task<bool>>>();
			// Starting at the extremes lets the first parsed value set both bounds, and further
			// /phase arguments only widen the range. For example, /phase:2 plus /phase:4-5 gives 2
			// to 5.
			int phase = int.MaxValue;
			int phasemax = int.MinValue;
			List<string> tables = new List<string>();
			foreach (var arg in args)
			{
				if (arg.StartsWith("/phase:", StringComparison.InvariantCultureIgnoreCase))
				{
					var phases = arg.Split(':');
					if (phases.Length > 1)
					{
						// "/phase:3-5" splits into "3" and "5". Any other shape, or text that is
						// not a number, is ignored.
						var ph = phases[1].Split('-');
						if (ph.Length == 1)
						{
							if (int.TryParse(ph[0], out var p))
							{
								phase = Math.Min(p, phase);
								phasemax = Math.Max(p, phasemax);
							}
						}
						else if (ph.Length == 2)
						{
							if (int.TryParse(ph[0], out var p) && int.TryParse(ph[1], out var p2))
							{
								phase = Math.Min(p, phase);
								phasemax = Math.Max(p2, phasemax);
							}
						}

					}
				}
				else if (arg.StartsWith("/tables:", StringComparison.InvariantCultureIgnoreCase))
				{
					var tb = arg.Split(':');
					if (tb.Length > 1)
					{
						// A later /tables argument replaces the list from an earlier one, and each
						// name is trimmed.
						tables = tb[1].Split(',').Select(a => a.Trim()).ToList();
					}
				}
				else if (arg.StartsWith("/all", StringComparison.InvariantCultureIgnoreCase))
				{
					RunAllTables = true;
				}
			}
			// The checks follow a fixed precedence: /all, then a phase or range, then tables, and
			// help only when nothing usable was given.
			if (RunAllTables)
			{
				actions.Add(RunAllPhases);
			}
			else if (phase == phasemax)
			{
				// A single phase goes to RunPhase, which deletes and reconverts that phase and
				// every later one, not just the named phase.
				actions.Add(async () => await RunPhase(phase));
			}
			else if (phase != int.MaxValue)
			{
				// A range clears its phases from the last to the first, then converts each in order,
				// and stops at its end.
				for (int i = phasemax; i >= phase; i--)
				{
					// The loop variable is copied because closures made in a C# for loop share one
					// variable. Without the copy, every lambda would see its final value.
					int current = i;
					actions.Add(async () => { await DeletePhase(current); return true; });
				}
				for (int i = phase; i <= phasemax ; i++)
				{
					int current = i;
					actions.Add(async () => { await ConvertPhase(current); return true; });
				}
			}
			else if (tables.Count > 0)
			{
				actions.Add(async () => await RunTables(tables));
			}
			else
			{
				actions.Add(DisplayHelp);
			}
			return actions;
		}
		public virtual List<string> ExtraOptions() => new List<string>();

        public virtual Task<bool> DisplayHelp()
		{
			Console.WriteLine("Options:");
			Console.WriteLine("  /all - Run all tables in all phases");
			Console.WriteLine("  /phase:X - Run only phase X of the conversion");
			Console.WriteLine("  /phase:X-Y - Run only phases X to Y of the conversion");
			Console.WriteLine("  /tables:TableName1,TableName2,TableName3 - Run only the conversion for the specified tables, separated by comma.");
			foreach (var opt in ExtraOptions())
			{
				Console.WriteLine("  " + opt);
			}
			Console.WriteLine();
			var conversions = GetConversions();
			// Phase headings are listed in ascending order, with each phase's tables sorted by
			// Order beneath them.
			var phases = conversions.Select(a => a.Attribute.Phase).Distinct().OrderBy(a => a).ToList();
			foreach (var ph in phases)
			{
				Console.WriteLine("Phase " + ph.ToString());
				foreach (var conversion in conversions.Where(a => a.Attribute.Phase == ph).OrderBy(a => a.Attribute.Order))
				{
					Console.WriteLine("  " + conversion.TableName);
				}
			}
			// Returning false stops DefaultMain after the help is printed.
			return Task.FromResult(false);
		}
		public virtual async Task<bool> RunAllPhases()
		{
			// With no conversions found, phases is empty and Min() throws
			// InvalidOperationException.
			List<int> phases = GetConversions().Select(a => a.Attribute.Phase).Distinct().OrderBy(a => a).ToList();
			List<int> deleteOrder = phases.OrderByDescending(a => a).ToList();
			Console.WriteLine("Running phases " + phases.Min().ToString() + " to " + phases.Max().ToString() );
			foreach (var phase in deleteOrder )
			{
				await DeletePhase(phase);
			}
			foreach (var phase in phases)
			{
				await ConvertPhase(phase);
			}
			return true;
		}

		public virtual async Task<bool> RunPhase(int Phase, int? Order = null)
		{
			// All phases at or after the given one are selected. With Order set, only the starting
			// phase is trimmed. For example, Phase 2 with Order 3 skips phase 2's orders 1 and 2
			// but keeps all of phase 3.
			var conversions = GetConversions().Where(a => a.Attribute.Phase >= Phase).ToList();
			if (Order != null)
			{
				conversions = conversions.Where(a => (a.Attribute.Phase == Phase && a.Attribute.Order >= Order) || a.Attribute.Phase != Phase).ToList();
			}
			// Deletion runs from the highest phase and order down, the reverse of conversion
			// order.
			foreach (var c in conversions.OrderByDescending(a => a.Attribute.Phase).ThenByDescending(a => a.Attribute.Order))
			{
				Console.WriteLine("Deleting " + c.TableName);
				using (var instance = GetConversion(c.Type))
				{
					await instance.BeforeDelete();
					await instance.Delete();
					await instance.AfterDelete();
				}
			}
			// GetConversions already sorts by phase and then order, so this loop converts in
			// forward order.
			foreach (var c in conversions)
			{
				Console.WriteLine("Converting " + c.TableName);
				using (var instance = GetConversion(c.Type))
				{
					await instance.BeforeConvert();
					await instance.Convert();
					await instance.AfterConvert();
				}
			}
			return true;
		}
		public virtual async Task<bool> RunTables(List<string> tables)
		{
			// Names are matched case-insensitively against TableName, and names with no matching
			// conversion are silently ignored.
			List<ConversionInfo> tableConversions = GetConversions().Where(a => tables.Contains(a.TableName, StringComparer.InvariantCultureIgnoreCase)).OrderBy(a => a.Attribute.Phase).ThenBy(a => a.Attribute.Order).ToList();
			Console.WriteLine("Running tables");
			var deleteOrder = tableConversions.OrderByDescending(a => a.Attribute.Phase).ThenByDescending(a => a.Attribute.Order).ToList();
			foreach (var c in deleteOrder)
			{
				Console.WriteLine("Deleting " + c.TableName);
				using (var instance = GetConversion(c.Type))
				{
					await instance.BeforeDelete();
					await instance.Delete();
					await instance.AfterDelete();
				}
			}
			foreach (var c in tableConversions)
			{
				Console.WriteLine("Converting " + c.TableName);
				using (var instance = GetConversion(c.Type))
				{
					await instance.BeforeConvert();
					await instance.Convert();
					await instance.AfterConvert();
				}
			}
			return true;
		}
		public virtual async Task DeletePhase(int Phase)
		{
			// Within a phase, higher orders are deleted first.
			var conversions = GetConversions().Where(a => a.Attribute.Phase == Phase).OrderByDescending(a => a.Attribute.Order).ToList();
			Console.WriteLine("Deleting phase " + Phase.ToString() );
			foreach (var c in conversions)
			{
				Console.WriteLine("Deleting " + c.TableName);
				using (var instance = GetConversion(c.Type))
				{
					await instance.BeforeDelete();
					await instance.Delete();
					await instance.AfterDelete();
				}
			}
		}
		public virtual async Task ConvertPhase(int Phase)
		{
			var conversions = GetConversions().Where(a => a.Attribute.Phase == Phase).OrderBy(a => a.Attribute.Order).ToList();
			Console.WriteLine("Converting phase " + Phase.ToString() );
			foreach (var c in conversions)
			{
				Console.WriteLine("Converting " + c.TableName );
				using (var instance = GetConversion(c.Type))
				{
					await instance.BeforeConvert();
					await instance.Convert();
					await instance.AfterConvert();
				}
			}
		}

		public virtual void ProgressChanged(object? sender, ProgressEventArgs e)
		{
			string msg = e.Message + " " + e.Percent.ToString() + "%";
			if (e.Total > 0)
			{
				msg += " (" + e.Current.ToString() + " of " + e.Total.ToString() + ")";
			}
			// Identical consecutive messages are dropped. For example, several events that all
			// round down to 42% of the same count print once.
			if (msg == LastMessage)
			{
				return;
			}
			Console.WriteLine(msg);
			LastMessage = msg;
		}

		public virtual List<ConversionInfo> GetConversions()
		{
			// This fails early when ConfigureServices has not run yet.
			if (ServiceProvider == null)
			{
				throw new Exception("ServiceProvider is not set");
			}
			var conversions = TypeLoader.Instance.FindImplementingTypes<ConversionBase>();
			List<ConversionInfo> converters = new List<ConversionInfo>();
			foreach (var conversion in conversions)
			{
				var attr = conversion.GetCustomAttribute<ConversionAttribute>();
				if (attr == null)
				{
					// Every ConversionBase type found must carry the attribute. One missing
					// attribute aborts the whole listing.
					throw new Exception("Conversion class " + conversion.Name + " does not have a ConversionAttribute");
				}
				converters.Add(new ConversionInfo(conversion, attr));
			}
			converters = converters.OrderBy(a => a.Attribute.Phase).ThenBy(a => a.Attribute.Order).ToList();

			return converters;
		}

		public ConversionBase GetConversion(Type type)
		{
			if (ServiceProvider == null)
			{
				throw new Exception("ServiceProvider is not set");
			}
			// Each conversion gets its own DI scope, so scoped services like the DbContext are not
			// shared between steps. Disposing the conversion disposes its scope.
			var scope = ServiceProvider.CreateScope();
            // ActivatorUtilities fills the constructor's parameters from the scope's provider. The
            // `as` cast gives null for a type that is not a ConversionBase.
            var convert = ActivatorUtilities.CreateInstance(scope.ServiceProvider, type) as ConversionBase;
			if (convert == null)
			{
				throw new Exception("Could not create instance of " + type.Name);
			}
			// The conversion holds its scope so that disposing the conversion can dispose the
			// scope.
			convert.Scope = scope;
			// Nothing ever unsubscribes this handler.
			convert.ProgressChanged += ProgressChanged;
			return convert;
		}
	}
}
