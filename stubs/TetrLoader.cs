// Replacement for the TetrLoader replay parser, which no package registry serves: own code that reads
// TETR.IO replay text with System.Text.Json, with only the members that its callers use.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using TetrLoader.Enum;
using TetrLoader.Ige;

namespace TetrLoader.Enum
{
    public enum ReplayKind { Tetrio61, Tetrio61Multi }
}

namespace TetrLoader.Ige
{
    public class GarbageData
    {
        public int amt, column;
    }
}

namespace TetrLoader
{
    // garbage is set for an "ige" event whose data carries amt.
    public record Event(int frame, string type, string key, GarbageData garbage);

    public record PlayerData(string username, int frames, long seed, List<Event> events);

    public interface IReplayData
    {
        int GetGamesCount();
        List<PlayerData> GetPlayers(int game);
    }

    class ReplayData(List<List<PlayerData>> games) : IReplayData
    {
        public int GetGamesCount() => games.Count;
        public List<PlayerData> GetPlayers(int game) => games[game];
    }

    public static class Util
    {
        public static bool IsMulti(ref string content) => JsonNode.Parse(content)["replay"]?["rounds"] != null;
    }

    public static class ReplayLoader
    {
        public static IReplayData ParseReplay(ref string content, ReplayKind kind)
        {
            JsonNode root = JsonNode.Parse(content);
            if (kind == ReplayKind.Tetrio61Multi)
            {
                return new ReplayData(root["replay"]["rounds"].AsArray().Select(round => round.AsArray().Select(p => ReadPlayer(p["username"], p["replay"])).ToList()).ToList());
            }

            return new ReplayData(new() { new() { ReadPlayer(root["users"][0]["username"], root["replay"]) } });
        }

        static PlayerData ReadPlayer(JsonNode username, JsonNode replay)
        {
            List<Event> events = new();
            foreach (JsonNode e in replay["events"].AsArray())
            {
                JsonNode ige = (string)e["type"] == "ige" ? e["data"]["data"] : null;
                GarbageData garbage = ige?["amt"] == null ? null : new() { amt = (int)ige["amt"], column = (int)ige["column"] };
                events.Add(new((int)e["frame"], (string)e["type"], (string)e["data"]?["key"], garbage));
            }

            return new((string)username, (int)replay["frames"], (long)replay["options"]["seed"], events);
        }
    }
}
