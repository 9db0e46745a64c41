/*
 * A plain user profile with settable identity, contact, region, avatar and creation-time
 * properties and no behavior of its own.
 */
using System.Windows.Media;

namespace PigeonChat.Models
{
    public class User
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Sign { get; set; }
        public ImageSource? Avatar { get; set; }
        public int Gender { get; set; }
        public string? Email { get; set; }
        public string? Phone { get; set; }
        public string? Region { get; set; } // 省市地区
        public string? CreateTime { get; set; }
    }
}
