using Microsoft.EntityFrameworkCore;

namespace Talrenia.Common.Conversion.Tests
{
    public class BatchInsertTests
    {
        private static ParentsStep NewStep(TestMain main)
        {
            main.ConfigureServices();
            return (ParentsStep)main.GetConversion(typeof(ParentsStep));
        }

        private static async Task<AggregateException> Failure(ParentsStep step)
        {
            var run = Task.Run(step.Convert);
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(20))));
            return await Assert.ThrowsAsync<AggregateException>(() => run);
        }

        [Fact]
        public async Task AFailureInReadConvertOrInsertIsRaisedAndNeverHangs()
        {
            var main = new TestMain();
            main.Fill();
            var rows = Enumerable.Range(10, 200).Select(i => i.ToString()).ToList();

            var step = NewStep(main);
            step.BatchSize = 2;
            step.Source = rows;
            step.Converter = s => { Thread.Sleep(1); throw new InvalidOperationException("convert"); };
            Assert.Contains((await Failure(step)).Flatten().InnerExceptions, e => e.Message == "convert");

            step = NewStep(main);
            step.BatchSize = 2;
            step.Source = rows.Prepend("1");
            Assert.Contains((await Failure(step)).Flatten().InnerExceptions, e => e is DbUpdateException);

            step = NewStep(main);
            step.BatchSize = 2;
            step.Source = rows.Select(s => s != "100" ? s : throw new IOException("read"));
            step.Options = new BatchInsertOptions<string, Parent> { SkipCount = true };
            Assert.Contains((await Failure(step)).Flatten().InnerExceptions, e => e.Message == "read");
        }
    }
}
