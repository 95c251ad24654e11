namespace ducapi.Settings
{
    using System;
    using System.IO;

    /// <summary>
    /// Hands settings to the background service: each message is one file in the common
    /// application data folder, which the service reads and deletes.
    /// </summary>
    public static class DucFileClient
    {
        public static readonly string MessageFolder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DUC"), "Messages");

        public static void SendMessage(DucSettingMessage message)
        {
            Directory.CreateDirectory(MessageFolder);
            var path = Path.Combine(MessageFolder, string.Format("{0:yyyyMMddHHmmssfff}-{1}.msg", DateTime.UtcNow, Guid.NewGuid().ToString("N")));
            File.WriteAllLines(path, new[] { message.Name, Convert.ToString(message.Value), message.Secure.ToString() });
        }
    }
}
