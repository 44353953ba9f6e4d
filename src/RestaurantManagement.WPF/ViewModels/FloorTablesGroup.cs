/*
 * Holds one floor's id and name together with an observable list of its tables.
 */
using System.Collections.ObjectModel;
using System.Windows;
using RestaurantManagement.Shared.Models;
using RestaurantManagement.WPF.Services;

namespace RestaurantManagement.WPF.ViewModels
{
    public class FloorTablesGroup
    {
        public int FloorId { get; set; }
        public string FloorName { get; set; } = string.Empty;
        /// <summary>
        /// Starts empty; adding or removing tables raises collection-change notifications.
        /// </summary>
        public ObservableCollection<TableModel> Tables { get; set; } = new();
    }
}
