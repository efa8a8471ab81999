namespace Talrenia.Common.Conversion;

/// <summary>
/// Only the bulk setting has a default; every other option stays null, zero or false unless set.
/// </summary>
public class BatchInsertOptions<TUpsizeModel, TModel>
    where TUpsizeModel : class
    where TModel : class
{
    /// <summary>
    /// Lote a insertar.
    /// </summary>
    public int? BatchSize { get; set; }

    /// <summary>
    /// Omite el calculo de registros migrados.
    /// </summary>
    public bool SkipCount { get; set; }

    /// <summary>
    /// Estadisticas de la inserción en hilos.
    /// </summary>
    public bool BatchInsertThreadedStatistics { get; set; }

    /// <summary>
    /// Opciones de bulk-insert.
    /// </summary>
    public Action<EFCore.BulkExtensions.BulkConfig> BulkAction { get; set; } = operation =>
    {
        // A timeout of zero means the bulk copy never times out, so large batches are not cut off
        // mid-copy.
        operation.BulkCopyTimeout = 0;
        operation.SetOutputIdentity = false;
        // KeepIdentity writes the source identity values instead of letting the target generate
        // new ones; with SetOutputIdentity off, generated keys are not read back.
        operation.SqlBulkCopyOptions = Microsoft.Data.SqlClient.SqlBulkCopyOptions.KeepIdentity;
    };

    /// <summary>
    /// Acción despues de la insercion del lote.
    /// </summary>
    public Func<List<KeyValuePair<TUpsizeModel, TModel>>, Task> AfterInsert { get; set; }

    /// <summary>
    /// Nombre de la tabla destino.
    /// </summary>
    public string DisplayTableName { get; set; }
}
