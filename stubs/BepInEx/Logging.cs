// Stand-in for BepInEx.Logging: a log source writing "[Level  : Source] text" lines to the console.

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogError(object data) { Write("Error", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogMessage(object data) { Write("Message", data); }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogDebug(object data) { Write("Debug", data); }

        /// <summary>
        /// Prints straight to the console; BepInEx instead passes each message to its registered
        /// log listeners.
        /// </summary>
        private void Write(string level, object data)
        {
            System.Console.Out.WriteLine(string.Format("[{0,-7}:{1,10}] {2}", level, SourceName, data));
        }
    }
}
