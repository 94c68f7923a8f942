namespace TormeRa.Infractructure
{
    public class EpubPageNameOnlyDeserialization
    {
        // Simple class to only be able to deserialize the Json. It's purpose is to not have to parse the Cfi
        public string Name { get; set; }

        public string Cfi { get; set; }
    }
}
