/*
 * Defines the example's target tables: customers with a capped name, and orders that refer to a
 * customer, both reached through one context.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace Example
{
    public class Customer
    {
        /// <summary>
        /// The customers conversion cuts names to this same limit, so the text it writes fits the
        /// MaxLength column.
        /// </summary>
        public const int NameLength = 40;

        public int Id { get; set; }
        [MaxLength(NameLength)]
        public string Name { get; set; } = "";
    }

    public class Order
    {
        public int Id { get; set; }
        public int CustomerId { get; set; }
        public Customer? Customer { get; set; }
        public DateTime Date { get; set; }
    }

    public class TargetContext : DbContext
    {
        public TargetContext(DbContextOptions<TargetContext> options) : base(options) { }

        public DbSet<Customer> Customers => Set<Customer>();
        public DbSet<Order> Orders => Set<Order>();
    }
}
