/*
 * Supplies the shared test fixtures: a SQLite model of parents and children, two conversion steps
 * in phases 1 and 2, a Main subclass bound to its own temporary database file, and a helper that
 * captures console output. Tests create a TestMain, optionally fill it, run steps or DefaultMain,
 * and then read the file back through new contexts.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

// Main and the steps write to the console, which the tests read.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talrenia.Common.Conversion.Tests
{
    public class Parent
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }

    public class Child
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
    }

    public class TestDb : DbContext
    {
        public TestDb(DbContextOptions<TestDb> options) : base(options) { }
        public DbSet<Parent> Parents => Set<Parent>();
        public DbSet<Child> Children => Set<Child>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Restrict refuses to delete a parent while a child still points at it, so Children
            // has to be cleared before Parents.
            modelBuilder.Entity<Child>().HasOne<Parent>().WithMany().HasForeignKey(c => c.ParentId).OnDelete(DeleteBehavior.Restrict);
        }

        /// <summary>
        /// Each call opens a new context on the file, so checks see what was committed and not what
        /// some other context is tracking.
        /// </summary>
        public static TestDb Open(string path) => new TestDb(new DbContextOptionsBuilder<TestDb>().UseSqlite("Data Source=" + path).Options);
    }

    /// <summary>
    /// The tests' steps; every test sees both, since Main finds them in this assembly.
    /// </summary>
    [Conversion(TableName = "Parents", Phase = 1, Order = 1)]
    public class ParentsStep : ConversionBase
    {
        public ParentsStep(IServiceProvider serviceProvider) : base(serviceProvider) { }

        /// <summary>
        /// The defaults give parents 1 to 3. Text that does not parse converts to null, which the
        /// insert skips.
        /// </summary>
        public IEnumerable<string> Source { get; set; } = new[] { "1", "2", "3" };
        public Func<string, Parent?> Converter { get; set; } = s => int.TryParse(s, out var id) ? new Parent { Id = id } : null;
        public BatchInsertOptions<string, Parent>? Options { get; set; }
        public bool Simple { get; set; }

        public override Task Convert()
        {
            var db = ServiceProvider.GetRequiredService<DbContext>();
            // Options stays null unless a test sets it, and tests that leave it unset still expect
            // the step's own batch size and counting.
            return Simple ? BatchInsertSimple(db, Source, Converter, Options!) : BatchInsert(db, Source, Converter, Options!);
        }
    }

    [Conversion(TableName = "Children", Phase = 2, Order = 1)]
    public class ChildrenStep : ConversionBase
    {
        public ChildrenStep(IServiceProvider serviceProvider) : base(serviceProvider) { }

        public override Task Convert()
        {
            // Both children refer to parent 1, so Parents must be converted first, which phase 1
            // before phase 2 provides.
            return BatchInsert(ServiceProvider.GetRequiredService<DbContext>(), new[] { "1", "2" }, s => new Child { Id = int.Parse(s), ParentId = 1 });
        }
    }

    public class TestMain : Main
    {
        /// <summary>
        /// A new file name per instance keeps each test's data apart from the others.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".db");
        private readonly bool withDbContext;

        public TestMain(bool withDbContext = true) : base(Array.Empty<string>())
        {
            this.withDbContext = withDbContext;
            // The schema is created here so that Filled, ParentIds and ChildIds work before any
            // services are configured.
            using var db = TestDb.Open(Path);
            db.Database.EnsureCreated();
        }

        /// <summary>
        /// Adds one help line, which MainTests expect after the built-in options.
        /// </summary>
        public override List<string> ExtraOptions() => new List<string> { "/extra - an extra option" };

        public override void ConfigureServices()
        {
            // Leaving the context out lets a test check how Main reports a missing DbContext.
            if (withDbContext)
            {
                ServiceCollection.AddDbContext<DbContext, TestDb>(o => o.UseSqlite("Data Source=" + Path));
            }
            base.ConfigureServices();
        }

        public TestDb Open() => TestDb.Open(Path);

        /// <summary>
        /// A new database whose tables hold rows that no step converts.
        /// </summary>
        public static TestMain Filled()
        {
            // Id 1 clashes with a step's insert unless it is cleared first. Parent 9 and child 9
            // are rows no step writes, so their absence shows that a run cleared the tables.
            var main = new TestMain();
            using var db = main.Open();
            db.Parents.AddRange(new Parent { Id = 1 }, new Parent { Id = 9 });
            db.Children.Add(new Child { Id = 9, ParentId = 9 });
            db.SaveChanges();
            return main;
        }

        public int[] ParentIds() { using var db = Open(); return db.Parents.OrderBy(p => p.Id).Select(p => p.Id).ToArray(); }
        public int[] ChildIds() { using var db = Open(); return db.Children.OrderBy(c => c.Id).Select(c => c.Id).ToArray(); }

        /// <summary>
        /// Runs DefaultMain with the arguments and returns what it printed.
        /// </summary>
        public Task<string> Run(params string[] args) => Output.Of(() => DefaultMain(args));
    }

    public static class Output
    {
        /// <summary>
        /// Console output goes to a StringWriter and is restored in finally, even if the action
        /// throws. CRLF becomes LF, so expected strings can use \n on every platform.
        /// </summary>
        public static async Task<string> Of(Func<Task> action)
        {
            var original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                await action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return writer.ToString().Replace("\r\n", "\n");
        }
    }
}
