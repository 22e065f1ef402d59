/*
 * Reads the replay file named by the first command-line argument, replays every game frame by
 * frame, and writes the result as JSON to the same path with ".json" appended. ttrm_to_fumen
 * parses the replay and loads each game in turn, then passes that game's environments to
 * GetGameData. GetGameData steps each environment through its frames and emits one record each
 * time the placed-piece count changes, using GetBoardString for the board grid. The JSON is
 * assembled by hand with string concatenation, and the "True"/"False" text from bool ToString
 * calls is lowercased across the whole output just before writing.
 */
using System.Collections.Generic;
using System.IO;
using TetrEnvironment;
using TetrEnvironment.Constants;
using TetrLoader;
using TetrLoader.Enum;
using TetrLoader.Ige;

class Program
{
    private static void Main(string[] args)
    {
        // With no argument, args[0] throws IndexOutOfRangeException before any file is opened.
        string current_ttrm = args[0];
        ttrm_to_fumen(current_ttrm, $"{current_ttrm}.json");
    }

    internal static string GetBoardString(Tetromino.MinoType[] board)
    {
        List<string> rows = new();
        // The board is a flat array indexed x + y * 10, so it is 10 columns wide; only rows 20 to
        // 39 are written, giving 20 rows of 10 tiles (for example x = 3, y = 25 reads index 253).
        for (int y = 20; y < 40; y++)
        {
            List<string> tiles = new();
            for (int x = 0; x < 10; x++)
            {
                // A MinoType value not listed here adds no tile to the row.
                switch (board[x + y * 10])
                {
                    case Tetromino.MinoType.Empty: tiles.Add("\" \""); break;
                    case Tetromino.MinoType.Z: tiles.Add("\"Z\""); break;
                    case Tetromino.MinoType.S: tiles.Add("\"S\""); break;
                    case Tetromino.MinoType.O: tiles.Add("\"O\""); break;
                    case Tetromino.MinoType.J: tiles.Add("\"J\""); break;
                    case Tetromino.MinoType.I: tiles.Add("\"I\""); break;
                    case Tetromino.MinoType.L: tiles.Add("\"L\""); break;
                    case Tetromino.MinoType.Garbage: tiles.Add("\"G\""); break;
                    case Tetromino.MinoType.T: tiles.Add("\"T\""); break;
                }
            }

            rows.Add($"[{string.Join(", ", tiles)}]");
        }

        return $"[{string.Join(", ", rows)}]";
    }

    internal static string GetGameData(List<TetrEnvironment.Environment> environments)
    {
        List<string> game_datas = new();
        for (int i_game = 0; i_game < environments.Count; i_game++)
        {
            // Seeding with the current count means the first frame produces no record; a record
            // appears only after another piece has been placed.
            int current_moves_count = environments[i_game].GameData.Stats.PiecesPlaced;
            string last_mino = "";
            int prev_lines = 0;
            List<string> frames = new();
            do
            {
                // A frame whose placed-piece count differs from the last seen count marks a new
                // lock.
                if (current_moves_count == environments[i_game].GameData.Stats.PiecesPlaced)
                {
                    last_mino = $", \"beforeMino\": {{" +
                                    $"\"minoType\": \"{environments[i_game].GameData.Falling.Type.ToString()}\", " +
                                    $"\"x\": {environments[i_game].GameData.Falling.X.ToString()}, " +
                                    $"\"y\": {((int)environments[i_game].GameData.Falling.Y).ToString()}, " +
                                    $"\"rotation\": {environments[i_game].GameData.Falling.R.ToString()}, " +
                                    $"\"spin\": \"{environments[i_game].GameData.Falling.SpinType.ToString()}\"";
                }
                else
                {
                    // Storing the new count means this lock is recorded once, even if the
                    // environment stays at this count for many later frames.
                    current_moves_count = environments[i_game].GameData.Stats.PiecesPlaced;

                    string data = "";
                    data += "{";
                    data += $"\"username\": \"{environments[i_game].Username}\", ";
                    data += $"\"fallingMino\": \"{environments[i_game].GameData.Falling.Type.ToString()}\", ";
                    data += $"\"holdMino\": \"{environments[i_game].GameData.Hold.ToString()}\", ";
                    data += "\"impendingDamage\": [";
                    List<string> impending_dmg = new();
                    foreach (GarbageData a in environments[i_game].GameData.ImpendingDamage)
                    {
                        impending_dmg.Add(a.amt.ToString());
                    }
                    data += string.Join(", ", impending_dmg);
                    data += "], ";
                    data += "\"bag\": [";
                    List<string> mino_bag = new();
                    foreach (Tetromino.MinoType a in environments[i_game].GameData.Bag)
                    {
                        mino_bag.Add($"\"{a.ToString()}\"");
                    }
                    data += string.Join(", ", mino_bag);
                    data += "], ";
                    data += $"\"backToBack\": {environments[i_game].GameData.Stats.BTB.ToString()}, ";
                    data += $"\"combo\": {environments[i_game].GameData.Stats.Combo.ToString()}, ";
                    data += $"\"board\": {GetBoardString(environments[i_game].GameData.Board)}";
                    // "lines" is the number of lines cleared since the previous record, counting
                    // both stack and garbage lines: a previous total of 4 and a current total of 6
                    // gives 2.
                    last_mino = $", \"beforeMino\": {{" +
                                $"\"minoType\": \"{environments[i_game].GameData.LastLock.Type.ToString()}\", " +
                                $"\"x\": {environments[i_game].GameData.LastLock.X.ToString()}, " +
                                $"\"y\": {((int)environments[i_game].GameData.LastLock.Y).ToString()}, " +
                                $"\"rotation\": {environments[i_game].GameData.LastLock.R.ToString()}, " +
                                $"\"spin\": \"{environments[i_game].GameData.LastLock.SpinType.ToString()}\", " +
                                $"\"lines\": {(environments[i_game].CustomStats.stackCleared + environments[i_game].CustomStats.garbageCleared - prev_lines).ToString()}}}";
                    data += last_mino;
                    data += "}";

                    // Saving the running total lets the next record report only its own lines.
                    prev_lines = environments[i_game].CustomStats.stackCleared + environments[i_game].CustomStats.garbageCleared;

                    frames.Add($"{{\"frame\": {environments[i_game].CurrentFrame.ToString()}, \"data\": {data}}}");
                }
            }
            while (environments[i_game].NextFrame());
            // Each environment contributes one array of frame records, so a game yields one array
            // per player.
            game_datas.Add($"[{string.Join(", ", frames)}]");
        }

        return $"[{string.Join(", ", game_datas)}]";
    }

    internal static void ttrm_to_fumen(string ttrmPath, string outputPath)
    {
        using StreamReader r = new(ttrmPath);
        string content = r.ReadToEnd();
        // The replay kind is chosen by inspecting the content, so one path handles both
        // single-player and multiplayer files.
        IReplayData replay_data = ReplayLoader.ParseReplay(ref content, Util.IsMulti(ref content) ? ReplayKind.Tetrio61Multi : ReplayKind.Tetrio61);
        Replay replay = new(replay_data);
        List<string> game_datas = new();
        for (int i_game = 0; i_game < replay_data.GetGamesCount(); i_game++)
        {
            // replay.Environments is read only after LoadGame has run for this game index.
            replay.LoadGame(i_game);
            game_datas.Add(GetGameData(replay.Environments));
        }
        // The output nests arrays as games, then players, then frames; the Replace calls lowercase
        // every "True" and "False" anywhere in the text, usernames included.
        File.WriteAllText(outputPath, $"[{string.Join(", ", game_datas)}]".Replace("True", "true").Replace("False", "false"));
    }
}
