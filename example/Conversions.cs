using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.Common.Conversion;

namespace Example
{
    public static class Csv
    {
        /// <summary>
        /// The fields of each line after the header, from the file that the setting names; a
        /// relative path is taken from the program's own folder.
        /// </summary>
        public static IEnumerable<string[]> Read(IConfiguration configuration, string key)
        {
            var path = Path.Combine(AppContext.BaseDirectory, configuration[key]!);
            return File.ReadLines(path).Skip(1).Select(line => line.Split(','));
        }
    }

    [Conversion(TableName = "Customers", Phase = 1, Order = 1)]
    public class CustomersConversion : ConversionBase
    {
        private readonly IConfiguration configuration;

        public CustomersConversion(IServiceProvider serviceProvider, IConfiguration configuration) : base(serviceProvider)
        {
            this.configuration = configuration;
        }

        public override Task Convert()
        {
            return BatchInsert(ServiceProvider.GetRequiredService<DbContext>(), Csv.Read(configuration, "Source:Customers"),
                f => new Customer { Id = int.Parse(f[0]), Name = f[1].TakeLeft(Customer.NameLength)! });
        }
    }

    [Conversion(TableName = "Orders", Phase = 2, Order = 1)]
    public class OrdersConversion : ConversionBase
    {
        private readonly IConfiguration configuration;

        public OrdersConversion(IServiceProvider serviceProvider, IConfiguration configuration) : base(serviceProvider)
        {
            this.configuration = configuration;
        }

        public override Task Convert()
        {
            return BatchInsert(ServiceProvider.GetRequiredService<DbContext>(), Csv.Read(configuration, "Source:Orders"), f =>
            {
                // An order whose date is no date is left out.
                var date = f[2].ToDateTime();
                return date == null ? null : new Order { Id = int.Parse(f[0]), CustomerId = int.Parse(f[1]), Date = date.Value };
            });
        }
    }
}
