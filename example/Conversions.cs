using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.Common.Conversion;

namespace Example
{
    /// <summary>
    /// A step that reads the CSV file that a setting names.
    /// </summary>
    public abstract class CsvConversion : ConversionBase
    {
        private readonly IConfiguration configuration;

        protected CsvConversion(IServiceProvider serviceProvider, IConfiguration configuration) : base(serviceProvider)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// The fields of each line after the header; a relative path is taken from the program's
        /// own folder.
        /// </summary>
        protected IEnumerable<string[]> ReadCsv(string key)
        {
            var path = Path.Combine(AppContext.BaseDirectory, configuration[key]!);
            return File.ReadLines(path).Skip(1).Select(line => line.Split(','));
        }
    }

    [Conversion(TableName = "Customers", Phase = 1, Order = 1)]
    public class CustomersConversion : CsvConversion
    {
        public CustomersConversion(IServiceProvider serviceProvider, IConfiguration configuration) : base(serviceProvider, configuration) { }

        public override Task Convert()
        {
            return BatchInsert(ServiceProvider.GetRequiredService<DbContext>(), ReadCsv("Source:Customers"),
                f => new Customer { Id = int.Parse(f[0]), Name = f[1].TakeLeft(Customer.NameLength)! });
        }
    }

    [Conversion(TableName = "Orders", Phase = 2, Order = 1)]
    public class OrdersConversion : CsvConversion
    {
        public OrdersConversion(IServiceProvider serviceProvider, IConfiguration configuration) : base(serviceProvider, configuration) { }

        public override Task Convert()
        {
            return BatchInsert(ServiceProvider.GetRequiredService<DbContext>(), ReadCsv("Source:Orders"), f =>
            {
                // An order whose date is no date is left out.
                var date = f[2].ToDateTime();
                return date == null ? null : new Order { Id = int.Parse(f[0]), CustomerId = int.Parse(f[1]), Date = date.Value };
            });
        }
    }
}
