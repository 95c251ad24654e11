namespace ducapi
{
    /// <summary>
    /// Names shared by the program and the background service it can install.
    /// </summary>
    public static class DucApiShared
    {
        public const string DucServiceName = "DUCService";

        public const string DucServiceDisplayName = "Dynamic Update Client Service";

        public const string DucExecutableName = "DUCService.exe";

        public const string DucDescription = "Keeps the account's hosts pointed at this computer's IP address.";
    }
}
