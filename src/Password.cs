/*
 * Holds the mailbox password as its own type within EmailConfiguration.
 */
namespace XmlMapperDirectory.Dto
{
    public class Password
    {
        public string Value { get; set; }
    }
}
