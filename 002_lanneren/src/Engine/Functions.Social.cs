namespace lanneren.Engine
{
    // The login window stores the password through Encrypt; GetLoginData reads it back through Decrypt.
    public partial class Functions
    {
        public string Encrypt(string plain) => Encryption.Encrypt(plain);
    }
}
