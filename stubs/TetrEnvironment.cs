// A plain stand-in for the TetrEnvironment game engine, which no package registry serves: it replays each
// player's events by the plain rules in the README. Left out: DAS, gravity, kicks, lock delay, scoring,
// attack, targeting, levels and top-out.
using System;
using System.Collections.Generic;
using System.Linq;
using TetrEnvironment.Constants;
using TetrLoader;
using TetrLoader.Ige;
using static TetrEnvironment.Constants.Tetromino;

namespace TetrEnvironment.Constants
{
    public static class Tetromino
    {
        public enum MinoType { Empty, Z, L, O, S, I, J, T, Garbage }
    }

    public enum SpinType { None, TSpin }
}

namespace TetrEnvironment
{
    // X, Y: top-left of the piece's box; R: 0 to 3 clockwise.
    public record Piece(MinoType Type, int X, int Y, int R, SpinType SpinType = SpinType.None);

    public class Stats
    {
        public int PiecesPlaced, BTB, Combo;
    }

    public class CustomStats
    {
        public int stackCleared, garbageCleared;
    }

    public class GameData
    {
        public Stats Stats = new();
        public Piece Falling, LastLock;
        public MinoType Hold;
        public List<MinoType> Bag = new();
        // 10 wide, 40 high, cell x + y * 10 with y = 0 at the top.
        public MinoType[] Board = new MinoType[400];
        internal List<(int frame, GarbageData garbage)> pending = new();
        public IEnumerable<GarbageData> ImpendingDamage => pending.Select(p => p.garbage);
    }

    public class Replay(IReplayData replay_data)
    {
        public List<Environment> Environments = new();

        public void LoadGame(int game) => Environments = replay_data.GetPlayers(game).Select(p => new Environment(p)).ToList();
    }

    public class Environment
    {
        // Cells at rotation 0 as x, y digit pairs, in MinoType order from Z.
        static readonly string[] shapes = { "00101121", "20011121", "00100111", "10200111", "01112131", "00011121", "10011121" };
        public string Username;
        public int CurrentFrame;
        public CustomStats CustomStats = new();
        public GameData GameData = new();
        readonly PlayerData player;
        int next_event;
        long seed;
        bool rotated_last;

        public Environment(PlayerData player)
        {
            this.player = player;
            Username = player.username;
            seed = player.seed % 2147483647;
            seed += seed <= 0 ? 2147483646 : 0;
            Spawn(TakeNext());
            ApplyEvents();
        }

        public bool NextFrame()
        {
            if (CurrentFrame >= player.frames)
            {
                return false;
            }

            CurrentFrame++;
            ApplyEvents();
            return true;
        }

        void ApplyEvents()
        {
            for (; next_event < player.events.Count && player.events[next_event].frame <= CurrentFrame; next_event++)
            {
                Event e = player.events[next_event];
                Piece p = GameData.Falling;
                if (e.garbage != null)
                {
                    GameData.pending.Add((CurrentFrame, e.garbage));
                }

                switch (e.type == "keydown" ? e.key : "")
                {
                    case "moveLeft": Move(p with { X = p.X - 1 }, false); break;
                    case "moveRight": Move(p with { X = p.X + 1 }, false); break;
                    case "rotateCW": Move(p with { R = (p.R + 1) % 4 }, true); break;
                    case "rotateCCW": Move(p with { R = (p.R + 3) % 4 }, true); break;
                    case "rotate180": Move(p with { R = (p.R + 2) % 4 }, true); break;
                    case "softDrop": Drop(); break;
                    case "hardDrop": Drop(); Lock(); break;
                    case "hold":
                        Spawn(GameData.Hold == MinoType.Empty ? TakeNext() : GameData.Hold);
                        GameData.Hold = p.Type;
                        break;
                }
            }
        }

        MinoType TakeNext()
        {
            List<MinoType> queue = GameData.Bag;
            while (queue.Count < 8)
            {
                MinoType[] bag = Enumerable.Range(1, 7).Select(m => (MinoType)m).ToArray();
                for (int i = 6; i > 0; i--)
                {
                    seed = 16807 * seed % 2147483647;
                    int j = (int)((seed - 1) / 2147483646.0 * (i + 1));
                    (bag[i], bag[j]) = (bag[j], bag[i]);
                }
                queue.AddRange(bag);
            }

            MinoType next = queue[0];
            queue.RemoveAt(0);
            return next;
        }

        void Spawn(MinoType type)
        {
            GameData.Falling = new(type, type == MinoType.O ? 4 : 3, 18, 0);
            rotated_last = false;
        }

        IEnumerable<(int x, int y)> Cells(Piece p)
        {
            string shape = shapes[(int)p.Type - 1];
            int size = p.Type == MinoType.I ? 4 : p.Type == MinoType.O ? 2 : 3;
            for (int k = 0; k < 8; k += 2)
            {
                int x = shape[k] - '0', y = shape[k + 1] - '0';
                for (int r = 0; r < p.R; r++)
                {
                    (x, y) = (size - 1 - y, x);
                }
                yield return (p.X + x, p.Y + y);
            }
        }

        bool Filled(int x, int y) => x < 0 || x > 9 || y < 0 || y > 39 || GameData.Board[x + y * 10] != MinoType.Empty;

        bool Move(Piece moved, bool rotation)
        {
            if (Cells(moved).Any(c => Filled(c.x, c.y)))
            {
                return false;
            }

            GameData.Falling = moved;
            rotated_last = rotation;
            return true;
        }

        void Drop()
        {
            while (Move(GameData.Falling with { Y = GameData.Falling.Y + 1 }, false))
            {
            }
        }

        void Lock()
        {
            Piece p = GameData.Falling;
            MinoType[] board = GameData.Board;
            Stats stats = GameData.Stats;
            bool t_spin = p.Type == MinoType.T && rotated_last && new[] { 0, 2, 20, 22 }.Count(c => Filled(p.X + c % 10, p.Y + c / 10)) >= 3;
            foreach ((int x, int y) in Cells(p))
            {
                board[x + y * 10] = p.Type;
            }

            int cleared = 0;
            for (int y = 0; y < 40; y++)
            {
                ArraySegment<MinoType> row = new(board, y * 10, 10);
                if (!row.Contains(MinoType.Empty))
                {
                    cleared++;
                    _ = row.Contains(MinoType.Garbage) ? CustomStats.garbageCleared++ : CustomStats.stackCleared++;
                    Array.Copy(board, 0, board, 10, y * 10);
                    Array.Clear(board, 0, 10);
                }
            }

            stats.PiecesPlaced++;
            stats.Combo = cleared > 0 ? stats.Combo + 1 : 0;
            stats.BTB = cleared == 0 ? stats.BTB : cleared == 4 || t_spin ? stats.BTB + 1 : 0;
            GameData.LastLock = p with { SpinType = t_spin ? SpinType.TSpin : SpinType.None };
            while (cleared == 0 && GameData.pending.Count > 0 && CurrentFrame - GameData.pending[0].frame >= 20)
            {
                GarbageData garbage = GameData.pending[0].garbage;
                GameData.pending.RemoveAt(0);
                for (int n = 0; n < garbage.amt; n++)
                {
                    Array.Copy(board, 10, board, 0, 390);
                    Array.Fill(board, MinoType.Garbage, 390, 10);
                    board[390 + garbage.column] = MinoType.Empty;
                }
            }
            Spawn(TakeNext());
        }
    }
}
