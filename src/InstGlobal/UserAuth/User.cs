namespace InstGlobal.UserAuth
{
    /// <summary>
    /// Учётные данные пользователя CyneRex.
    /// </summary>
    public class User
    {
        public string Login { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Read back from the registry and shown in the password box as it is.
        /// </summary>
        public string PasswordHash { get; set; }
        public string UserId { get; set; }
    }
}
