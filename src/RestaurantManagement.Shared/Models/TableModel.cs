using SQLite;

namespace RestaurantManagement.Shared.Models;

/// <summary>
/// Status is free text; no values are enforced here.
/// </summary>
public class TableModel
{
    [PrimaryKey]
    public int    Id               { get; set; }
    public int    TableNumber      { get; set; }
    public string Name             { get; set; } = string.Empty;

    /// <summary>
    /// Human-facing name: the waiter-chosen Name when set, else "Table {number}".
    /// </summary>
    [Ignore]
    public string DisplayName => !string.IsNullOrWhiteSpace(Name) ? Name : $"Table {TableNumber}";
    /// <summary>
    /// Null when no waiter is assigned to the table.
    /// </summary>
    public int?   WaiterId         { get; set; }
    public string WaiterName       { get; set; } = string.Empty;
    public string Status           { get; set; } = string.Empty;
    public int    Capacity         { get; set; }
    public int    FloorId          { get; set; }
    public string FloorName        { get; set; } = string.Empty;
    /// <summary>
    /// Counts open orders at the table as reported by the loader.
    /// </summary>
    public int    ActiveOrderCount { get; set; }
    
}

public class CreateTableModel
{
    public int TableNumber { get; set; }
    public int Capacity    { get; set; }
    /// <summary>
    /// New tables land on floor 1 unless the caller picks another.
    /// </summary>
    public int FloorId     { get; set; } = 1; // Default Floor
}

/// <summary>
/// Status changes and table edits share this model; fields a call does not use keep defaults.
/// </summary>
public class UpdateTableModel
{
    public int    TableNumber { get; set; }
    public string Name        { get; set; } = string.Empty;
    public int    Capacity    { get; set; }
    public int    FloorId     { get; set; }
    public string Status      { get; set; } = string.Empty;
}
