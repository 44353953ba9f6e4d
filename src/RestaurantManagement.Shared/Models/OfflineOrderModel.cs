using SQLite;

namespace RestaurantManagement.Shared.Models
{
    public class OfflineOrderModel
    {
        [PrimaryKey, AutoIncrement]
        public int LocalId { get; set; } // ה-Id המקומי המקביל ב-SQLite בטלפון

        public string OrderJson { get; set; } = string.Empty; // שומר את ההזמנה מלאה במחרוזת JSON
        public int StaffId { get; set; } // מי יצר את ההזמנה (כדי שנוכל לסנן)
        /// <summary>
        /// Local clock time, unlike the UTC stamp on kitchen tickets.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public bool IsSynced { get; set; } = false; // האם כבר שלחנו ונקלטה בהצלחה
        /// <summary>
        /// A blocked order is held separately from one that is merely unsynced.
        /// </summary>
        public bool IsBlocked { get; set; } = false;
        public string LastError { get; set; } = string.Empty; // The last upload/auth error.
    }
}
