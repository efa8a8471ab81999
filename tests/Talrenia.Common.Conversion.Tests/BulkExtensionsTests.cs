/*
 * Checks the retryable bulk insert and update extensions on a SQLite test file. A call that
 * succeeds commits every row, and a call that fails part-way commits none of its rows.
 */
using Microsoft.EntityFrameworkCore;
using Talrenia.Common.Conversion.BulkExtensions;

namespace Talrenia.Common.Conversion.Tests
{
    public class BulkExtensionsTests
    {
        [Fact]
        public async Task RetryableInsertAndUpdateCommitEveryRow()
        {
            var main = new TestMain();
            using var db = main.Open();

            await db.BulkInsertRetryableAsync(new List<Parent> { new Parent { Id = 1 }, new Parent { Id = 2 } });
            // The empty lambda selects the overload that takes a configuration action, so both
            // overloads are exercised.
            await db.BulkUpdateRetryableAsync(new List<Parent> { new Parent { Id = 1, Name = "a" }, new Parent { Id = 2, Name = "b" } }, config => { });

            using var check = main.Open();
            Assert.Equal(new[] { "a", "b" }, check.Parents.OrderBy(p => p.Id).Select(p => p.Name).ToArray());
        }

        [Fact]
        public async Task RetryableInsertAndUpdateThatFailCommitNoRow()
        {
            var main = TestMain.Filled();
            using var db = main.Open();

            // Id 1 already exists in Filled, so the second row clashes, and id 2 must not remain
            // afterwards.
            await Assert.ThrowsAnyAsync<DbUpdateException>(() => db.BulkInsertRetryableAsync(new List<Parent> { new Parent { Id = 2 }, new Parent { Id = 1 } }, config => { }));
            // Id 5 does not exist, so EF finds no row to update. It raises a DbUpdateException
            // subtype, which ThrowsAnyAsync accepts, and the name set on id 1 must be rolled back.
            await Assert.ThrowsAnyAsync<DbUpdateException>(() => db.BulkUpdateRetryableAsync(new List<Parent> { new Parent { Id = 1, Name = "a" }, new Parent { Id = 5 } }));

            using var check = main.Open();
            Assert.Equal(new[] { 1, 9 }, main.ParentIds());
            Assert.Null(check.Parents.Single(p => p.Id == 1).Name);
        }
    }
}
