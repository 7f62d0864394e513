/*
 * Data model for a user account: login details, contact information, sign-up time, active flag,
 * profile image bytes and the time VIP status ends.
 */
using System;
using SQLite;

namespace ElveNia.Model
{
    public class User
    {

        public int ID { get; set; }

        public string UserName { get; set; }

        public DateTime SignUpTime { get; set; }

        public bool IsActive { get; set; }

        public string Password { get; set; }

        public string Email { get; set; }

        public string PhoneNumber { get; set; }

        public byte[] HeadImage { get; set; }

        public DateTime VipDueTime { get; set; }
    }
}
