/*
 * Wraps EFCore.BulkExtensions bulk insert and bulk update calls in the context's execution
 * strategy and an explicit transaction. If the provider's strategy retries, the whole batch is
 * rerun, and each attempt either commits every row or rolls back. Each pair of overloads differs
 * only in whether a BulkConfig object or an action that fills one in is passed through. The
 * caller's cancellation token is given to ExecuteAsync, which passes it into the lambda as `a`,
 * and from there to the bulk call.
 */
using EFCore.BulkExtensions;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Talrenia.Common.Conversion.BulkExtensions
{
	public static class BulkExtensions
	{
		/// <summary>
		/// Performs an async BulkInsert with Retries, inside a single transaction (commits entire batch). 
		/// </summary>
		public static async Task BulkInsertRetryableAsync<T>(
			this DbContext context,
			IList<T> entities,
			BulkConfig? bulkConfig = null,
			Action<decimal>? progress = null,
			Type? type = null,
			CancellationToken cancellationToken = default
		)
			where T : class
		{
			// With a retrying strategy, EF Core allows a user-started transaction only inside
			// ExecuteAsync, so the transaction is opened within the delegate rather than around
			// it.
			var strategy = context.Database.CreateExecutionStrategy();
			await strategy.ExecuteAsync(async (a) =>
				{
					// A new transaction is begun on every attempt, so a retried attempt never
					// reuses one that was rolled back.
					var transaction = context.Database.BeginTransaction();
					try
					{
						await context.BulkInsertAsync(entities, bulkConfig, progress, type, a);
						transaction.Commit();
					}
					catch
					{
						// The rollback discards any rows already written by this attempt, and the
						// rethrow lets the execution strategy see the error and decide whether to
						// run the delegate again.
						transaction.Rollback();
						throw;
					}
					finally
					{
						transaction?.Dispose();
					}
				}, cancellationToken);
		}
		/// <summary>
		/// Performs an async BulkInsert with Retries, inside a single transaction (commits entire batch). 
		/// </summary>
		public static async Task BulkInsertRetryableAsync<T>(
			this DbContext context,
			IList<T> entities,
			Action<BulkConfig> bulkAction,
			Action<decimal>? progress = null,
			Type? type = null,
			CancellationToken cancellationToken = default
		)
			where T : class
		{

			var strategy = context.Database.CreateExecutionStrategy();
			await strategy.ExecuteAsync(async (a) =>
				{
					var transaction = context.Database.BeginTransaction();
					try
					{
						await context.BulkInsertAsync(entities, bulkAction, progress, type, a);
						transaction.Commit();
					}
					catch
					{
						transaction.Rollback();
						throw;
					}
					finally
					{
						transaction?.Dispose();
					}
				}, cancellationToken);
		}

		/// <summary>
		/// Update counterpart of the BulkConfig insert overload, with the same per-attempt
		/// transaction and rollback rules.
		/// </summary>
		public static async Task BulkUpdateRetryableAsync<T>(
		this DbContext context,
		IList<T> entities,
		BulkConfig? bulkConfig = null,
		Action<decimal>? progress = null,
		Type? type = null,
		CancellationToken cancellationToken = default
	)
		where T : class
		{
			var strategy = context.Database.CreateExecutionStrategy();
			await strategy.ExecuteAsync(async (a) =>
				{
					var transaction = context.Database.BeginTransaction();
					try
					{
						await context.BulkUpdateAsync(entities, bulkConfig, progress, type, a);
						transaction.Commit();
					}
					catch
					{
					transaction.Rollback();
						throw;
					}
					finally
					{
						transaction?.Dispose();
					}
				}, cancellationToken);
		}
		/// <summary>
		/// Performs an async BulkUpdate with Retries, inside a single transaction (commits entire batch).
		/// </summary>
		public static async Task BulkUpdateRetryableAsync<T>(
		this DbContext context,
		IList<T> entities,
		Action<BulkConfig> bulkAction,
		Action<decimal>? progress = null,
		Type? type = null,
		CancellationToken cancellationToken = default
	)
		where T : class
		{
			var strategy = context.Database.CreateExecutionStrategy();
			await strategy.ExecuteAsync(async (a) =>
				{
					var transaction = context.Database.BeginTransaction();
					try
					{
						await context.BulkUpdateAsync(entities, bulkAction, progress, type, a);
						transaction.Commit();
					}
					catch
					{
						transaction.Rollback();
						throw;
					}
					finally
					{
						transaction?.Dispose();
					}
				}, cancellationToken);
		}
	}
}
