/*
 * Tests that feed replay text through Program.ttrm_to_fumen and read back its JSON as games, each
 * an array of players, each an array of entries whose data holds a username and beforeMino lines,
 * plus one test of Program.GetBoardString on a 400-cell board.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using TetrEnvironment.Constants;
using Xunit;

public class ConversionTests
{
    // A player's replay: the events given, then one keydown every 20 frames from frame 20 on.
    static string Player(string keys, string events = "") =>
        $"{{\"frames\": 200, \"options\": {{\"seed\": 2}}, \"events\": [{events}{string.Join(", ", keys.Split(' ').Select((k, i) => $"{{\"frame\": {20 * i + 20}, \"type\": \"keydown\", \"data\": {{\"key\": \"{k}\"}}}}"))}]}}";

    static JsonElement Convert(string replay, string extension)
    {
        // The input keeps the extension it is given (.ttrm for rounds, .ttr for one player), and
        // the output is written beside it with .json appended.
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension);
        File.WriteAllText(path, replay);
        Program.ttrm_to_fumen(path, $"{path}.json");
        return JsonDocument.Parse(File.ReadAllText($"{path}.json")).RootElement;
    }

    /// <summary>
    /// Each entry adds one username, so "alice alice" means two entries for alice.
    /// </summary>
    static string Names(JsonElement player) => string.Join(" ", player.EnumerateArray().Select(e => e.GetProperty("data").GetProperty("username").GetString()));

    [Fact]
    public void MultiplayerReplayGivesEachRoundItsPlayersPlacements()
    {
        // Two hardDrops give alice two entries, while bob's hold adds none, and the same round
        // listed twice must give two games.
        string round = $"[{{\"username\": \"alice\", \"replay\": {Player("hardDrop moveLeft hardDrop")}}}, {{\"username\": \"bob\", \"replay\": {Player("hold hardDrop")}}}]";
        JsonElement games = Convert($"{{\"replay\": {{\"rounds\": [{round}, {round}]}}}}", ".ttrm");
        Assert.Equal(2, games.GetArrayLength());
        Assert.All(games.EnumerateArray(), game => Assert.Equal(new[] { "alice alice", "bob" }, game.EnumerateArray().Select(Names)));
    }

    [Fact]
    public void SinglePlayerReplayGivesOneGameOfOnePlayer()
    {
        JsonElement games = Convert($"{{\"users\": [{{\"username\": \"carol\"}}], \"replay\": {Player("hardDrop hardDrop")}}}", ".ttr");
        Assert.Equal("carol carol", Names(Assert.Single(Assert.Single(games.EnumerateArray()).EnumerateArray())));
    }

    [Fact]
    public void BoardShowsVisibleRowsAndLinesCountOnlyTheirOwnLock()
    {
        Tetromino.MinoType[] board = new Tetromino.MinoType[400];
        // Cells 190 to 199 are row 19, the last hidden row, so they must not show, while cell 399
        // is the bottom-right visible cell.
        Array.Fill(board, Tetromino.MinoType.Z, 190, 10);
        board[399] = Tetromino.MinoType.T;
        string[][] rows = JsonSerializer.Deserialize<string[][]>(Program.GetBoardString(board));
        Assert.Equal(20, rows.Length);
        Assert.All(rows, row => Assert.Equal(10, row.Length));
        Assert.Equal("T", rows.SelectMany(row => row).Single(tile => tile != " "));

        // Seed 2 queues J, I, T: the garbage row rises under J, a standing I fills its hole, T clears nothing.
        string garbage = "{\"frame\": 0, \"type\": \"ige\", \"data\": {\"data\": {\"amt\": 1, \"column\": 0}}}, ";
        JsonElement game = Convert($"{{\"users\": [{{\"username\": \"dan\"}}], \"replay\": {Player("hardDrop rotateCW moveLeft moveLeft moveLeft moveLeft moveLeft hardDrop hardDrop", garbage)}}}", ".ttr");
        Assert.Equal(new[] { 0, 1, 0 }, game[0][0].EnumerateArray().Select(e => e.GetProperty("data").GetProperty("beforeMino").GetProperty("lines").GetInt32()));
    }
}
