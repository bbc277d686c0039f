// Stand-in for Steam's matchmaking (Steamworks, Steamworks.Data): lobbies are files in one folder
// (STEAM_LOBBY_DIR, default steam-lobbies under the temp folder), so one game process hosts and another lists and joins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public enum Result { None = 0, OK = 1, Fail = 2, NoConnection = 3, Timeout = 16 }
    public enum RoomEnter { Success = 1, DoesntExist = 2, NotAllowed = 3, Full = 4, Error = 5, Banned = 6, Limited = 7 }

    public struct SteamId
    {
        public ulong Value;
        public static implicit operator SteamId(ulong value) => new() { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public override string ToString() => Value.ToString();
    }

    public static class SteamMatchmaking
    {
        public static string LobbyFolder => Directory.CreateDirectory(Environment.GetEnvironmentVariable("STEAM_LOBBY_DIR") ?? Path.Combine(Path.GetTempPath(), "steam-lobbies")).FullName;
        public static LobbyQuery LobbyList => new();

        /// <summary>Creates a lobby with this process's user as its one member.</summary>
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers)
        {
            var lobby = new Lobby((ulong)new System.Random().Next(1, int.MaxValue) << 8 | 1);
            lobby.Write(new Dictionary<string, string> { ["__members"] = "1", ["__max"] = maxMembers.ToString() });
            return Task.FromResult<Lobby?>(lobby);
        }
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        public Lobby(SteamId id) { Id = id; }
        public SteamId Id { get; }
        string FilePath => Path.Combine(SteamMatchmaking.LobbyFolder, Id.Value + ".lobby");
        internal bool Exists => File.Exists(FilePath);

        internal Dictionary<string, string> Read() => !Exists ? new Dictionary<string, string>() :
            File.ReadAllLines(FilePath).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        internal void Write(Dictionary<string, string> data) => File.WriteAllLines(FilePath, data.Select(p => p.Key + "=" + p.Value));

        public string GetData(string key) => Read().TryGetValue(key, out string value) ? value : "";
        /// <summary>
        /// Any process may change any lobby's data in this stub, whereas Steam lets only the
        /// lobby's owner set lobby data.
        /// </summary>
        public bool SetData(string key, string value)
        {
            var data = Read();
            data[key] = value;
            Write(data);
            return true;
        }
        public int MemberCount => int.TryParse(GetData("__members"), out int n) ? n : 0;
        public int MaxMembers => int.TryParse(GetData("__max"), out int n) ? n : 0;
    }

    public struct LobbyQuery
    {
        List<(string Key, string Value)> filters;
        int slotsAvailable;

        LobbyQuery With(string key, string value) { var copy = this; copy.filters = (filters ?? new()).Append((key, value)).ToList(); return copy; }
        /// <summary>
        /// The distance filters change nothing in this stub, whereas Steamworks narrows the lobby
        /// search by distance.
        /// </summary>
        public LobbyQuery FilterDistanceClose() => this;
        public LobbyQuery FilterDistanceFar() => this;
        public LobbyQuery FilterDistanceWorldwide() => this;
        public LobbyQuery WithKeyValue(string key, string value) => With(key, value);
        public LobbyQuery WithSlotsAvailable(int minSlots) { var copy = this; copy.slotsAvailable = minSlots; return copy; }

        /// <summary>The lobbies whose data matches every filter and that have the free slots asked for; null when there are none.</summary>
        public Task<Lobby[]> RequestAsync()
        {
            var query = this;
            var found = Directory.GetFiles(SteamMatchmaking.LobbyFolder, "*.lobby").OrderBy(File.GetCreationTimeUtc)
                .Select(f => new Lobby(ulong.Parse(Path.GetFileNameWithoutExtension(f))))
                .Where(l => (query.filters ?? new()).All(f => l.GetData(f.Key) == f.Value) && l.MaxMembers - l.MemberCount >= query.slotsAvailable)
                .ToArray();
            return Task.FromResult(found.Length == 0 ? null : found);
        }
    }
}
