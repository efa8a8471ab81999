/*
 * Base for jobs that read source records, turn each into a destination entity and bulk insert the
 * results into a SQL Server database taken from the service provider, reporting progress through
 * an event. Subclasses supply Convert and may override the Before/After hooks, Delete and
 * BeforeRead. Delete empties the target table with TRUNCATE, falls back to batched DELETE TOP and
 * then to a single DELETE, and afterwards tries to reseed the identity to 1. BatchInsert runs
 * three stages on pool threads that hand items along through bounded blocking collections: read,
 * then convert, then batch insert inside transactions. A shared CancellationTokenSource stops
 * every stage when one of them fails. Progress calls pass through UpdateProgress, which only
 * reports every ProgressIncrement items and on the final call.
 */
using EFCore.BulkExtensions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Talrenia.Common.Conversion
{
    public abstract class ConversionBase : IDisposable
    {
        protected readonly IServiceProvider ServiceProvider;
        /// <summary>
        /// Released by Dispose when set; the injected ServiceProvider itself is never disposed
        /// here.
        /// </summary>
        internal IServiceScope? Scope;

        public ConversionBase(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
            // The lookup passes true, so a derived class inherits a ConversionAttribute from its
            // base; without an attribute the runtime type name becomes the table name.
            var attribute = GetType().GetCustomAttribute<ConversionAttribute>(true);
            this.TableName = attribute?.TableName ?? this.GetType().Name;

        }
        public virtual string TableName { get; }

        /// <summary>
        /// Used when BatchInsertOptions.BatchSize is null, both as the rows per insert batch and as
        /// the bound of each pipeline collection.
        /// </summary>
        public virtual int BatchSize { get; set; } = 5000;
        /// <summary>
        /// Rows removed per DELETE TOP statement in the fallback delete loop.
        /// </summary>
        public virtual int DeleteBatchSize { get; set; } = 10000;
        /// <summary>
        /// Used as a modulus in UpdateProgress, so it must not be zero or the % throws
        /// DivideByZeroException.
        /// </summary>
        public virtual int ProgressIncrement { get; set; } = 100;
        public DateTime? LastRun { get; set; } = default;

        protected class UpdateProgressData
        {
            public ProcessTimeEstimator? eta;
            public int processed;
            public int total;
            public bool final;
            public string? tableName;
        }
        /// <summary>
        /// A single instance overwritten on each UpdateProgress call, so it always holds the most
        /// recent values and is not meant for concurrent writers.
        /// </summary>
        protected UpdateProgressData UpdateProgressLastData = new UpdateProgressData();
        
        public abstract Task Convert();
        public virtual Task BeforeDelete()
        {
            return Task.CompletedTask;
        }
        public virtual Task AfterDelete()
        {
            return Task.CompletedTask;
        }
        public virtual async Task Delete()
        {
            await Delete(this.TableName);
        }
        public virtual async Task Delete(string table)
        {
            // Resolved from the root ServiceProvider rather than from Scope, and its connection is
            // opened here if closed so the raw ADO.NET commands below can run on it.
            var destinationDbContext = ServiceProvider.GetRequiredService<DbContext>();

            var connection = destinationDbContext.Database.GetDbConnection();
            if (connection.State != System.Data.ConnectionState.Open)
            {
                await connection.OpenAsync();
            }
            try
            {
                using var command = connection.CreateCommand();
                // SQL Server rejects TRUNCATE on a table that is referenced by a foreign key,
                // which is the usual way into the fallback path.
                command.CommandText = $"TRUNCATE TABLE {table}";
                await command.ExecuteNonQueryAsync();
            }
            catch
            {
                try
                {
                    using var command = connection.CreateCommand();
                    command.CommandText = $"SELECT COUNT(*) FROM {table}";
                    // The COUNT(*) result comes back boxed as an int, which is why a direct cast
                    // works; it is only used as the total for progress messages.
                    int total = (int)(await command.ExecuteScalarAsync())!;
                    int processed = 0;
                    int rows = 0;
                    // Example: 25,000 rows with DeleteBatchSize 10,000 deletes 10,000, 20,000 and
                    // 25,000, then a pass that deletes 0 rows ends the loop, giving four progress
                    // reports.
                    do
                    {
                        command.CommandText = $"DELETE TOP ({DeleteBatchSize}) FROM {table}";
                        rows = await command.ExecuteNonQueryAsync();
                        processed += rows;
                        this.OnProgressChanged(processed, total, false, $"Deleted {processed} of {total} from {table}");
                    }
                    while (rows > 0);
                }
                catch
                {
                    // Last resort when batched deletion itself fails: one unbatched DELETE through
                    // EF.
                    await destinationDbContext.Database.ExecuteSqlRawAsync($"DELETE FROM {table}");
                }
            }
            try
            {
                // Failures while reseeding are ignored, so Delete still succeeds on tables where
                // DBCC CHECKIDENT is not permitted.
                await SetIdentity(destinationDbContext, table, 1);
            }
            catch
            {
            }
        }
        public virtual async Task SetIdentity(DbContext context, string table, int id)
        {
            // With increment 1, a table that has had inserts gets the next value after the reseed
            // value, so it is reseeded to id - 1; a table with a null last_value uses the reseed
            // value itself. Example: id 1 reseeds a used table to 0 and a fresh one to 1, and
            // either way the next row gets 1.
            string script = @"DECLARE @IdentityValue2 INT = @IdentityValue - 1;
                            IF EXISTS (SELECT * FROM sys.identity_columns WHERE OBJECT_NAME(OBJECT_ID) = @TableName)
                            BEGIN
                                -- Check if the identity column exists and reseed accordingly
                                IF EXISTS (SELECT * FROM sys.identity_columns WHERE OBJECT_NAME(OBJECT_ID) = @TableName AND last_value IS NOT NULL)
                                BEGIN
                                    DBCC CHECKIDENT(@TableName, RESEED, @IdentityValue2);
                                END
                                ELSE
                                BEGIN
                                    DBCC CHECKIDENT(@TableName, RESEED, @IdentityValue);
                                END
                            END
                            ELSE
                            BEGIN
                                PRINT 'Table does not have an identity column.'
                            END";
            // Both values go in as SqlParameters; OBJECT_NAME returns the bare name, so a
            // schema-qualified table string matches no row and takes the PRINT branch.
            await context.Database.ExecuteSqlRawAsync(script, new Microsoft.Data.SqlClient.SqlParameter("@TableName", table),
                new Microsoft.Data.SqlClient.SqlParameter("@IdentityValue", id));
        }

        public virtual Task BeforeConvert()
        {
            return Task.CompletedTask;
        }
        public virtual Task AfterConvert()
        {
            return Task.CompletedTask;
        }

        public event EventHandler<ProgressEventArgs>? ProgressChanged;

        /// <summary>
        /// Handlers run synchronously on the calling thread, which during BatchInsertThreaded is
        /// the convert stage's pool thread.
        /// </summary>
        public virtual void OnProgressChanged(int current, int total, bool final, string? message = null)
        {
            ProgressChanged?.Invoke(this, new ProgressEventArgs() { Current = current, Total = total, Final = final, Message = message });
        }

        protected virtual void UpdateProgress(ProcessTimeEstimator? eta, int processed, int total, bool final, string? tableName = null)
        {
            this.UpdateProgressLastData.eta = eta;
            this.UpdateProgressLastData.processed = processed;
            this.UpdateProgressLastData.total = total;
            this.UpdateProgressLastData.final = final;
            this.UpdateProgressLastData.tableName = tableName;

            // Example with ProgressIncrement 100: processed 100 and 200 report while 150 does not;
            // a final call always reports, whatever the count.
            if (processed % this.ProgressIncrement == 0 || final)
            {
                UpdateProgress(this.UpdateProgressLastData);
            }
        }
        protected virtual void UpdateProgress(UpdateProgressData data)
        {
            var eta = data.eta;
            var processed = data.processed;
            var total = data.total;
            var final = data.final;
            var tableName = data.tableName;

            TimeSpan? etaValue = eta?.EstimateTimeRemaining(processed, total);
            // A missing estimator or a zero estimate gives a count message instead of a time.
            if (etaValue == null || etaValue == TimeSpan.Zero)
            {
                OnProgressChanged(processed, total, final, $"{tableName ?? this.TableName} {processed} processed");

            }
            else
            {
                // Remaining time is formatted as hours, minutes and seconds, such as 01:05:30.
                OnProgressChanged(processed, total, final, $"{tableName ?? this.TableName} ETA: {etaValue?.ToString(@"hh\:mm\:ss")}");

            }
        }

        /// <summary>
        /// Options may be null; the threaded pipeline is the default path and supplies its own
        /// defaults.
        /// </summary>
        protected virtual Task BatchInsert<TUpsizeModel, TModel>(DbContext db, IEnumerable<TUpsizeModel> query, Func<TUpsizeModel, TModel?> Convert, BatchInsertOptions<TUpsizeModel, TModel> Options = null)
            where TUpsizeModel : class
            where TModel : class
        {
            return BatchInsertThreaded(db, query, Convert, Options);
        }
        /// <summary>
        /// Single-threaded version of the same work: it counts, converts each item in turn, drops
        /// null results and flushes a batch whenever the buffer is full.
        /// </summary>
        protected virtual async Task BatchInsertSimple<TUpsizeModel, TModel>(DbContext db, IEnumerable<TUpsizeModel> query, Func<TUpsizeModel, TModel?> Convert, BatchInsertOptions<TUpsizeModel, TModel> Options = null)
            where TUpsizeModel : class
            where TModel : class
        {
            if (Options == null) Options = new BatchInsertOptions<TUpsizeModel, TModel>();

            var total = 0;
            if (!Options.SkipCount)
            {
                // Count enumerates the query once before the main loop, so the source is read
                // twice unless SkipCount is set, in which case total stays 0.
                total = query.Count();
            }
            var eta = new ProcessTimeEstimator();
            var processed = 0;
            eta.Start();
            var tableName = Options.DisplayTableName ?? typeof(TModel).Name;

            // The capacity doubles as the flush threshold; Clear keeps the capacity, so every
            // batch has the same size and the list never reallocates.
            List<KeyValuePair<TUpsizeModel, TModel>> insertList = new List<KeyValuePair<TUpsizeModel, TModel>>(Options.BatchSize ?? BatchSize);
            var strategy = db.Database.CreateExecutionStrategy();
            foreach (var item in query)
            {
                var result = Convert(item);
                processed++;
                UpdateProgress(eta, processed, total, false, tableName);
                if (result != null)
                {
                    insertList.Add(new KeyValuePair<TUpsizeModel, TModel>(item, result));
                }
                if (insertList.Count >= insertList.Capacity)
                {
                    // The entities are materialized outside the lambda, so a retry by the
                    // execution strategy reinserts exactly the same rows.
                    var entities = insertList.Select(i => i.Value).ToList();
                    await strategy.ExecuteAsync(async () =>
                    {
                        // The transaction is begun inside the retried lambda, so each attempt gets
                        // a fresh transaction; rolling back and rethrowing lets the strategy
                        // decide whether to retry.
                        var transaction = db.Database.BeginTransaction();
                        try
                        {
                            await db.BulkInsertAsync(entities, Options.BulkAction);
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
                    });
                    insertList.Clear();
                }
            }
            // Flushes the remainder. Example: 12,345 non-null results with batch size 5,000 give
            // two full batches in the loop and 2,345 rows here.
            if (insertList.Count > 0)
            {
                var entities = insertList.Select(a => a.Value).ToList();
                await strategy.ExecuteAsync(async () =>
                {
                    var transaction = db.Database.BeginTransaction();
                    try
                    {
                        await db.BulkInsertAsync(entities, Options.BulkAction);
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
                });
                insertList.Clear();
            }
            UpdateProgress(eta, processed, total, true, tableName);

        }

        /// <summary>
        /// Runs synchronously on the thread Task.Run gives it. Add blocks while the bounded
        /// collection is full, which paces reading to the speed of conversion.
        /// </summary>
        protected virtual Task ReadTask<TUpsizeModel>(IEnumerable<TUpsizeModel> query, BlockingCollection<TUpsizeModel> readCollection, CancellationTokenSource exceptionTokenSource)
            where TUpsizeModel : class
        {
            try
            {
                foreach (var item in query)
                {
                    exceptionTokenSource.Token.ThrowIfCancellationRequested();
                    readCollection.Add(item, exceptionTokenSource.Token);
                }
                // Marks the end of input; without it the convert stage's consuming loop would wait
                // forever.
                readCollection.CompleteAdding();
            }
            catch (OperationCanceledException)
            {
                // On cancellation the method returns normally without completing the collection,
                // because the other stages are stopped by the same token.
                exceptionTokenSource.Cancel();
            }
            catch (Exception)
            {
                exceptionTokenSource.Cancel();
                throw;
            }
            return Task.CompletedTask;
        }


        /// <summary>
        /// Shared with the caller so the final progress report after the pipeline ends can use the
        /// convert stage's count.
        /// </summary>
        protected class ConvertTaskState
        {
            public int processed;
        }
        protected virtual Task ConvertTask<TUpsizeModel, TModel>(BlockingCollection<TUpsizeModel> readCollection, BlockingCollection<KeyValuePair<TUpsizeModel, TModel>> convertCollection, Func<TUpsizeModel, TModel?> Convert, ProcessTimeEstimator eta, int total, string? tableName, ConvertTaskState state, CancellationTokenSource exceptionTokenSource)
            where TUpsizeModel : class
            where TModel : class
        {
            state.processed = 0;
            try
            {
                // Consumes until the reader completes adding; the token also wakes a blocked take
                // when another stage cancels.
                foreach (var item in readCollection.GetConsumingEnumerable(exceptionTokenSource.Token))
                {
                    var result = Convert(item);
                    // Counts every consumed item, including those whose conversion returned null
                    // and are skipped.
                    state.processed++;
                    UpdateProgress(eta, state.processed, total, false, tableName);
                    if (result != null)
                    {
                        convertCollection.Add(new KeyValuePair<TUpsizeModel, TModel>(item, result), exceptionTokenSource.Token);
                    }
                }
                // Signals the insert stage that no more pairs will arrive, so its loop can end and
                // flush the last partial batch.
                convertCollection.CompleteAdding();
            }
            catch (OperationCanceledException)
            {
                exceptionTokenSource.Cancel();
            }
            catch (Exception)
            {
                exceptionTokenSource.Cancel();
                throw;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Groups converted pairs into batches, inserts each batch in its own transaction, then
        /// passes the same pairs to AfterInsert before clearing the list, so a callback must not
        /// keep the list it receives.
        /// </summary>
        protected virtual async Task InsertTask<TUpsizeModel, TModel>(DbContext db, BlockingCollection<KeyValuePair<TUpsizeModel, TModel>> convertCollection, BatchInsertOptions<TUpsizeModel, TModel> Options, CancellationTokenSource exceptionTokenSource)
            where TUpsizeModel : class
            where TModel : class
        {
            try
            {
                List<KeyValuePair<TUpsizeModel, TModel>> insertList = new List<KeyValuePair<TUpsizeModel, TModel>>(Options.BatchSize ?? BatchSize);
                var strategy = db.Database.CreateExecutionStrategy();
                foreach (var item in convertCollection.GetConsumingEnumerable(exceptionTokenSource.Token))
                {
                    insertList.Add(item);
                    if (insertList.Count >= insertList.Capacity)
                    {
                        var entities = insertList.Select(t => t.Value).ToList();
                        await strategy.ExecuteAsync(async () =>
                        {
                            var transaction = db.Database.BeginTransaction();
                            try
                            {
                                await db.BulkInsertAsync(entities, Options.BulkAction);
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
                        });
                        if (Options.AfterInsert != null)
                        {
                            await Options.AfterInsert(insertList);
                        }
                        insertList.Clear();
                    }
                }
                if (insertList.Count > 0)
                {
                    var entities = insertList.Select(a => a.Value).ToList();
                    await strategy.ExecuteAsync(async () =>
                    {
                        var transaction = db.Database.BeginTransaction();
                        try
                        {
                            await db.BulkInsertAsync(entities, Options.BulkAction);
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
                    });
                    if (Options.AfterInsert != null)
                    {
                        await Options.AfterInsert(insertList);
                    }
                    insertList.Clear();
                }
            }
            catch (OperationCanceledException)
            {
                exceptionTokenSource.Cancel();
            }
            catch (Exception)
            {
                exceptionTokenSource.Cancel();
                throw;
            }
        }


        /// <summary>
        /// Hook that runs after counting and before the pipeline starts; it receives the computed
        /// total, which is 0 when SkipCount is set.
        /// </summary>
        protected virtual Task BeforeRead<TUpsizeModel, TModel>(DbContext db, IEnumerable<TUpsizeModel> query, Func<TUpsizeModel, TModel?> Convert, BatchInsertOptions<TUpsizeModel, TModel> Options, int total)
            where TUpsizeModel : class
            where TModel : class
        {
            return Task.CompletedTask;
        }
        protected virtual async Task BatchInsertThreaded<TUpsizeModel, TModel>(DbContext db, IEnumerable<TUpsizeModel> query, Func<TUpsizeModel, TModel?> Convert, BatchInsertOptions<TUpsizeModel, TModel> Options)
            where TUpsizeModel : class
            where TModel : class
        {
            if (Options == null) Options = new BatchInsertOptions<TUpsizeModel, TModel>();

            var exceptionTokenSource = new CancellationTokenSource();

            var total = 0;
            if (!Options.SkipCount)
            {
                // An ISlowCount source supplies its own count in place of enumerating it with
                // Count().
                if(query is ISlowCount slowCount)
                {
                    total = slowCount.SlowCount();
                }
                else
                {
                    total = query.Count();
                }
            }
            await BeforeRead(db, query, Convert, Options, total);


            var eta = new ProcessTimeEstimator();
            eta.Start();
            var tableName = Options.DisplayTableName ?? typeof(TModel).Name;
            // Each collection is bounded to the batch size, so no stage can get more than one
            // batch ahead of the next.
            using (var readCollection = new BlockingCollection<TUpsizeModel>(Options.BatchSize ?? BatchSize))
            {
                
                using (var convertCollection = new BlockingCollection<KeyValuePair<TUpsizeModel, TModel>>(Options.BatchSize ?? BatchSize))
                {
                    using (var insertCollection = new BlockingCollection<TModel>(Options.BatchSize ?? BatchSize))
                    {

                    
                    // Task.Run on a synchronous method gives a task that finishes when the method
                    // returns.
                    var readTask = Task.Run(() => ReadTask(query, readCollection, exceptionTokenSource));

                    var convertTaskState = new ConvertTaskState();
                    var convertTask = Task.Run(() => ConvertTask(readCollection, convertCollection, Convert, eta, total, tableName, convertTaskState, exceptionTokenSource));

                    // The async lambda lets Task.Run unwrap the inner task, so insertTask finishes
                    // only when the inserts are done.
                    var insertTask = Task.Run(async () => await InsertTask(db, convertCollection, Options, exceptionTokenSource));
        

                    var statisticsTask = Task.CompletedTask;
                    if (Options.BatchInsertThreadedStatistics)
                    {
                        // While any stage is running, writes the collection counts to the debug
                        // output once a second.
                        statisticsTask = Task.Run(async () =>
                        {
                            while (!readTask.IsCompleted || !convertTask.IsCompleted || !insertTask.IsCompleted)
                            {
                                await Task.Delay(1000);
                                string message = $"Collection count: \r\n";
                                message += $"ReadCollection: {readCollection.Count}\r\n";
                                message += $"ConvertCollection: {convertCollection.Count}\r\n";
                                message += $"InsertCollection: {insertCollection.Count}\r\n";
                                Debug.WriteLine(message);
                            }
                        });
                    }

                    // The wrappers cancel the shared token as soon as a stage faults, waking
                    // stages blocked on Add or on taking items, so WaitAll cannot hang.
                    readTask = CancelOnException(readTask, exceptionTokenSource);
                    convertTask = CancelOnException(convertTask, exceptionTokenSource);
                    insertTask = CancelOnException(insertTask, exceptionTokenSource);

                    // Exceptions from WaitAll are swallowed here and gathered from each stage
                    // below. Stages stopped by cancellation catch it and end normally, so only
                    // real faults are collected.
                    try { Task.WaitAll(readTask, convertTask, insertTask, statisticsTask); } catch { }

                    var exceptions = new List<Exception>();
                    if (readTask.IsFaulted && readTask.Exception != null)
                    {
                        // Each wrapper was faulted with the stage's AggregateException, so every
                        // entry here is itself an AggregateException holding the stage's error.
                        exceptions.AddRange(readTask.Exception.InnerExceptions);
                    }
                    if (convertTask.IsFaulted && convertTask.Exception != null)
                    {
                        exceptions.AddRange(convertTask.Exception.InnerExceptions);
                    }
                    if (insertTask.IsFaulted && insertTask.Exception != null)
                    {
                        exceptions.AddRange(insertTask.Exception.InnerExceptions);
                    }
                    if (exceptions.Count > 0)
                    {
                        throw new AggregateException(exceptions);
                    }

                    // Reached only when no stage faulted, and reports the final count taken from
                    // the convert stage.
                    UpdateProgress(eta, convertTaskState.processed, total, true, tableName);
                    }
                }
            }
        }
        /// <summary>
        /// Copies the task's outcome onto a new task, but cancels the shared token first when the
        /// task faults.
        /// </summary>
        protected virtual Task<T> CancelOnException<T>(Task<T> task, CancellationTokenSource exceptionTokenSource)
        {
            var tcs = new TaskCompletionSource<T>();
            task.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    exceptionTokenSource.Cancel();
                    tcs.SetException(t.Exception!);
                }
                else if (t.IsCanceled)
                {
                    tcs.SetCanceled();
                }
                else
                {
                    tcs.SetResult(t.Result);
                }
            });
            return tcs.Task;
        }
        /// <summary>
        /// Non-generic form of the wrapper above; a successful task completes the copy with a null
        /// result.
        /// </summary>
        protected virtual Task CancelOnException(Task task, CancellationTokenSource exceptionTokenSource)
        {
            var tcs = new TaskCompletionSource<object>();
            task.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    exceptionTokenSource.Cancel();
                    tcs.SetException(t.Exception!);
                }
                else if (t.IsCanceled)
                {
                    tcs.SetCanceled();
                }
                else
                {
                    tcs.SetResult(null!);
                }
            });
            return tcs.Task;
        }
        /// <summary>
        /// Releases only Scope if one was set; the injected provider and any DbContext taken from
        /// it are left alone.
        /// </summary>
        public virtual void Dispose()
        {
            Scope?.Dispose();
        }
    }


}
