namespace Talrenia.Common.Conversion.Tests
{
    public class MainTests
    {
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
        public async Task PhaseClearsLaterTablesFirstThenRefillsFromThatPhaseOn()
        {
            var main = new TestMain();
            main.Fill();

            var output = await main.Run("/phase:1");

            Assert.Equal(
                "Deleting Children\nDeleting Parents\n" +
                "Converting Parents\nParent 3 processed 100% (3 of 3)\n" +
                "Converting Children\nChild 2 processed 100% (2 of 2)\n", output);
            Assert.Equal(new[] { 1, 2, 3 }, main.ParentIds());
            Assert.Equal(new[] { 1, 2 }, main.ChildIds());
        }
    }
}
