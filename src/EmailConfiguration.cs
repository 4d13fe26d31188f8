namespace XmlMapperDirectory.Dto
{
    public class EmailConfiguration
    {
        public string Host { get; set; }

        public int Port { get; set; }

        public bool Ssl { get; set; }

        public string Username { get; set; }

        public Password Password { get; set; }

        /// <summary>
        /// The archive folder; blank means dealt-with messages are marked Seen instead.
        /// </summary>
        public string OldFolder { get; set; }
    }
}
