/*
 * Small string and date helpers, plus SQL Server index rebuilds that run directly on a DbContext's
 * connection.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Data;

namespace Talrenia.Common.Conversion
{
    public static class Helpers
    {
        /// <summary>
        /// Parsing uses the current culture, and any text that cannot be parsed gives null instead
        /// of an exception.
        /// </summary>
        public static DateTime? ToDateTime(this string val)
        {
            if (DateTime.TryParse(val, out var d))
            {
                return d;
            }
            return null;
        }
        /// <summary>
        /// Keeps at most `length` characters from the start, for example ("abcdef", 3) gives "abc".
        /// A negative length makes Substring throw.
        /// </summary>
        public static string? TakeLeft(this string? value, int length)
        {
            if (value == null)
                return null;
            return value.Length <= length ? value : value.Substring(0, length);
        }
		public static string? TakeRight(this string? value, int length)
		{
			if (value == null)
				return null;
			// Keeps the last `length` characters, for example ("abcdef", 3) gives "def".
			return value.Length <= length ? value : value.Substring(value.Length - length);
		}

		public static void RebuildIndexes(DbContext db, string table)
		{
			// The table name is resolved through OBJECT_ID into a bracketed schema.name. For an
			// unknown name the concatenation is NULL, so RAISERROR at severity 16 reaches the
			// caller as an exception.
			var sql = @"DECLARE @sql NVARCHAR(MAX) = N'ALTER INDEX ALL ON ' + QUOTENAME(OBJECT_SCHEMA_NAME(OBJECT_ID(@table))) + N'.' + QUOTENAME(OBJECT_NAME(OBJECT_ID(@table))) + N' REBUILD WITH (FILLFACTOR = 80)'
                        IF @sql IS NULL RAISERROR('Invalid object name', 16, 1) ELSE EXEC (@sql)";
			Console.WriteLine("Rebuilding Indexes on " + table);
			// The connection is the context's own, so it is left open for the context to dispose.
			var conn = db.Database.GetDbConnection();
			{
				if (conn.State != System.Data.ConnectionState.Open)
				{
					conn.Open();
				}
				using (var command = conn.CreateCommand())
				{
					// Zero removes the command timeout, because rebuilding every index on a large
					// table can take longer than the default.
					command.CommandTimeout = 0;
					command.CommandText = sql;
					var parameter = command.CreateParameter();
					parameter.ParameterName = "@table";
					// A null table is still sent as a parameter. OBJECT_ID(NULL) then yields NULL
					// and the same error is raised.
					parameter.Value = (object?)table ?? DBNull.Value;
					command.Parameters.Add(parameter);
					command.ExecuteNonQuery();
				}
			}
        }

		public static void RebuildIndexes(DbContext db)
		{
			// A cursor over sys.tables rebuilds all indexes of every user table, one at a time,
			// with fill factor 80.
			var sql = @"DECLARE @TableName VARCHAR(255)
                           DECLARE @sql NVARCHAR(500)
                           DECLARE @fillfactor INT
                           SET @fillfactor = 80
                           DECLARE TableCursor CURSOR FOR
                           SELECT QUOTENAME(OBJECT_SCHEMA_NAME([object_id]))+'.' + QUOTENAME(name) AS TableName
                           FROM sys.tables
                           OPEN TableCursor
                           FETCH NEXT FROM TableCursor INTO @TableName
                           WHILE @@FETCH_STATUS = 0
                           BEGIN
                           SET @sql = 'ALTER INDEX ALL ON ' + @TableName + ' REBUILD WITH (FILLFACTOR = ' + CONVERT(VARCHAR(3),@fillfactor) + ')'
                           EXEC (@sql)
                           FETCH NEXT FROM TableCursor INTO @TableName
                           END
                           CLOSE TableCursor
                           DEALLOCATE TableCursor";
			Console.WriteLine("Rebuilding Indexes");
			// Same connection handling as the single-table overload: it opens the connection if
			// needed and does not close it.
			var conn = db.Database.GetDbConnection();
			{
				if (conn.State != System.Data.ConnectionState.Open)
				{
					conn.Open();
				}
				using (var command = conn.CreateCommand())
				{
					command.CommandTimeout = 0;
					command.CommandText = sql;
					command.ExecuteNonQuery();
				}
			}
		}
    }
}
