/*
 * Holds a floor's SQLite-keyed Id and its name, each stored through BaseViewModel's SetProperty.
 */
using SQLite;

namespace RestaurantManagement.Shared.Models;

public class FloorModel : BaseViewModel
{
    private int _id;
    [PrimaryKey]
    public int Id { get => _id; set => SetProperty(ref _id, value); }

    private string _name = string.Empty;
    public string Name { get => _name; set => SetProperty(ref _name, value); }
}
