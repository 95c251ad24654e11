/*
 * Pairs a setting name with a string, int or bool value for the background service; DucFileClient
 * writes Value as text through Convert.ToString.
 */
namespace ducapi
{
    /// <summary>
    /// One setting for the background service; Secure marks the values that identify the
    /// account.
    /// </summary>
    public class DucSettingMessage
    {
        public DucSettingMessage(string name, string value)
            : this(name, value, false)
        {
        }

        public DucSettingMessage(string name, string value, bool secure)
        {
            Name = name;
            Value = value;
            Secure = secure;
        }

        /// <summary>
        /// Secure stays false here and in the bool constructor, as with the two-argument string
        /// constructor.
        /// </summary>
        public DucSettingMessage(string name, int value)
        {
            Name = name;
            Value = value;
        }

        public DucSettingMessage(string name, bool value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }

        public bool Secure { get; private set; }
    }
}
