/*
 * Registers the example's SQLite target as the DbContext service, lets the base setup run, then
 * creates the target schema if it is missing, through a short-lived scope.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.Common.Conversion;

namespace Example
{
    public class ExampleMain : Main
    {
        public ExampleMain(string[] args) : base(args) { }

        public override void ConfigureServices()
        {
            ServiceCollection.AddDbContext<DbContext, TargetContext>(o => o.UseSqlite(Configuration!.GetConnectionString("Target")));
            base.ConfigureServices();
            // ServiceProvider is read only after the base call. The scope disposes the context
            // once the tables exist.
            using var scope = ServiceProvider!.CreateScope();
            scope.ServiceProvider.GetRequiredService<DbContext>().Database.EnsureCreated();
        }
    }
}
