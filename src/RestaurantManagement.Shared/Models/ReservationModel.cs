/*
 * Holds reservation records. ReservationModel carries the full record with its Id, Status and
 * table number. CreateReservationModel holds only the fields a caller fills in to make a
 * reservation. TableId is nullable in both, so a reservation can exist without a table.
 */
namespace RestaurantManagement.Shared.Models;

public class ReservationModel
{
    public int      Id              { get; set; }
    public string   CustomerName    { get; set; } = string.Empty;
    public string   CustomerPhone   { get; set; } = string.Empty;
    public DateTime ReservationDate { get; set; }
    public int      NumberOfPeople  { get; set; }
    public int?     TableId         { get; set; }
    public int?     TableNumber     { get; set; }
    public string   Status          { get; set; } = string.Empty;
}

public class CreateReservationModel
{
    public string   CustomerName    { get; set; } = string.Empty;
    public string   CustomerPhone   { get; set; } = string.Empty;
    public DateTime ReservationDate { get; set; }
    public int      NumberOfPeople  { get; set; }
    public int?     TableId         { get; set; }
}
