using System;
using DiscordRPC;

namespace BatlaLauncher
{
    // статус игрока в Discord (Rich Presence) через клиент Discord на этом компьютере
    sealed class Discord : IDisposable
    {
        // id приложения Batla в Discord; настоящий здесь неизвестен
        const string ApplicationId = "1000000000000000000";
        DiscordRpcClient? client;

        public void Start()
        {
            client = new DiscordRpcClient(ApplicationId);
            client.Initialize();
        }

        public void Show(string details, string state) => client?.SetPresence(new RichPresence { Details = details, State = state });

        public void Dispose() => client?.Dispose();
    }
}
