namespace ducapi
{
    using System;
    using System.IO;

    /// <summary>
    /// Appends timestamped lines to one log file. Calls made before Start or after Stop are
    /// dropped, so code that runs before the log is set up may still call it.
    /// </summary>
    public static class Logging
    {
        private static readonly object Sync = new object();

        private static string _path;

        public static void Start(string path)
        {
            lock (Sync)
            {
                _path = path.Replace('\\', Path.DirectorySeparatorChar);
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
            }
        }

        public static void Stop()
        {
            lock (Sync)
            {
                _path = null;
            }
        }

        public static void Add(string message)
        {
            Write(message);
        }

        public static void Add(Exception e)
        {
            Write(e.ToString().Replace(Environment.NewLine, " | "));
        }

        public static void WriteFile(string message)
        {
            Write(message);
        }

        private static void Write(string message)
        {
            lock (Sync)
            {
                if (_path == null)
                {
                    return;
                }

                try
                {
                    File.AppendAllText(_path, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, message, Environment.NewLine));
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
