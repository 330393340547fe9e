// The host's machine: before the plug-in boots, the endpoints the cores would reach over the network (the
// menu's server, the Discord webhook, the ghost's AI endpoint) are pointed at this machine in their own config
// files. A file that already exists is left as it is. Shared by the host and the tests.
using System.IO;

namespace GameHost
{
    public static class LocalEndpoints
    {
        public static void Write(string configDir)
        {
            string aurora = Path.Combine(configDir, "Aurora");
            Directory.CreateDirectory(aurora);
            Seed(Path.Combine(aurora, "com.aurora.mainmenu.cfg"), "[Server]\nAddress = 127.0.0.1\n");
            Seed(Path.Combine(aurora, "aurora.episode3.cfg"), "[Discord]\nWebhookUrl = https://127.0.0.1/api/webhooks/local\n");
            Seed(Path.Combine(aurora, "dratania.AuroraGhostPlayer.cfg"), "[AI]\nEndpoint = http://127.0.0.1:8089/v1beta\n");
        }

        private static void Seed(string path, string text)
        {
            if (!File.Exists(path)) File.WriteAllText(path, text);
        }
    }
}
