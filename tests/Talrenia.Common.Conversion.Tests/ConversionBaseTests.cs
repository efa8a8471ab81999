/*
 * Exercises ConversionBase through the ParentsStep and ChildrenStep fixtures. The tests cover
 * batch sizes, skipping null results, failures raised from reading, converting or inserting, the
 * progress lines and total, per-batch commits in simple mode, and table deletion. Each step is
 * resolved from the test's own Main after ConfigureServices, so it writes to that Main's database
 * file, and the results are read back through fresh contexts.
 */
using Microsoft.EntityFrameworkCore;

namespace Talrenia.Common.Conversion.Tests
{
    public class ConversionBaseTests
    {
        /// <summary>
        /// Reports a total of 10 while holding only three items, so the printed percentage shows
        /// whether the total came from SlowCount rather than from counting the items.
        /// </summary>
        private class SlowSource : List<string>, ISlowCount
        {
            public int SlowCount() => 10;
        }

        /// <summary>
        /// ConfigureServices runs before GetConversion, because the step needs the services it sets
        /// up, including the DbContext.
        /// </summary>
        private static T NewStep<T>(TestMain main) where T : ConversionBase
        {
            main.ConfigureServices();
            return (T)main.GetConversion(typeof(T));
        }

        private static async Task<AggregateException> Failure(ParentsStep step)
        {
            // The step runs on the thread pool and must end within 20 seconds. A hang fails
            // Assert.Same instead of blocking the whole run, and the failure is expected as an
            // AggregateException that callers flatten.
            var run = Task.Run(step.Convert);
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(20))));
            return await Assert.ThrowsAsync<AggregateException>(() => run);
        }

        [Fact]
        public async Task BatchInsertSkipsNullsAndInsertsInBatchesOfTheOptionElseTheStepSize()
        {
            var main = new TestMain();
            var batches = new List<int>();
            var step = NewStep<ParentsStep>(main);
            // Six items, and x converts to null, so five parents are inserted. The option's size
            // of 2 overrides the step's 3, giving batches of 2, 2 and 1. The second run sets no
            // option size, so the step's 3 gives 3 and 2.
            step.BatchSize = 3;
            step.Source = new[] { "1", "x", "2", "3", "4", "5" };
            step.Options = new BatchInsertOptions<string, Parent> { BatchSize = 2, AfterInsert = batch => { batches.Add(batch.Count); return Task.CompletedTask; } };

            await step.Convert();

            Assert.Equal(new[] { 2, 2, 1 }, batches);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, main.ParentIds());

            batches.Clear();
            step = NewStep<ParentsStep>(main);
            step.BatchSize = 3;
            step.Source = new[] { "6", "7", "8", "9", "10" };
            step.Options = new BatchInsertOptions<string, Parent> { AfterInsert = batch => { batches.Add(batch.Count); return Task.CompletedTask; } };
            await step.Convert();
            Assert.Equal(new[] { 3, 2 }, batches);
        }

        [Fact]
        public async Task AFailureInReadConvertOrInsertIsRaisedAndNeverHangs()
        {
            var main = TestMain.Filled();
            // Ids 10 to 209 in batches of two give a hundred batches, so each failure occurs with
            // much of the source still unread.
            var rows = Enumerable.Range(10, 200).Select(i => i.ToString()).ToList();

            var step = NewStep<ParentsStep>(main);
            step.BatchSize = 2;
            step.Source = rows;
            // Every conversion throws, and the error must surface with its own message.
            step.Converter = s => { Thread.Sleep(1); throw new InvalidOperationException("convert"); };
            Assert.Contains((await Failure(step)).Flatten().InnerExceptions, e => e.Message == "convert");

            step = NewStep<ParentsStep>(main);
            step.BatchSize = 2;
            // Prepending id 1, which Filled already holds, makes an insert fail with a database
            // error.
            step.Source = rows.Prepend("1");
            Assert.Contains((await Failure(step)).Flatten().InnerExceptions, e => e is DbUpdateException);

            step = NewStep<ParentsStep>(main);
            step.BatchSize = 2;
            // Reading item 100 throws. With SkipCount the source is not counted beforehand, so the
            // error has to come out of the conversion run itself.
            step.Source = rows.Select(s => s != "100" ? s : throw new IOException("read"));
            step.Options = new BatchInsertOptions<string, Parent> { SkipCount = true };
            Assert.Contains((await Failure(step)).Flatten().InnerExceptions, e => e.Message == "read");
        }

        [Fact]
        public async Task TheTotalComesFromISlowCountOrIsSkipped()
        {
            var main = new TestMain();
            var step = NewStep<ParentsStep>(main);
            step.Source = new SlowSource { "1", "2", "3" };
            // 3 of 10 prints as 30%, which shows the total was taken from SlowCount.
            Assert.EndsWith(" 30% (3 of 10)\n", await Output.Of(step.Convert));

            step = NewStep<ParentsStep>(main);
            step.Source = new[] { "4", "5", "6" };
            step.Options = new BatchInsertOptions<string, Parent> { SkipCount = true };
            // With no total, only the processed count and 0% are printed.
            Assert.Equal("Parent 3 processed 0%\n", await Output.Of(step.Convert));
        }

        [Fact]
        public async Task ProgressPrintsEachIncrementWithEtaAndDropsARepeatedLine()
        {
            var step = NewStep<ParentsStep>(new TestMain());
            // With an increment of 2 over four items, an ETA line is expected at 2 of 4 and a
            // single final line at 4 of 4. The increment line for 4 is not printed a second time.
            step.ProgressIncrement = 2;
            step.Source = new[] { "1", "2", "3", "4" };

            var output = await Output.Of(step.Convert);

            Assert.Matches(@"^Parent ETA: \d\d:\d\d:\d\d 50% \(2 of 4\)\nParent 4 processed 100% \(4 of 4\)\n$", output);
        }

        [Fact]
        public async Task SimpleInsertCommitsEachBatchAndSkipsNulls()
        {
            var main = TestMain.Filled();
            var step = NewStep<ParentsStep>(main);
            // Nulls skipped, the batches of two are [2, 3] and [4, 1]. The second batch clashes on
            // id 1, so 2 and 3 stay committed and 4 is lost with its batch.
            step.Simple = true;
            step.BatchSize = 2;
            step.Source = new[] { "2", "x", "3", "4", "1" };

            await Assert.ThrowsAsync<DbUpdateException>(step.Convert);

            Assert.Equal(new[] { 1, 2, 3, 9 }, main.ParentIds());
        }

        [Fact]
        public async Task DeleteClearsTheTableOnSqlite()
        {
            var main = TestMain.Filled();

            // Filled holds child 9, so Delete must actually empty the Children table on SQLite.
            await NewStep<ChildrenStep>(main).Delete();

            Assert.Empty(main.ChildIds());
        }
    }
}
