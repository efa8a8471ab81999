/*
 * Runs TestMain's DefaultMain with various arguments and compares the printed text and the
 * resulting rows. With no arguments it prints the options and the steps grouped by phase. /all,
 * /phase and /tables delete the chosen tables from the last phase back, then convert forward. Each
 * test uses a fresh or Filled database, so leftover rows show what a run cleared.
 */
namespace Talrenia.Common.Conversion.Tests
{
    public class MainTests
    {
        /// <summary>
        /// Three default parents and two children produce these final progress lines.
        /// </summary>
        private const string ConvertParents = "Converting Parents\nParent 3 processed 100% (3 of 3)\n";
        private const string ConvertChildren = "Converting Children\nChild 2 processed 100% (2 of 2)\n";

        [Fact]
        public async Task NoArgumentPrintsOptionsThenStepsByPhase()
        {
            var output = await new TestMain().Run();

            Assert.Equal(
                "Options:\n" +
                "  /all - Run all tables in all phases\n" +
                "  /phase:X - Run only phase X of the conversion\n" +
                "  /phase:X-Y - Run only phases X to Y of the conversion\n" +
                "  /tables:TableName1,TableName2,TableName3 - Run only the conversion for the specified tables, separated by comma.\n" +
                "  /extra - an extra option\n" +
                "\n" +
                "Phase 1\n  Parents\n" +
                "Phase 2\n  Children\n", output);
        }

        [Fact]
        public async Task AllClearsFromTheLastPhaseThenConvertsPhaseByPhase()
        {
            var main = TestMain.Filled();

            var output = await main.Run("/all");

            Assert.Equal(
                "Running phases 1 to 2\n" +
                "Deleting phase 2\nDeleting Children\nDeleting phase 1\nDeleting Parents\n" +
                "Converting phase 1\n" + ConvertParents +
                "Converting phase 2\n" + ConvertChildren, output);
            // Parent 9 and child 9 from Filled are gone, which shows that both tables were cleared
            // before converting.
            Assert.Equal(new[] { 1, 2, 3 }, main.ParentIds());
            Assert.Equal(new[] { 1, 2 }, main.ChildIds());
        }

        [Fact]
        public async Task PhaseClearsLaterTablesFirstThenRefillsFromThatPhaseOn()
        {
            var main = TestMain.Filled();

            var output = await main.Run("/phase:1");

            // A single phase prints no phase headers, yet it still deletes and refills every later
            // phase as well.
            Assert.Equal("Deleting Children\nDeleting Parents\n" + ConvertParents + ConvertChildren, output);
            Assert.Equal(new[] { 1, 2, 3 }, main.ParentIds());
            Assert.Equal(new[] { 1, 2 }, main.ChildIds());

            // A range runs each of its phases once.
            Assert.Equal(
                "Deleting phase 2\nDeleting Children\nDeleting phase 1\nDeleting Parents\n" +
                "Converting phase 1\n" + ConvertParents + "Converting phase 2\n" + ConvertChildren,
                await TestMain.Filled().Run("/phase:1-2"));
        }

        [Fact]
        public async Task PhaseWithOrderSkipsEarlierStepsOfThatPhaseOnly()
        {
            var main = TestMain.Filled();
            main.ConfigureServices();

            // RunPhase(1, 2) starts at order 2 of phase 1. Parents has order 1, so it is neither
            // cleared nor refilled and parents 1 and 9 stay, while later phases run in full.
            var output = await Output.Of(() => main.RunPhase(1, 2));

            Assert.Equal("Deleting Children\n" + ConvertChildren, output);
            Assert.Equal(new[] { 1, 9 }, main.ParentIds());
        }

        [Fact]
        public async Task TablesMatchAnyCaseSkipUnknownNamesAndClearInReverse()
        {
            var main = TestMain.Filled();

            // Names match in any case and unknown ones are ignored. The argument order does not
            // matter: Children is deleted before Parents and converted after it.
            var output = await main.Run("/tables:nope,children,PARENTS");

            Assert.Equal("Running tables\nDeleting Children\nDeleting Parents\n" + ConvertParents + ConvertChildren, output);
            Assert.Equal(new[] { 1, 2, 3 }, main.ParentIds());
        }

        [Fact]
        public async Task ArgumentsRunOneModeByPrecedenceElseHelp()
        {
            // /all wins over /phase and /phase wins over /tables. Of two /tables only the last one
            // counts, and an unparsable phase falls back to the help text.
            Assert.StartsWith("Running phases 1 to 2\n", await TestMain.Filled().Run("/tables:Parents", "/phase:2", "/all"));
            Assert.Equal("Deleting Children\n" + ConvertChildren, await TestMain.Filled().Run("/tables:Parents", "/phase:2"));
            Assert.Equal("Running tables\nDeleting Children\n" + ConvertChildren, await TestMain.Filled().Run("/tables:Parents", "/tables:Children"));
            Assert.StartsWith("Options:\n", await new TestMain().Run("/phase:x"));
        }

        [Fact]
        public async Task MissingDbContextIsReportedAndHelpStillRuns()
        {
            var output = await new TestMain(withDbContext: false).Run();

            // The missing context is reported first, and the help still lists every step by phase.
            Assert.StartsWith("No DbContext is configured. Please add a DbContext for the destination database.\nOptions:\n", output);
            Assert.EndsWith("Phase 2\n  Children\n", output);
        }
    }
}
