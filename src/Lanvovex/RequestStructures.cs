namespace TormeRa.Lanvovex.RequestStructures
{
    public class LoginRequest
    {
        public string username { get; set; }
        public string password { get; set; }
    }

    public class CreateAccountRequest
    {
        public string fullName { get; set; }
        public string email { get; set; }
        public string password { get; set; }
    }
}
