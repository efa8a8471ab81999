namespace Talrenia.Common.Conversion;

/// <summary>
/// At most one per class, and subclasses do not inherit it, so each converted type must declare its
/// own.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public class ConversionAttribute : Attribute
{

    /// <summary>
    /// Nombre de la tabla.
    /// </summary>
    public string TableName { get; set; }

    /// <summary>
    /// Fase.
    /// </summary>
    public int Phase { get; set; }

    /// <summary>
    /// Orden
    /// </summary>
    public int Order { get; set; }
}
